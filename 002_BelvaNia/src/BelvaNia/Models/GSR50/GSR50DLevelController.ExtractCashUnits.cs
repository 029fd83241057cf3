/*
 * Turns raw device status parameters into CashUnit records for the GSR50 controller and reads
 * per-slot note counters from a second parameter block. Most Extract...CashUnit methods look up
 * the unit at a given position in the caller's list, create and append one if absent, fill it from
 * a structure parsed out of the parameter bytes, and write it back at the same index. Helpers in
 * the class decode module IDs, serials, unit IDs, revisions, denominations and stored notes.
 * DetermineCashUnitPosition maps one-based counter slots to positions for ExtractDispensedNotes,
 * which reads Number and Currency from the controller's cashUnits field, so that list must already
 * hold the units. ExtractScannedImage joins image chunks and splits out the front and back images.
 */
using DLib;
using L78 = BelvaNia.Models.GSR50.LX;
using L9A = BelvaNia.Models.GSR50.LX;
using LBC = BelvaNia.Models.GSR50.LX;
using LNO = BelvaNia.Models.GSR50.LX;
using LPQ = BelvaNia.Models.GSR50.LX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvaNia.Models.GSR50
{
    /// <summary>
    /// The controller class for GSR50 device.
    /// </summary>
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Status extraction methods

        /// <summary>
        /// Builds or refreshes the stacker unit at pos. A unit already in the list whose Status is
        /// Missing is left untouched, so once a unit is recorded as missing, later calls never
        /// overwrite it. The position filter runs twice: starterTest is true when no unit matches,
        /// and in that case the cuIndex of 0 is not used; otherwise cuIndex is the index of the
        /// first matching unit.
        /// </summary>
        private void ExtractStackerCashUnit(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            // New units start as Bill units at pos; existing ones are reused, so fields not set
            // below keep their previous values.
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[cuIndex];

            if (cu.Status != CashUnitStatus.Missing)
            {
                // Parses the whole parameter's bytes; L78, L9A, LBC, LNO and LPQ are aliases of
                // this same LX type, so every extraction in this file reads one layout.
                LX templX = Utilities.BytesToStructure<LX>(lX.ToBytes());
                // Fixed capacity of 60 for stackers; the cassette, cash box and exception box
                // methods use 500, 1500 and 60.
                cu.MaximumCount = 60;
                cu.Count = Utilities.ReverseNumber(templX.CurrentNotes);
                cu.DispensedCount = Utilities.ReverseNumber(templX.NotesFed);
                cu.CashInCount = Utilities.ReverseNumber(templX.NotesStored);
                // Stacker module IDs go through ExtractModuleID, while the other unit types decode
                // the ASCII bytes inline.
                cu.ModuleID = ExtractModuleID(pos, templX.ModuleID, true);
                cu.SerialNumber = ExtractSerialNumber(pos, templX.SerialNumber);
                cu.UnitID = ExtractCashUnitID(pos, templX.SCOID);

                if (starterTest)
                {
                    // Numbers are assigned one-based in order of first appearance: if the list
                    // holds two units, the new one gets Number 3.
                    cu.Number = (uint)(cus.Count + 1);
                }

                // Mode and Status come from the device only when the position is not reported
                // missing. A missing position sets Missing only on a new unit, so an existing unit
                // keeps its previous Mode and Status.
                if (!ExtractMissingStatus(pos))
                {
                    // The raw mode is converted through its text form, so it must be a
                    // CashUnitMode member name or a number; any other text makes Enum.Parse throw.
                    cu.Mode = (CashUnitMode)Enum.Parse(typeof(CashUnitMode), templX.Mode.ToString());
                    // With AvoidMissingMode set, a device mode of None is reported as Recycle
                    // instead.
                    if (cu.Mode == CashUnitMode.None && unitSettings.AvoidMissingMode)
                    {
                        cu.Mode = CashUnitMode.Recycle;
                    }
                    // Status is converted by the same text route and has the same rule for unknown
                    // names.
                    cu.Status = (CashUnitStatus)Enum.Parse(typeof(CashUnitStatus), templX.Status.ToString());
                }
                else if (starterTest)
                {
                    cu.Status = CashUnitStatus.Missing;
                }

                cu.HWRevisionHistory = ExtractRevisionHistory(templX.HWRevisionHistory);
                // The error and operation counters are copied as they are, without ReverseNumber,
                // unlike the note counts above.
                cu.MechErrors = templX.MechanicalErrors;
                cu.StoreJamErrors = templX.StoreJamErrors;
                cu.FeedJamErrors = templX.FeedJamErrors;
                cu.InvalidFeeds = templX.InvalidFeedErrors;
                cu.PickRetries = templX.PickRetries;
                cu.DegradedOperations = templX.DegradedOperations;
                cu.SettingDate = templX.SettingDate;
                cu.NumberOfSettings = templX.ModuleSetting;
                cu.DegradedOperationsTotal = templX.ModuleTotalOperations;
                // The fixed 40-byte buffer takes 8 bytes per motor entry in BitConverter's machine
                // byte order, so it fits at most five entries; unfilled bytes stay zero.
                byte[] activations = new byte[40];
                for (int i = 0; i < templX.MotorActivation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.MotorActivation[i]), 0, activations, i * 8, 8);
                }
                cu.MotorActivations = activations;
                // Likewise, 4 bytes per solenoid entry in 20 bytes fits at most five entries.
                byte[] solenoidOperations = new byte[20];
                for (int i = 0; i < templX.SolenoidOperation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.SolenoidOperation[i]), 0, solenoidOperations, i * 4, 4);
                }
                cu.SolenoidOperations = solenoidOperations;

                List<Currency> currencies = new List<Currency>();
                // Fills currencies with the denominations read from the cassette parameters; the
                // list is passed by ref, hence the null checks that follow.
                ExtractAvailableDenominations(templX.CassetteParameter, ref currencies);

                // The stacker takes the first listed code and denomination as its own even when
                // several are listed; with none, it gets an empty code and denomination 0.
                if (currencies != null && currencies.Count > 0)
                {
                    cu.Currency = new Currency
                    {
                        CurrencyCode = currencies[0].CurrencyCode,
                        Denomination = currencies[0].Denomination
                    };
                }
                else if (currencies == null || currencies.Count == 0)
                {
                    cu.Currency = new Currency { CurrencyCode = string.Empty, Denomination = 0 };
                }

                if (currencies != null)
                {
                    // Currencies is replaced only when the list is non-null; an empty list gives
                    // an empty array.
                    cu.Currencies = currencies.ToArray();
                }

                // Runs after the other fields are set and takes cu by ref, so whatever it leaves
                // in cu is what gets stored.
                ExtractStoredNotes(templX.NotesInfo, ref cu, true);


                // Appends a new unit, or writes the updated one back to its original index, so
                // list order and numbering stay stable.
                if (starterTest)
                { cus.Add(cu); }
                else
                { cus[cuIndex] = cu; }
            }
        }

        /// <summary>
        /// Uses the same find-or-create and Missing handling as the stacker, with a fixed mode of
        /// Dispense, CashInCount forced to 0, and counter buffers sized from the parsed arrays
        /// instead of fixed lengths.
        /// </summary>
        private void ExtractCassetteCashUnit(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill} : cus[cuIndex];
            if (cu.Status != CashUnitStatus.Missing)
            {
                L78 templX = Utilities.BytesToStructure<L78>(lX.ToBytes());
                cu.MaximumCount = 500;
                cu.Count = Utilities.ReverseNumber(templX.CurrentNotes);
                cu.DispensedCount = Utilities.ReverseNumber(templX.NotesFed);
                cu.CashInCount = 0;
                // Module ID bytes are read as ASCII and every NUL character is removed, so "AB"
                // followed by two zero bytes yields "AB".
                cu.ModuleID = System.Text.Encoding.ASCII.GetString(templX.ModuleID).Replace("\0",string.Empty);
                cu.SerialNumber = ExtractSerialNumber(pos, templX.SerialNumber);
                cu.UnitID = ExtractCashUnitID(pos, templX.SCOID);

                if (starterTest)
                {
                    cu.Number = (uint)(cus.Count + 1);
                }

                // Cassettes always report Dispense whatever the device mode field holds.
                if (!ExtractMissingStatus(pos))
                {                    
                    cu.Mode = CashUnitMode.Dispense;
                    cu.Status = (CashUnitStatus)Enum.Parse(typeof(CashUnitStatus), templX.Status.ToString());
                }
                else if (starterTest)
                {
                    cu.Status = CashUnitStatus.Missing;
                }

                cu.HWRevisionHistory = ExtractRevisionHistory(templX.HWRevisionHistory);
                cu.FeedJamErrors = templX.FeedJamErrors;
                cu.InvalidFeeds = templX.InvalidFeedErrors;
                cu.PickRetries = templX.PickRetries;
                cu.SettingDate = templX.SettingDate;
                cu.NumberOfSettings = templX.ModuleSetting;
                // Sized at 8 bytes per motor entry, so any array length fits: three entries give
                // 24 bytes.
                byte[] activations = new byte[templX.MotorActivation.Length * 8];
                for (int i = 0; i < templX.MotorActivation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.MotorActivation[i]), 0, activations, i * 8, 8);
                }
                cu.MotorActivations = activations;
                byte[] solenoidOperations = new byte[templX.SolenoidOperation.Length * 4];
                for (int i = 0; i < templX.SolenoidOperation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.SolenoidOperation[i]), 0, solenoidOperations, i * 4, 4);
                }
                cu.SolenoidOperations = solenoidOperations;

                List<Currency> currencies = new List<Currency>();
                ExtractAvailableDenominations(templX.CassetteParameter, ref currencies);

                if (currencies != null && currencies.Count > 0)
                {
                    // A cassette holding more than one distinct denomination reports 0:
                    // denominations 20, 20 give 20, while 20, 50 give 0. The currency code always
                    // comes from the first entry.
                    cu.Currency = new Currency
                    {
                        CurrencyCode = currencies[0].CurrencyCode,
                        Denomination = currencies.Select(c => c.Denomination).Distinct().Count() > 1 ? 0 : currencies[0].Denomination
                    };
                }
                else if (currencies == null || currencies.Count == 0)
                {
                    cu.Currency = new Currency { CurrencyCode = string.Empty, Denomination = 0 };
                }

                if (currencies != null)
                {
                    cu.Currencies = currencies.ToArray();
                }

                ExtractStoredNotes(templX.NotesInfo, ref cu, true);

                if (starterTest)
                { cus.Add(cu); }
                else
                { cus[cuIndex] = cu; }
            }            
        }

        /// <summary>
        /// Only makes sure a unit exists at pos: it finds or creates the unit and stores it back
        /// without setting any field, so a new unit is appended with no Number assigned.
        /// </summary>
        private void ExtractCassetteCashUnitExtra(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[cuIndex];
            // Parses element 0x2 of the parameter rather than the whole parameter's bytes; the
            // cast requires that element's Value to be a byte array.
            LNO templX = Utilities.BytesToStructure<LNO>((byte[])lX.Elements[0x2].Value);

            if (starterTest)
            { cus.Add(cu); }
            else
            { cus[cuIndex] = cu; }
            
        }

        /// <summary>
        /// Cash box version: mode CashIn, DispensedCount forced to 0, and its own currency handling
        /// below.
        /// </summary>
        private void ExtractCashBoxCashUnit(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[cuIndex];
            if (cu.Status != CashUnitStatus.Missing)
            {
                L9A templX = Utilities.BytesToStructure<L9A>(lX.ToBytes());
                cu.MaximumCount = 1500;
                cu.Count = Utilities.ReverseNumber(templX.CurrentNotes);
                cu.DispensedCount = 0;
                cu.ModuleID = System.Text.Encoding.ASCII.GetString(templX.ModuleID).Replace("\0", string.Empty);
                cu.CashInCount = Utilities.ReverseNumber(templX.NotesStored);
                cu.SerialNumber = ExtractSerialNumber(pos, templX.SerialNumber);
                cu.UnitID = ExtractCashUnitID(pos, templX.SCOID);

                if (starterTest)
                {
                    cu.Number = (uint)(cus.Count + 1);
                }

                if (!ExtractMissingStatus(pos))
                {
                    // Cash boxes always report CashIn when present.
                    cu.Mode = CashUnitMode.CashIn;
                    cu.Status = (CashUnitStatus)Enum.Parse(typeof(CashUnitStatus), templX.Status.ToString());
                }
                else if (starterTest)
                {
                    cu.Status = CashUnitStatus.Missing;
                }

                cu.HWRevisionHistory = ExtractRevisionHistory(templX.HWRevisionHistory);
                cu.StoreJamErrors = templX.StoreJamErrors;
                cu.SettingDate = templX.SettingDate;
                cu.NumberOfSettings = templX.ModuleSetting;
                byte[] activations = new byte[40];
                for (int i = 0; i < templX.MotorActivation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.MotorActivation[i]), 0, activations, i * 8, 8);
                }
                cu.MotorActivations = activations;
                byte[] solenoidOperations = new byte[20];
                for (int i = 0; i < templX.SolenoidOperation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.SolenoidOperation[i]), 0, solenoidOperations, i * 4, 4);
                }
                cu.SolenoidOperations = solenoidOperations;

                List<Currency> currencies = new List<Currency>();
                ExtractAvailableDenominations(templX.CassetteParameter, ref currencies);

                // Any list with more than one entry reports denomination 0, even if all entries
                // share one value: 20, 20 gives 0 here, unlike the cassette rule.
                if (currencies != null && currencies.Count > 0)
                {
                    cu.Currency = new Currency
                    {
                        CurrencyCode = currencies[0].CurrencyCode,
                        Denomination = currencies.Count > 1 ? 0 : currencies[0].Denomination
                    };
                    cu.Currencies = currencies.ToArray();
                }
                else
                {
                    // With no denominations, Currencies is taken from the controller's
                    // availableNotes field, which must not be null here, and Currency is not
                    // touched, so an existing unit keeps its earlier one.
                    cu.Currencies = availableNotes.ToArray();
                }

                ExtractStoredNotes(templX.NotesInfo, ref cu, true);

                if (starterTest)
                { cus.Add(cu); }
                else
                { cus[cuIndex] = cu; }
            }            
        }

        /// <summary>
        /// Cash box counterpart of ExtractCassetteCashUnitExtra: ensures a unit exists at pos and
        /// stores it back without setting fields.
        /// </summary>
        private void ExtractCashBoxCashUnitExtra(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[cuIndex];
            LPQ templX = Utilities.BytesToStructure<LPQ>((byte[])lX.Elements[0x2].Value);

            if (starterTest)
            { cus.Add(cu); }
            else
            { cus[cuIndex] = cu; }
        }

        /// <summary>
        /// Exception box version: mode CashIn and DispensedCount 0 as for cash boxes, denomination
        /// 0 when more than one currency is listed, and an empty currency when none is.
        /// </summary>
        private void ExtractExceptionBoxCashUnit(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool starterTest = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int cuIndex = starterTest ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = starterTest ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[cuIndex];
            if (cu.Status != CashUnitStatus.Missing)
            {
                LBC templX = Utilities.BytesToStructure<LBC>(lX.ToBytes());
                cu.MaximumCount = 60;
                cu.Count = Utilities.ReverseNumber(templX.CurrentNotes);
                cu.DispensedCount = 0;
                cu.CashInCount = Utilities.ReverseNumber(templX.NotesStored);
                cu.ModuleID = System.Text.Encoding.ASCII.GetString(templX.ModuleID).Replace("\0", string.Empty);
                cu.SerialNumber = ExtractSerialNumber(pos, templX.SerialNumber);
                cu.UnitID = ExtractCashUnitID(pos, templX.SCOID);

                if (starterTest)
                {
                    cu.Number = (uint)(cus.Count + 1);
                }

                if (!ExtractMissingStatus(pos))
                {
                    cu.Mode = CashUnitMode.CashIn;
                    cu.Status = (CashUnitStatus)Enum.Parse(typeof(CashUnitStatus), templX.Status.ToString());
                }
                else if (starterTest)
                {
                    cu.Status = CashUnitStatus.Missing;
                }

                cu.HWRevisionHistory = ExtractRevisionHistory(templX.HWRevisionHistory);
                cu.StoreJamErrors = templX.StoreJamErrors;
                cu.SettingDate = templX.SettingDate;
                cu.NumberOfSettings = templX.ModuleSetting;
                byte[] activations = new byte[40];
                for (int i = 0; i < templX.MotorActivation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.MotorActivation[i]), 0, activations, i * 8, 8);
                }
                cu.MotorActivations = activations;
                byte[] solenoidOperations = new byte[20];
                for (int i = 0; i < templX.SolenoidOperation.Length; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(templX.SolenoidOperation[i]), 0, solenoidOperations, i * 4, 4);
                }
                cu.SolenoidOperations = solenoidOperations;

                List<Currency> currencies = new List<Currency>();
                ExtractAvailableDenominations(templX.CassetteParameter, ref currencies);

                if (currencies != null && currencies.Count > 0)
                {
                    cu.Currency = new Currency
                    {
                        CurrencyCode = currencies[0].CurrencyCode,
                        Denomination = currencies.Count > 1 ? 0 : currencies[0].Denomination
                    };
                }
                else if (currencies == null || currencies.Count == 0)
                {
                    cu.Currency = new Currency { CurrencyCode = string.Empty, Denomination = 0 };
                }

                if (currencies != null)
                {
                    cu.Currencies = currencies.ToArray();
                }

                ExtractStoredNotes(templX.NotesInfo, ref cu, true);

                if (starterTest)
                { cus.Add(cu); }
                else
                { cus[cuIndex] = cu; }
            }
        }

        /// <summary>
        /// Reads the per-slot counters in element 1 of g0par and appends one CashUnit to cus for
        /// each nonzero dispense slot. Number and Currency come from the controller's cashUnits
        /// field, not from cus, so that list must already hold a unit for each position met.
        /// </summary>
        private void ExtractDispensedNotes(DParameter g0par, ref List<CashUnit> cus)
        {
            G0 temp = Utilities.BytesToStructure<G0>((g0par.Elements[1]).Bytes, 0);
            // Reads up to 80 UInt16 values from element 1; both loops are also bounded by the
            // array length, so a shorter result only ends them early.
            UInt16[] uints80 = Utilities.BytesToStructureArray<UInt16>((g0par.Elements[1]).Bytes, 0, 80);

            // Index 3 is one-based slot 4, so through DetermineCashUnitPosition index 3 maps to
            // Stacker1F and index 11 to Cassette3; a slot whose value after ReverseNumber is 0 is
            // skipped.
            for (uint i = 3; i < 12 && i < uints80.Length; i++)
            {
                UInt16 tmp = Utilities.ReverseNumber(uints80[i]);

                if (tmp > 0)
                {
                    CashUnitPosition pos = DetermineCashUnitPosition(i);
                    // Count carries the same slot value as DispensedCount rather than the unit's
                    // stock.
                    CashUnit simpleCu = new CashUnit
                    {
                        Position = pos,
                        CashUnitDeviceType = ControllerDeviceType.Bill,
                        Number = cashUnits.FirstOrDefault(c => c.Position.Equals(pos)).Number,
                        DispensedCount = tmp,
                        Count = tmp,
                        Currency = cashUnits.FirstOrDefault(c => c.Position.Equals(pos)).Currency
                    };
                    cus.Add(simpleCu);
                }
            }

            List<CashUnit> fromOtherPools = new List<CashUnit>();
            // Indexes 19 to 30 are one-based slots 20 to 31: 19 to 24 give Stacker1F to Stacker3R,
            // 25 and 26 give None, 27 and 28 the two cash boxes, and 29 and 30 the two exception
            // boxes.
            for (uint i = 19; i < 31 && i < uints80.Length; i++)
            {
                UInt16 tmp = Utilities.ReverseNumber(uints80[i]);

                if (tmp > 0)
                {
                    CashUnitPosition pos = DetermineCashUnitPosition(i);
                    CashUnit simpleCu = new CashUnit
                    {
                        Position = pos,
                        CashUnitDeviceType = ControllerDeviceType.Bill,
                        Number = cashUnits.FirstOrDefault(c => c.Position.Equals(pos)).Number,
                        CashInCount = tmp,
                        Count = tmp,
                        Currency = cashUnits.FirstOrDefault(c => c.Position.Equals(pos)).Currency
                    };
                    fromOtherPools.Add(simpleCu);
                }
            }
        }

        /// <summary>
        /// Returns the counter at index 16 of the same block, passed through ReverseNumber, or 0
        /// when fewer than 18 values were read.
        /// </summary>
        private UInt16 ExtractExitedNotes(DParameter g0par)
        {
            UInt16[] uints80 = Utilities.BytesToStructureArray<UInt16>(g0par.Elements[1].Bytes, 0, 80);
            if (uints80.Length <= 17)
            {
                return 0;
            }
            else
            {
                return Utilities.ReverseNumber(uints80[16]);
            }
        }

        /// <summary>
        /// Maps a zero-based counter index to a unit position by switching on i + 1, so the cases
        /// are one-based: index 3 is case 4, Stacker1F. Three ranges share the stacker mapping (4
        /// to 9, 20 to 25, 57 to 62). The cassettes appear at 10 to 12 and at 63, 64 and 73, and 28
        /// to 32 name the cash and exception boxes. The listed empty cases and any unlisted value
        /// leave None.
        /// </summary>
        private CashUnitPosition DetermineCashUnitPosition(uint i)
        {
            CashUnitPosition pos = CashUnitPosition.None;
            switch (i + 1)
            {
                case 4:
                case 20:
                case 57:
                    pos = CashUnitPosition.Stacker1F;
                    break;
                case 5:
                case 21:
                case 58:
                    pos = CashUnitPosition.Stacker1R;
                    break;
                case 6:
                case 22:
                case 59:
                    pos = CashUnitPosition.Stacker2F;
                    break;
                case 7:
                case 23:
                case 60:
                    pos = CashUnitPosition.Stacker2R;
                    break;
                case 8:
                case 24:
                case 61:
                    pos = CashUnitPosition.Stacker3F;
                    break;
                case 9:
                case 25:
                case 62:
                    pos = CashUnitPosition.Stacker3R;
                    break;
                case 10:
                case 63:
                    pos = CashUnitPosition.Cassette1;
                    break;
                case 11:
                case 64:
                    pos = CashUnitPosition.Cassette2;
                    break;
                case 12:
                case 73:
                    pos = CashUnitPosition.Cassette3;
                    break;
                case 28:
                    pos = CashUnitPosition.CashBox1;
                    break;
                case 29:
                    pos = CashUnitPosition.CashBox2;
                    break;
                case 30:
                    pos = CashUnitPosition.ExceptBox1;
                    break;
                case 31:
                    pos = CashUnitPosition.ExceptBox2;
                    break;
                case 32:
                    pos = CashUnitPosition.CashBox3;
                    break;
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 19:
                case 26:
                case 27:
                case 65:
                case 66:
                case 67:
                case 68:
                case 69:
                case 70:
                case 71:
                case 72:
                    break;
            }

            return pos;
        }

        /// <summary>
        /// Joins all chunks in list order into one array, parses it as a ScannedImagesFormat, and
        /// appends the front image data followed by the back, so each call adds exactly two entries
        /// to imgs.
        /// </summary>
        private void ExtractScannedImage(List<byte[]> source, ref List<byte[]> imgs)
        {
            ScannedImagesFormat sif = Utilities.BytesToStructure<ScannedImagesFormat>(source.SelectMany(b => b).ToArray());
            imgs.Add(sif.FrontImage.ImgData);
            imgs.Add(sif.BackImage.ImgData);
            // bvInfo is cleared only after both images are added, so a parse failure leaves it
            // set.
            if (bvInfo != null) { bvInfo = null; }
        }

        #endregion
    }
}
