/*
 * Fills three outgoing device parameters for the G60 controller from cash unit state, settings and
 * the clock. FillParameterA6ForCR and FillParameterI2 write into elements that must already exist
 * at fixed keys. FillParameterBXForFP clears its parameter and rebuilds it from scratch. Every
 * method changes the DParameter passed by ref. BX also reads the shared availableNotes and
 * unitSettings fields, so those must be loaded before it is called.
 */
using DLib;
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing.Imaging;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {

        /// <summary>
        /// Writes one cash unit into A6: key 1–6 or 9 is the presence flag, set to 1, and the key
        /// 16 higher holds the count passed through Utilities.ReverseNumber. For example, Cassette2
        /// sets key 6 and key 22. Positions not listed leave a6 unchanged, and the other units'
        /// elements are not reset.
        /// </summary>
        private void FillParameterA6ForCR(CashUnit cu, ref DParameter a6)
        {
            switch (cu.Position)
            {
                case CashUnitPosition.Stacker1:
                    a6.Elements[1].Value = (byte)1;
                    // The ushort cast keeps only the low 16 bits in an unchecked context, so a
                    // count of 70000 becomes 4464.
                    a6.Elements[17].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.Stacker2:
                    a6.Elements[2].Value = (byte)1;
                    a6.Elements[18].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.Stacker3:
                    a6.Elements[3].Value = (byte)1;
                    a6.Elements[19].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.Stacker4:
                    a6.Elements[4].Value = (byte)1;
                    a6.Elements[20].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.Cassette1:
                    a6.Elements[5].Value = (byte)1;
                    a6.Elements[21].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.Cassette2:
                    a6.Elements[6].Value = (byte)1;
                    a6.Elements[22].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
                case CashUnitPosition.CashBox:
                    a6.Elements[9].Value = (byte)1;
                    a6.Elements[25].Value = Utilities.ReverseNumber((ushort)cu.Count);
                    break;
            }
        }

        /// <summary>
        /// Builds a fixed header of Category, Reserved and Mode, then a denomination list. The
        /// Reserved element is added without a value.
        /// </summary>
        private void FillParameterBXForFP(CashUnit cu, string strBX, byte btCategory, bool blRF, bool blNC, bool blSP, bool blDM, ref DParameter bX)
        {
            Element ele = null;

            bX.Elements.Clear();
            ele = new Element(1u, "Category", DataType.DEC1, 1, null, null);
            ele.Value = btCategory;
            bX.Elements.Add(1u, ele);
            ele = new Element(2u, "Reserved", DataType.DEC1, 1, null, null);
            bX.Elements.Add(2u, ele);
            ele = new Element(3u, "Mode", DataType.DEC1, 1, null, null);
            ele.Value = (byte)cu.Mode;
            bX.Elements.Add(3u, ele);
            // Any of the three flags gives a single fixed four-byte code ending in 1, 2 or 3 and
            // skips the note list. If several flags are set, blNC wins over blSP, and blSP wins
            // over blDM.
            if (blNC || blSP || blDM)
            {
                ele = new Element(4u, "Num denoms", DataType.DEC1, 1, null, null);
                ele.Value = (byte)0x01;
                bX.Elements.Add(4u, ele);
                if (blNC)
                {
                    ele = new Element(5u, "Denom 1", DataType.DEC1, 4,
                        null, new byte[] { 0, 0, 0, 1 });
                }
                else if (blSP)
                {
                    ele = new Element(5u, "Denom 1", DataType.DEC1, 4,
                        null, new byte[] { 0, 0, 0, 2 });
                }
                else if (blDM)
                {
                    ele = new Element(5u, "Denom 1", DataType.DEC1, 4,
                        null, new byte[] { 0, 0, 0, 3 });
                }
                bX.Elements.Add(5u, ele);
                return;
            }
            //fill currencies
            var currencies = availableNotes.ToArray();
            // Replenish mode keeps only the notes that match both the replenish-stop currency and
            // denomination from unitSettings.
            if (blRF)
            {
                //get currency by replenish stop currency and denomination in settings.
                currencies = currencies.Where(a => a.CurrencyCode.Equals(unitSettings.ReplenishStopCurrency) && a.Denomination.Equals(unitSettings.ReplenishStopDenomination)).ToArray();
            }
            else
            {
                if (!String.IsNullOrEmpty(cu.Currency.CurrencyCode))
                {
                    currencies = currencies.Where(a => a.CurrencyCode.Equals(cu.Currency.CurrencyCode)).ToArray();
                    // A denomination of 0 means any denomination of the unit's currency.
                    if (cu.Currency.Denomination != 0)
                    {
                        currencies = currencies.Where(a => a.Denomination.Equals(cu.Currency.Denomination)).ToArray();
                    }
                }
                else
                {
                    // With no currency code and no non-empty Currencies array, the full
                    // availableNotes list is used.
                    if (cu.Currencies != null && cu.Currencies.Length != 0)
                    {
                        currencies = cu.Currencies;
                    }
                }
            }
            ele = new Element(4u, "Num denoms", DataType.DEC1, 1, null, null);
            // The byte cast wraps above 255. An empty filter result gives 0 and no Denom elements.
            ele.Value = (byte)currencies.Length;
            bX.Elements.Add(4u, ele);
            for (int i = 0; i < currencies.Length; i++)
            {
                // Keys and names follow the index, so three notes give keys 5, 6 and 7, named
                // "Denom 1" to "Denom 3".
                ele = new Element((uint)(5 + i), String.Format("Denom {0}", i + 1), DataType.DEC1, 4, null, null);
                ele.Value = GetDenominationCode(currencies[i]);
                bX.Elements.Add((uint)(5 + i), ele);
            }
        }

        private void FillParameterI2(ref DParameter i2)
        {
            // Reading the clock once keeps the date and time elements consistent across a midnight
            // rollover.
            DateTime tm = DateTime.Now;
            i2.Elements[1].Value = tm.ToString("yyyyMMdd");
            // Uses 24-hour time as six digits, so 2:05:09 PM becomes "140509".
            i2.Elements[2].Value = tm.ToString("HHmmss");
        }
    }
}
