/*
 * Keeps the controller's cash-unit counts in step with the device and builds the A0 parameter,
 * which is a numbered list of two-character ASCII codes. RefreshTotalCounter reads twelve 16-bit
 * counters from element 12 of an F0 parameter and copies changed values into the caller's unit
 * list. It raises a CountsChanged event only outside connect, reconnect and unit-query commands.
 * The FillParameterA0 overloads each clear the parameter first and then number its elements from 1
 * upward, so the order of the Add calls is the order of the codes in the request.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Funciones de actualización de contadores

        void RefreshTotalCounter(DParameter f0, ref List<CashUnit> cus)
        {
            List<CashUnit> changedCounts = new List<CashUnit>();
            // Element 12 holds twelve 2-byte counters, one per entry of unitPositions, so it needs
            // at least 24 bytes.
            byte[] f0data = (byte[])f0.Elements[12].Value;

            // A slot is skipped unless its position is both present in the device and found in
            // cus, so absent or unknown units keep their old counts.
            for (int i = 0; i < 12; i++)
                if (presentUnits != null && presentUnits.Contains(unitPositions[i]) && cus.Exists(c => c.Position.Equals(unitPositions[i]))) {
                    CashUnit cu = cus.FirstOrDefault(c => c.Position.Equals(unitPositions[i]));

                    byte[] cu_data = new ArraySegment<byte>(f0data, i * 2, 2).ToArray();
                    // The reversal makes the most significant byte come first on a little-endian
                    // host; for example, bytes 0x01 0x2C become 0x2C 0x01 and decode to 0x012C =
                    // 300.
                    Array.Reverse(cu_data);
                    uint unit_count = BitConverter.ToUInt16(cu_data, 0);

                    // Only units whose count actually differs are rewritten and collected, so an
                    // unchanged reading raises no event.
                    if (cu.Count != unit_count) {
                        int icu = cus.IndexOf(cu);
                        cu.Count = unit_count;
                        changedCounts.Add(cu);
                        // The updated unit is written back at the index where it was found.
                        cus[icu] = cu;
                    }
                }

            // During Connect, Reconnect or GetDeviceCashUnits the counts are still updated in cus,
            // but no CountsChanged event is raised.
            if (changedCounts.Count > 0 && executingCommand != CommandType.Connect && executingCommand != CommandType.Reconnect && executingCommand != CommandType.GetDeviceCashUnits)
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.CountsChanged, changedCounts.ToArray()));
        }

        #endregion


        #region Funciones de construcción de parámetros

        void FillParameterA0(bool blRequestAvailableDenominations, ref DParameter a0)
        {
            // Clearing first lets every key be computed as Count + 1, which keeps the numbering
            // contiguous from 1.
            a0.Elements.Clear();

            Element e = null;
            // When denominations are requested, up to three coin-related codes come before J0 and
            // shift the numbers of all later elements.
            if (blRequestAvailableDenominations) {

                //Pedir cantidad presente de monedas y cantidad presente de cada denominación
                a0.Elements.Add(1, new Element(1, string.Empty, DataType.Ascii, 2, null, "J7"));
                try {
                    a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "L0"));
                } catch { }
                a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "JE"));
            }

            //Pedir cantidad presente de billetes y cantidad presente de cada denominación
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "J0"));
            // Each present slot i gets "L" plus i + 1 in uppercase hex, so slot 0 gives "L1", slot
            // 9 gives "LA" and slot 11 gives "LC".
            for (int i = 0; i < 12; i++)
                if (presentUnits != null && presentUnits.Contains(unitPositions[i])) {
                    e = new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, null);
                    e.Value = string.Format("L{0}", string.Format("{0:x}", i + 1).ToUpper());
                    a0.Elements.Add(e.Number, e);
                }
            // Cassette3 and CashBox3 use the extra codes LR and LT instead of a code from the hex
            // sequence above.
            if (this.presentUnits != null && presentUnits.Contains(CashUnitPosition.Cassette3)) {
                e = new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, null);
                e.Value = "LR";
                a0.Elements.Add(e.Number, e);
            }
            if (this.presentUnits != null && presentUnits.Contains(CashUnitPosition.CashBox3)) {
                e = new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, null);
                e.Value = "LT";
                a0.Elements.Add(e.Number, e);
            }

            // J8, J1 and J2 always close the list, after every unit code.
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "J8"));
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "J1"));
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, "J2"));
        }

        void FillParameterA0(ref DParameter a0)
        {
            a0.Elements.Clear();

            // This overload always sends the same four codes with fixed numbers 1 to 4.
            a0.Elements.Add(1, new Element(1, string.Empty, DataType.Ascii, 2, null, "J0"));
            a0.Elements.Add(2, new Element(2, string.Empty, DataType.Ascii, 2, null, "J1"));
            a0.Elements.Add(3, new Element(3, string.Empty, DataType.Ascii, 2, null, "J2"));
            a0.Elements.Add(4, new Element(4, string.Empty, DataType.Ascii, 2, null, "L0"));
        }

        void FillParameterA0(List<CashUnit> inserted, ref DParameter a0)
        {
            a0.Elements.Clear();

            Element e = null;
            foreach (CashUnit fu in inserted) {
                string positionCode = string.Empty;
                // Any position not listed in this switch leaves positionCode empty, and an element
                // is still added for that unit.
                switch (fu.Position) {
                    case CashUnitPosition.Stacker1F: positionCode = "L1"; break;
                    case CashUnitPosition.Stacker1R: positionCode = "L2"; break;
                    case CashUnitPosition.Stacker2F: positionCode = "L3"; break;
                    case CashUnitPosition.Stacker2R: positionCode = "L4"; break;
                    case CashUnitPosition.Stacker3F: positionCode = "L5"; break;
                    case CashUnitPosition.Stacker3R: positionCode = "L6"; break;

                    case CashUnitPosition.Cassette1: positionCode = "L7"; break;
                    case CashUnitPosition.Cassette2: positionCode = "L8"; break;
                    case CashUnitPosition.Cassette3: positionCode = "LR"; break;

                    case CashUnitPosition.CashBox1: positionCode = "L9"; break;
                    case CashUnitPosition.CashBox2: positionCode = "LA"; break;
                    case CashUnitPosition.CashBox3: positionCode = "LT"; break;

                    case CashUnitPosition.ExceptBox1: positionCode = "LB"; break;
                    case CashUnitPosition.ExceptBox2: positionCode = "LC"; break;
                }

                // One element is added per inserted unit, in list order, numbered from 1.
                e = new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Ascii, 2, null, null);
                e.Value = positionCode;
                a0.Elements.Add(e.Number, e);
            }
        }

        #endregion
    }
}
