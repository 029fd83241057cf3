/*
 * Decodes raw device parameters and packed structures into the controller's model: identities,
 * supported and available denominations, motor and solenoid status, stored-note counts, cash-unit
 * lists with their limits, and per-currency thickness data. The methods read and update shared
 * fields: the module ID table, the code-to-currency and code-to-denomination maps, supportedNotes,
 * availableNotes, thicknessMap and deviceState. ExtractDeviceCashUnits holds objLock and drives
 * the per-unit extractors in a fixed order. Thickness data is read first and stacker limits are
 * applied last. Several loops swallow per-entry exceptions, so one malformed record skips only
 * that record.
 */
using DLib;
using BX = BelvaNia.Models.G60.BX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Get S/N of the unit from a list of device serial numbers.
        /// </summary>
        /// <param name="pos">Position of the unit to get the S/N for.</param>
        /// <param name="sns">List to iterate through looking for S/N's.</param>
        /// <returns>The serial number.</returns>
        private string ExtractSerialNumber(CashUnitPosition pos, LXSerialNumber[] sns)
        {
            // Stays empty when the list is null, when the first entry is blank, or when no entry
            // parses, so callers get string.Empty rather than null.
            string strSN = string.Empty;
            string strDateTime = string.Empty;
            long lastDateTime = DateTime.MinValue.Ticks;
            long tempDateTime = 0;

            if (sns != null)
            {
                foreach (LXSerialNumber sn in sns)
                {
                    try
                    {
                        // An all-zero serial number ends the scan rather than skipping the entry,
                        // so any records after the first blank one are never looked at.
                        if (sn.SerialNumber.Where(n => n != 0x00).Count() == 0)
                            break;

                        strDateTime = Encoding.ASCII.GetString(sn.SerialDateTime);
                        // The ASCII stamp is read as two-digit year, month, day, hour, minute and
                        // second. It is rearranged to month/day/year text and parsed with the
                        // invariant culture. A stamp shorter than twelve characters, or one with
                        // invalid values, throws and is skipped by the catch.
                        DateTime dtTemp = DateTime.Parse(
                            string.Format("{0}/{1}/{2} {3}:{4}:{5}",
                            strDateTime.Substring(2, 2),
                            strDateTime.Substring(4, 2),
                            strDateTime.Substring(0, 2),
                            strDateTime.Substring(6, 2),
                            strDateTime.Substring(8, 2),
                            strDateTime.Substring(10, 2)
                            ), System.Globalization.CultureInfo.InvariantCulture);

                        tempDateTime = dtTemp.Ticks;
                        // Strict comparison keeps the latest-dated serial. If two entries share a
                        // timestamp, the earlier one in the list wins.
                        if (tempDateTime > lastDateTime)
                        {
                            lastDateTime = tempDateTime;
                            strSN = Encoding.ASCII.GetString(sn.SerialNumber).Replace("\0", string.Empty);
                        }
                    }
                    catch { /* ignore all errors */ }
                }
            }

            return strSN;
        }

        /// <summary>
        /// Get Unit ID of the unit from a list of audit SCO's.
        /// </summary>
        /// <param name="pos">Position of the unit to get the Unit ID for.</param>
        /// <param name="uids">List to iterate through looking for Unit ID's.</param>
        /// <returns>The unit ID.</returns>
        private string ExtractCashUnitID(CashUnitPosition pos, LXSCO[] uids)
        {
            // Starts from the stored unit ID for this position, so it is returned unchanged when
            // no audit entry qualifies. This lookup sits outside the try block, so its failure is
            // not swallowed.
            string strUnitID = listMouduleIDs[pos].UnitID;
            long lastDateTime = 0;
            if (uids != null)
            {
                foreach (LXSCO uid in uids)
                {
                    try
                    {
                        // A blank SCO ID ends the scan, the same way a blank serial number ends
                        // the scan in ExtractSerialNumber.
                        if (string.IsNullOrEmpty(Encoding.ASCII.GetString(uid.SCOID).Replace("\0", string.Empty)))
                            break;
                        // The four-byte date is read in machine byte order. Because the running
                        // maximum starts at 0, entries whose date reads as zero or negative never
                        // replace the stored ID.
                        if (BitConverter.ToInt32(uid.LinuxDate, 0) > lastDateTime)
                        {
                            lastDateTime = BitConverter.ToInt32(uid.LinuxDate, 0);
                            strUnitID = Encoding.ASCII.GetString(uid.SCOID).Replace("\0", string.Empty);
                        }
                    }
                    catch { /* ignore all errors */ }
                }
            }

            return strUnitID;
        }

        /// <summary>
        /// Extract the Module ID from the provided byte array.
        /// </summary>
        /// <param name="pos">Position of the unit to get the Module ID for.</param>
        /// <param name="moduleID">Data containing the Module ID.</param>
        /// <param name="blAlternate">Flag whether or not to get the instance from the Alternate list.</param>
        /// <returns>The Module ID.</returns>
        private string ExtractModuleID(CashUnitPosition pos, byte[] moduleID, bool blAlternate = false)
        {
            string strModuleID = Encoding.ASCII.GetString(moduleID).Replace("\0", string.Empty);
            // A reported module ID consisting only of NUL bytes falls back to the stored ID for
            // this position. If there is none, the empty string is returned.
            if(string.IsNullOrEmpty(strModuleID))
            {
                ModuleIDs modID = new ModuleIDs();
                if(listMouduleIDs != null)
                    if (listMouduleIDs.TryGetValue(pos, out modID))
                        strModuleID = modID.ModuleID;
            }
            return strModuleID;
        }

        /// <summary>
        /// Extracts the supported denominations from the provided parameter.
        /// </summary>
        /// <param name="i3">I3 Parameter containing the denomination data.</param>
        /// <param name="supported">List of extracted supported denominations.</param>
        private void ExtractSupportedDenominations(DParameter i3, ref List<Currency> supported)
        {
            supported = new List<Currency>();
            // Element 69 past Fac.Base holds the entry count. The four-byte entries follow it, one
            // element each.
            int count = (byte)i3.Elements[69 + Fac.Base].Value;
            for (uint i = 0; i < count; i++)
            {
                // Byte 2 of each entry is the currency code and byte 3 the denomination code.
                // Entries whose codes are missing from either lookup table are dropped.
                byte[] den = new ArraySegment<byte>((byte[])i3.Elements[(uint)(70 + Fac.Base + i)].Value).ToArray();
                if (listCodeToCurrency.ContainsKey(den[2]) && listCodeToDenomination.ContainsKey(den[3]))
                    supported.Add(
                        new Currency()
                        {
                            NoteID =
                                (((uint)Convert.ToUInt16(den[0])) << 24) |
                                (((uint)Convert.ToUInt16(den[1])) << 16) |
                                (((uint)Convert.ToUInt16(den[2])) << 8) |
                                Convert.ToUInt16(den[3]),
                            CurrencyCode = listCodeToCurrency[den[2]],
                            Denomination = (uint)listCodeToDenomination[den[3]]
                        }
                    );
            }

            // availableNotes is seeded only once, from the decoded list and before the two fixed
            // entries below are appended, so those entries never land in availableNotes here.
            if(availableNotes == null || availableNotes.Count == 0)
                availableNotes = supported.ToList();

            // Add hard-coded Bill Validation Unknown
            supported.Add(new Currency() { NoteID = 1879514911, CurrencyCode = "BVCHK", Denomination = 0 });

            // Both fixed entries are added on every call, even when no denomination decoded.
            supported.Add(new Currency() { NoteID = 8193, CurrencyCode = "CHQE", Denomination = 0 });
        }

        /// <summary>
        /// Extracts the denominations currently available from the device.
        /// </summary>
        /// <param name="bX">BX Parameter containing the denomination data.</param>
        /// <param name="notes">List of extracted available notes.</param>
        private void ExtractAvailableDenominations(BX bX, ref List<Currency> notes)
        {
            notes = new List<Currency>();
            for (int i = 0; i < bX.NumberOfDenominations; i++)
            {
                // The code's bytes come out in machine byte order and are packed into NoteID the
                // same way as in ExtractSupportedDenominations. This lets the membership test
                // below compare like with like.
                byte[] den = BitConverter.GetBytes(bX.DenominationCode[i]);
                if (listCodeToCurrency.ContainsKey(den[2]) && listCodeToDenomination.ContainsKey(den[3]))
                {
                    Currency cur = new Currency()
                    {
                        NoteID =
                            (((uint)den[0]) << 24) |
                            (((uint)den[1]) << 16) |
                            (((uint)Convert.ToUInt16(den[2])) << 8) |
                            Convert.ToUInt16(den[3]),
                        CurrencyCode = listCodeToCurrency[den[2]],
                        Denomination = (uint)listCodeToDenomination[den[3]]
                    };

                    // Only notes already in supportedNotes are reported. If supportedNotes is
                    // empty, the result is empty.
                    if (supportedNotes.Select(s => s.NoteID).Contains(cur.NoteID))
                        notes.Add(cur);
                }
            }
        }

        /// <summary>
        /// Extracts the motor status from the device.
        /// </summary>
        /// <param name="j1">Motor status data.</param>
        /// <param name="ds">Device status.</param>
        private void ExtractMotorData(DParameter j1, ref DeviceState ds)
        {
            // Element 2 past Fac.Base is read as fifteen 64-bit words, which unitMaintenance turns
            // into the motor status.
            ulong[] motors = Utilities.BytesToStructureArray<ulong>(j1.Elements[2 + Fac.Base].ToBytes(), 0, 15);
            ds.Status.Motors = unitMaintenance.DecodeMotorData(motors);
        }

        /// <summary>
        /// Extracts the solenoid status from the device.
        /// </summary>
        /// <param name="j2">Solenoid status data.</param>
        /// <param name="ds">Device status.</param>
        private void ExtractSolenoidData(DParameter j2, ref DeviceState ds)
        {
            // The same element layout as the motor data, but read as twenty-three 32-bit words for
            // the solenoids.
            uint[] solenoids = Utilities.BytesToStructureArray<uint>(j2.Elements[2 + Fac.Base].ToBytes(), 0, 23);
            ds.Status.Solenoids = unitMaintenance.DecodeSolenoidData(solenoids);
        }

        private void ExtractStoredNotes(NotesInfoParameter[] notesInfo, ref CashUnit cu, bool blOnlyExistingCurrency = true)
        {
            List<NoteIDCount> notes = new List<NoteIDCount>();
            foreach (NotesInfoParameter note in notesInfo)
            {
                // type is bits 2–3 of DenominationData, giving 0–3. category is the high nibble of
                // Category. pubCode is the low three bits of the publication code.
                byte type = (byte)((note.DenominationData & 0x0F) >> 2);
                byte category = (byte)((note.Category & 0xF0) >> 4);
                byte pubCode = (byte)(note.PubllicationCode & 0x07);
                byte genCode = (byte)(Utilities.ReverseNumber(note.RecognitionGenerationCode & 0xF0) >> 24);
                byte currCode = note.CurrencyCode;
                byte unitCode = note.UnitCode;
                
                // A record is kept in two cases: when both type and category are non-zero, or when
                // type is zero and both the currency and unit codes are set. Type-zero records
                // with a blank code are dropped.
                if ((type != 0x00 && category != 0x00) || (type == 0x00 && note.CurrencyCode != 0x00 && note.UnitCode != 0x00))
                {
                    NoteIDCount note1 = new NoteIDCount();
                    // With no category, the top bit of the unit code marks the note as uncertain.
                    if (category == 0x00)
                    {
                        if ((unitCode & 0x80) > 0x00)
                        {
                            note1.Category = NoteCategory.Uncertain;
                            // The flag bit is cleared before the NoteID is built, so uncertain and
                            // genuine notes of one denomination share a NoteID and differ only by
                            // category.
                            unitCode ^= 0x80;
                        }
                        else
                            note1.Category = NoteCategory.Genuine;
                    }
                    else if (category == 0x01)
                        note1.Category = NoteCategory.Category3;
                    else if (category == 0x02)
                        note1.Category = NoteCategory.Category2;
                    else if (category >= 0x08 && category <= 0x0F)
                        note1.Category = NoteCategory.Damaged;
                    // Only type-zero records carry an identity. Other kept records keep
                    // NoteIDCount's default NoteID and group together per category. Categories 3
                    // to 7 keep the default category.
                    if(type == 0x00)
                        note1.NoteID = BitConverter.ToUInt32(new byte[] { unitCode, currCode, pubCode, genCode }, 0);
                    
                    notes.Add(note1);
                }
                else if(type == 0x01 || type == 0x02 || type == 0x03)
                    notes.Add(new NoteIDCount() { Category = NoteCategory.None });
            }
            List<NoteIDCount> notes2 = new List<NoteIDCount>();
            // Records are collapsed by category and NoteID. For example, three genuine records
            // with the same NoteID become one entry with Count 3.
            foreach (var group in notes.GroupBy(n => new { n.Category, n.NoteID }).Select(group => new
            {
                Key = group.Key,
                Count = group.Count()
            }))
            {
                notes2.Add(new NoteIDCount()
                {
                    Category = group.Key.Category,
                    NoteID = group.Key.NoteID,
                    Count = (uint)group.Count
                });
            }
            // The cash unit's note list is replaced, not merged, so notes decoded earlier for this
            // unit are discarded.
            cu.Notes = notes2.ToArray();
        }

        private void ExtractDeviceCashUnits(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            // The whole pass runs under objLock, so the shared state written by the extractors is
            // updated as one step.
            lock (objLock)
            {
                // Thickness data is processed first and needs no present unit.
                if (parameters.ContainsKey("L0"))
                    ExtractThicknessInfo(parameters["L0"]);

                // Each parameter is decoded only if it was received and its position is present,
                // so missing units are skipped silently.
                if (parameters.ContainsKey("L1") && presentUnits.Contains(CashUnitPosition.Stacker1F))
                    ExtractStackerCashUnit(parameters["L1"], CashUnitPosition.Stacker1F, ref cus);

                if (parameters.ContainsKey("L2") && presentUnits.Contains(CashUnitPosition.Stacker1R))
                    ExtractStackerCashUnit(parameters["L2"], CashUnitPosition.Stacker1R, ref cus);

                if (parameters.ContainsKey("L3") && presentUnits.Contains(CashUnitPosition.Stacker2F))
                    ExtractStackerCashUnit(parameters["L3"], CashUnitPosition.Stacker2F, ref cus);

                if (parameters.ContainsKey("L4") && presentUnits.Contains(CashUnitPosition.Stacker2R))
                    ExtractStackerCashUnit(parameters["L4"], CashUnitPosition.Stacker2R, ref cus);

                if (parameters.ContainsKey("L5") && presentUnits.Contains(CashUnitPosition.Stacker3F))
                    ExtractStackerCashUnit(parameters["L5"], CashUnitPosition.Stacker3F, ref cus);

                if (parameters.ContainsKey("L6") && presentUnits.Contains(CashUnitPosition.Stacker3R))
                    ExtractStackerCashUnit(parameters["L6"], CashUnitPosition.Stacker3R, ref cus);

                if (parameters.ContainsKey("L7") && presentUnits.Contains(CashUnitPosition.Cassette1))
                    ExtractCassetteCashUnit(parameters["L7"], CashUnitPosition.Cassette1, ref cus);

                // Each Extra parameter runs after the base parameter for the same position.
                if (parameters.ContainsKey("LN") && presentUnits.Contains(CashUnitPosition.Cassette1))
                    ExtractCassetteCashUnitExtra(parameters["LN"], CashUnitPosition.Cassette1, ref cus);

                if (parameters.ContainsKey("L8") && presentUnits.Contains(CashUnitPosition.Cassette2))
                    ExtractCassetteCashUnit(parameters["L8"], CashUnitPosition.Cassette2, ref cus);

                if (parameters.ContainsKey("LO") && presentUnits.Contains(CashUnitPosition.Cassette2))
                    ExtractCassetteCashUnitExtra(parameters["LO"], CashUnitPosition.Cassette2, ref cus);

                if (parameters.ContainsKey("LR") && presentUnits.Contains(CashUnitPosition.Cassette3))
                    ExtractCassetteCashUnit(parameters["LR"], CashUnitPosition.Cassette3, ref cus);

                if (parameters.ContainsKey("LV") && presentUnits.Contains(CashUnitPosition.Cassette3))
                    ExtractCassetteCashUnitExtra(parameters["LV"], CashUnitPosition.Cassette3, ref cus);

                if (parameters.ContainsKey("L9") && presentUnits.Contains(CashUnitPosition.CashBox1))
                    ExtractCashBoxCashUnit(parameters["L9"], CashUnitPosition.CashBox1, ref cus);

                if (parameters.ContainsKey("LP") && presentUnits.Contains(CashUnitPosition.CashBox1))
                    ExtractCashBoxCashUnitExtra(parameters["LP"], CashUnitPosition.CashBox1, ref cus);

                if (parameters.ContainsKey("LA") && presentUnits.Contains(CashUnitPosition.CashBox2))
                    ExtractCashBoxCashUnit(parameters["LA"], CashUnitPosition.CashBox2, ref cus);

                if (parameters.ContainsKey("LQ") && presentUnits.Contains(CashUnitPosition.CashBox2))
                    ExtractCashBoxCashUnitExtra(parameters["LQ"], CashUnitPosition.CashBox2, ref cus);

                if (parameters.ContainsKey("LT") && presentUnits.Contains(CashUnitPosition.CashBox3))
                    ExtractCashBoxCashUnit(parameters["LT"], CashUnitPosition.CashBox3, ref cus);

                if (parameters.ContainsKey("LW") && presentUnits.Contains(CashUnitPosition.CashBox3))
                    ExtractCashBoxCashUnitExtra(parameters["LW"], CashUnitPosition.CashBox3, ref cus);

                if (parameters.ContainsKey("LB") && presentUnits.Contains(CashUnitPosition.ExceptBox1))
                    ExtractExceptionBoxCashUnit(parameters["LB"], CashUnitPosition.ExceptBox1, ref cus);

                if (parameters.ContainsKey("LC") && presentUnits.Contains(CashUnitPosition.ExceptBox2))
                    ExtractExceptionBoxCashUnit(parameters["LC"], CashUnitPosition.ExceptBox2, ref cus);

                // Limits come last because ExtractCashUnitLimits only touches units already in the
                // list. A stacker added after this call would keep its original MaximumCount.
                if (parameters.ContainsKey("J8"))
                    ExtractCashUnitLimits(parameters["J8"], ref cus);
            }
        }

        private void ExtractCashUnitLimits(DParameter j8, ref List<CashUnit> cus)
        {
            // The limits are nested: element 3 past Fac.Base of J8 is re-parsed as an A1
            // parameter. Elements 8 to 13 of that A1 parameter hold the six stacker limits.
            DParameter a1 = dLevel.CreateParameter("A1", (byte[])j8.Elements[3 + Fac.Base].Value);
            for (int i = 0; i < cus.Count; i++)
            {
                CashUnit cu = cus[i];
                switch (cu.Position)
                {
                    case CashUnitPosition.Stacker1F:
                        // A zero byte means no limit was reported and defaults to 60. For example,
                        // 0 gives 60 and 40 gives 40. Non-stacker positions keep their existing
                        // MaximumCount.
                        cu.MaximumCount = ((byte)a1.Elements[8 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[8 + Fac.Base].Value);
                        break;
                    case CashUnitPosition.Stacker1R:
                        cu.MaximumCount = ((byte)a1.Elements[9 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[9 + Fac.Base].Value);
                        break;
                    case CashUnitPosition.Stacker2F:
                        cu.MaximumCount = ((byte)a1.Elements[10 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[10 + Fac.Base].Value);
                        break;
                    case CashUnitPosition.Stacker2R:
                        cu.MaximumCount = ((byte)a1.Elements[11 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[11 + Fac.Base].Value);
                        break;
                    case CashUnitPosition.Stacker3F:
                        cu.MaximumCount = ((byte)a1.Elements[12 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[12 + Fac.Base].Value);
                        break;
                    case CashUnitPosition.Stacker3R:
                        cu.MaximumCount = ((byte)a1.Elements[13 + Fac.Base].Value) == 0 ? 60u : Convert.ToUInt32(a1.Elements[13 + Fac.Base].Value);
                        break;
                    default:
                        break;
                }
                // Writing the copy back keeps the change even if CashUnit is a value type.
                cus[i] = cu;
            }
        }

        private void ExtractThicknessInfo(DParameter lX)
        {
            try
            {
                LX lX2 = Utilities.BytesToStructure<LX>(lX.ToBytes(), 0);
                // The pick count is set before the thickness checks, so it updates even when the
                // map is not rebuilt.
                deviceState.Status.PickCount = Utilities.ReverseNumber(lX2.NotesFed);
                // The map is rebuilt only when audit entries exist, thickness revalidation is
                // enabled, and no GetState command is executing.
                if (lX2.SCOID != null && unitSettings.RevalidateThicknessErrors && (executingCommand & CommandType.GetState) == 0x00)
                {
                    List<THICKNESS_ENTRY> thicknessList = new List<THICKNESS_ENTRY>();
                    foreach (LXSCO entry in lX2.SCOID)
                    {
                        try
                        {
                            // Entries with a zero date are ignored. Each remaining SCO ID buffer
                            // is read as three thickness records, and records with a zero count
                            // are discarded.
                            if (BitConverter.ToUInt32(entry.LinuxDate, 0) > 0)
                            {
                                THICKNESS_ENTRY[] entries = Utilities.BytesToStructureArray<THICKNESS_ENTRY>(entry.SCOID, 0, 3);
                                thicknessList.AddRange(entries.Where(e => e.Count != 0x00));
                            }
                        }
                        catch { /* Ignore all errors */ }
                    }
                    // The old map is replaced before it is refilled. An exception after this point
                    // leaves a partial or empty map.
                    thicknessMap = new Dictionary<string, ThicknessMap>();
                    // Walking backwards means the last record in the list wins for each currency.
                    // Currency codes not found in listCurrencyToCode are skipped.
                    for (int i = thicknessList.Count - 1; i >= 0; i--)
                    {
                        THICKNESS_ENTRY entry = thicknessList[i];
                        string curr = Encoding.ASCII.GetString(entry.CurrencyCode).Replace("\0", string.Empty);
                        if (!thicknessMap.ContainsKey(curr) && listCurrencyToCode.ContainsKey(curr))
                            thicknessMap.Add(curr, new ThicknessMap()
                            {
                                NoteCount = entry.Count,
                                Average = entry.Average,
                                Minimum = entry.Minimum,
                                Length = entry.LengthMaximum
                            });
                    }
                }
            }
            catch { /* Ignore all errors */ }
        }
    }
}
