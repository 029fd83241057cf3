/*
 * Turns raw parameter blocks read from the bill device into cash-unit, note-count, processed-note,
 * image and sensor records, and builds the A0 request listing which parameter codes to ask for.
 * Most cash-unit methods follow one upsert pattern: find the CashUnit with the given position in
 * the caller's list, or create a Bill unit for it, fill fields from a structure mapped over the
 * parameter bytes, then write it back or append it. Counter values read from those structures are
 * passed through Utilities.ReverseNumber before they are stored. The methods share controller
 * state: presentUnits decides which units are read and requested, supportedNotes and
 * availableNotes map counter slots to notes, and unitPositions and cashUnits map dispense counters
 * to units.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region DLevel private methods

        /// <summary>
        /// Upserts the unit at pos and sets only StoreJamErrors from the LX structure; every other
        /// field of an existing unit is left as it was, and despite the name any position may be
        /// passed.
        /// </summary>
        private void ExtractCashBoxErrors(DParameter dParameter, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            // blAdd is true when no unit has this position; i then stays 0 and is not used,
            // otherwise it is the index of the first unit with this position.
            bool blAdd = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            LX obj = Utilities.BytesToStructure<LX>(dParameter.ToBytes(), 0);
            cu.StoreJamErrors = Utilities.ReverseNumber(obj.StoreJamErrors);
            // Number is computed before the Add, so a list that already holds two units gives the
            // new unit Number 3.
            if (blAdd) cu.Number = (uint)(cus.Count + 1);
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Sets only Count for the unit at pos; the unboxing cast needs el.Value to hold a boxed
        /// ushort, and any other boxed type throws InvalidCastException.
        /// </summary>
        private void ExtractCountsFromA6(Element el, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool blAdd = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            cu.Count = Utilities.ReverseNumber((ushort)el.Value);
            if (blAdd) cu.Number = (uint)(cus.Count + 1);
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Maps the received bytes onto JK, wraps its A6 field as a parameter named "A6" through
        /// dLevel, and reads the count of each present unit from a fixed element key.
        /// </summary>
        private void ExtractCashUnitCounts(DParameter dParameter, ref List<CashUnit> cus)
        {
            JK dPara = Utilities.BytesToStructure<JK>(dParameter.ToBytes(), 0);
            DParameter param = dLevel.CreateParameter("A6", dPara.A6);
            // Only units listed in presentUnits are read, so an absent cassette keeps whatever
            // entry it already has in cus, and positions other than the cash box and the two
            // cassettes are skipped.
            foreach (CashUnitPosition position in presentUnits)
            {
                switch (position)
                {
                    case CashUnitPosition.CashBox:
                        // Element keys are fixed per unit: 25 holds the cash box count, 21
                        // cassette 1 and 22 cassette 2.
                        ExtractCountsFromA6(param.Elements[25], CashUnitPosition.CashBox, ref cus);
                        break;
                    case CashUnitPosition.Cassette1:
                        ExtractCountsFromA6(param.Elements[21], CashUnitPosition.Cassette1, ref cus);
                        break;
                    case CashUnitPosition.Cassette2:
                        ExtractCountsFromA6(param.Elements[22], CashUnitPosition.Cassette2, ref cus);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the dispensed, cash-in and reject totals for pos from the G0 structure; unlike
        /// the sibling upserts it appends a new unit without setting Number.
        /// </summary>
        private void ExtractTotalNotes(DParameter param, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool blAdd = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            G0 dParam = Utilities.BytesToStructure<G0>(param.ToBytes(), 0);
            switch (pos)
            {
                case CashUnitPosition.Stacker1:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountStacker1);
                    cu.CashInCount = Utilities.ReverseNumber(dParam.StoreCountStacker1);
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountStacker1);
                    break;
                case CashUnitPosition.Stacker2:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountStacker2);
                    cu.CashInCount = Utilities.ReverseNumber(dParam.StoreCountStacker2);
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountStacker2);
                    break;
                case CashUnitPosition.Stacker3:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountStacker3);
                    cu.CashInCount = Utilities.ReverseNumber(dParam.StoreCountStacker3);
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountStacker3);
                    break;
                case CashUnitPosition.Stacker4:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountStacker4);
                    cu.CashInCount = Utilities.ReverseNumber(dParam.StoreCountStacker4);
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountStacker4);
                    break;
                // Cassettes are given no cash-in total here, so CashInCount is forced to 0 and any
                // earlier value is overwritten.
                case CashUnitPosition.Cassette1:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountCassette1);
                    cu.CashInCount = 0;
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountCassette1);
                    break;
                case CashUnitPosition.Cassette2:
                    cu.DispensedCount = Utilities.ReverseNumber(dParam.FeedCountCassette2);
                    cu.CashInCount = 0;
                    cu.RejectCount = Utilities.ReverseNumber(dParam.RejectCountCassette2);
                    break;
                // The cash box only has a stored total here, so its dispensed and reject counts
                // are forced to 0.
                case CashUnitPosition.CashBox:
                    cu.DispensedCount = 0;
                    cu.CashInCount = Utilities.ReverseNumber(dParam.StoreCountCashBox);
                    cu.RejectCount = 0;
                    break;
                // For any other position no counter is changed, yet the unit is still written
                // back, or appended if it was new.
                default:
                    break;
            }
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Reads mode and currency for the unit at pos from the BX structure held in the element
        /// bytes.
        /// </summary>
        private void ExtractCashUnitCurrencies(Element el, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool blAdd = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            BX obj = Utilities.BytesToStructure<BX>(el.ToBytes(), 0);
            // Enum.Parse turns the text of obj.Mode back into CashUnitMode; a numeric string
            // parses to that value even when it matches no named member, and text that is neither
            // a number nor a member name throws.
            CashUnitMode mode = (CashUnitMode)(Enum.Parse(typeof(CashUnitMode), obj.Mode.ToString()));
            // A raw mode of 0 is stored as Recycle; every other value is kept as parsed.
            cu.Mode = ((int)mode == 0) ? CashUnitMode.Recycle : mode;
            List<Currency> available = new List<Currency>();
            ExtractAvailableDenominations(obj, ref available);
            // Currency is set only when at least one denomination is available, otherwise the unit
            // keeps its previous Currency.
            if (available != null && available.Count > 0)
            {
                string[] codes = available.Select(c => c.CurrencyCode).Distinct().ToArray();
                double[] denoms = available.Select(c => c.Denomination).Distinct().ToArray();
                // The first distinct currency code is used, and the denomination is kept only when
                // it is unique: denominations {20, 20} give 20, while {10, 20} give 0.
                cu.Currency = new Currency { CurrencyCode = codes[0], Denomination = ((denoms.Length == 1) ? denoms[0] : 0) };
            }
            if (blAdd) cu.Number = (uint)(cus.Count + 1);
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Each G4 to G7 block present replaces the Notes of Stacker1 to Stacker4 with genuine
        /// counts; a missing key leaves that stacker unchanged.
        /// </summary>
        private void ExtractStackerNotes(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            if (parameters.ContainsKey("G4"))
                ExtractNotes(parameters["G4"], CashUnitPosition.Stacker1, NoteCategory.Genuine, ref cus);

            if (parameters.ContainsKey("G5"))
                ExtractNotes(parameters["G5"], CashUnitPosition.Stacker2, NoteCategory.Genuine, ref cus);

            if (parameters.ContainsKey("G6"))
                ExtractNotes(parameters["G6"], CashUnitPosition.Stacker3, NoteCategory.Genuine, ref cus);

            if (parameters.ContainsKey("G7"))
                ExtractNotes(parameters["G7"], CashUnitPosition.Stacker4, NoteCategory.Genuine, ref cus);
        }

        /// <summary>
        /// Builds the cash box note list from up to four blocks, each adding its counts under its
        /// own category, and marks the cash box as CashIn.
        /// </summary>
        private void ExtractCashBoxNotes(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            bool blAdd = cus.Where(c => c.Position.Equals(CashUnitPosition.CashBox)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(CashUnitPosition.CashBox)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = CashUnitPosition.CashBox, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            // Notes is emptied first because the overload below is called in append mode, so
            // without this reset a second call would keep the counts from the first.
            cu.Notes = new List<NoteIDCount>().ToArray();
            DParameter param = null;
            // The true argument selects append mode in the overload and is unrelated to the local
            // blAdd; the order G9, GI, GJ, GK fixes the order of categories in Notes.
            if (parameters.TryGetValue("G9", out param)) ExtractNotes(param, CashUnitPosition.CashBox, NoteCategory.Genuine, true, ref cu);
            if (parameters.TryGetValue("GI", out param)) ExtractNotes(param, CashUnitPosition.CashBox, NoteCategory.Damaged, true, ref cu);
            if (parameters.TryGetValue("GJ", out param)) ExtractNotes(param, CashUnitPosition.CashBox, NoteCategory.Category3, true, ref cu);
            if (parameters.TryGetValue("GK", out param)) ExtractNotes(param, CashUnitPosition.CashBox, NoteCategory.Category2, true, ref cu);
            if (blAdd) cu.Number = (uint)(cus.Count + 1);
            cu.Mode = CashUnitMode.CashIn;
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Expands the per-denomination counters into one ProcessedNote per note and tags each note
        /// with the destination that its block stands for.
        /// </summary>
        private void ExtractProcessedNotes(Dictionary<string, DParameter> parameters, ref List<ProcessedNote> processedNotes)
        {
            // From G1 only the unrecognized-note total is used, and only when DenomCount is above
            // 0; for example a reversed total of 2 adds two NotClearly notes bound for the exit
            // slot.
            if (parameters.ContainsKey("G1"))
            {
                GX obj1 = Utilities.BytesToStructure<GX>(parameters["G1"].ToBytes(), 0);
                if (obj1.DenomCount > 0)
                {
                    ushort unrecog = Utilities.ReverseNumber(obj1.UnrecognizedNotes);
                    for (int i = 0; i < unrecog; i++) processedNotes.Add(new ProcessedNote() { Category = ProcessedNoteCategory.NotClearly, Destination = NoteLocation.ExitSlot });
                }
            }
            if (parameters.ContainsKey("G4"))
            {
                byte[] bytes = parameters["G4"].ToBytes();
                GX obj = Utilities.BytesToStructure<GX>(bytes, 0);
                if (obj.DenomCount > 0)
                {
                    // The counters are DenomCount ushort values that follow directly after the GX
                    // header, so they are read from offset Marshal.SizeOf(GX); slot i corresponds
                    // to supportedNotes[i].
                    ushort[] counts = Utilities.BytesToStructureArray<ushort>(bytes, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                    for (int i = 0; i < obj.DenomCount; i++)
                    {
                        // Zero slots are skipped before reversing, which gives the same result
                        // since a zero counter is zero in either byte order.
                        if (counts[i] > 0)
                        {
                            ushort count = Utilities.ReverseNumber(counts[i]);
                            // A reversed count of 3 in slot 1 adds three Genuine notes carrying
                            // the currency and denomination of supportedNotes[1], with the
                            // denomination narrowed to float.
                            for (int j = 0; j < count; j++)
                                processedNotes.Add(new ProcessedNote()
                                {
                                    Category = ProcessedNoteCategory.Genuine,
                                    Currency = supportedNotes[i].CurrencyCode,
                                    Denomination = (float)supportedNotes[i].Denomination,
                                    Destination = NoteLocation.Stacker1
                                });
                        }
                    }
                }
            }
            if (parameters.ContainsKey("G5"))
            {
                byte[] bytes = parameters["G5"].ToBytes();
                GX obj = Utilities.BytesToStructure<GX>(bytes, 0);
                if (obj.DenomCount > 0)
                {
                    ushort[] counts = Utilities.BytesToStructureArray<ushort>(bytes, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                    for (int i = 0; i < obj.DenomCount; i++)
                    {
                        if (counts[i] > 0)
                        {
                            ushort count = Utilities.ReverseNumber(counts[i]);
                            for (int j = 0; j < count; j++)
                                processedNotes.Add(new ProcessedNote()
                                {
                                    Category = ProcessedNoteCategory.Genuine,
                                    Currency = supportedNotes[i].CurrencyCode,
                                    Denomination = (float)supportedNotes[i].Denomination,
                                    Destination = NoteLocation.Stacker2
                                });
                        }
                    }
                }
            }
            if (parameters.ContainsKey("G6"))
            {
                byte[] bytes = parameters["G6"].ToBytes();
                GX obj = Utilities.BytesToStructure<GX>(bytes, 0);
                if (obj.DenomCount > 0)
                {
                    ushort[] counts = Utilities.BytesToStructureArray<ushort>(bytes, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                    for (int i = 0; i < obj.DenomCount; i++)
                    {
                        if (counts[i] > 0)
                        {
                            ushort count = Utilities.ReverseNumber(counts[i]);
                            for (int j = 0; j < count; j++)
                                processedNotes.Add(new ProcessedNote()
                                {
                                    Category = ProcessedNoteCategory.Genuine,
                                    Currency = supportedNotes[i].CurrencyCode,
                                    Denomination = (float)supportedNotes[i].Denomination,
                                    Destination = NoteLocation.Stacker3
                                });
                        }
                    }
                }
            }
            if (parameters.ContainsKey("G7"))
            {
                byte[] bytes = parameters["G7"].ToBytes();
                GX obj = Utilities.BytesToStructure<GX>(bytes, 0);
                if (obj.DenomCount > 0)
                {
                    ushort[] counts = Utilities.BytesToStructureArray<ushort>(bytes, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                    for (int i = 0; i < obj.DenomCount; i++)
                    {
                        if (counts[i] > 0)
                        {
                            ushort count = Utilities.ReverseNumber(counts[i]);
                            for (int j = 0; j < count; j++)
                                processedNotes.Add(new ProcessedNote()
                                {
                                    Category = ProcessedNoteCategory.Genuine,
                                    Currency = supportedNotes[i].CurrencyCode,
                                    Denomination = (float)supportedNotes[i].Denomination,
                                    Destination = NoteLocation.Stacker4
                                });
                        }
                    }
                }
            }
            // The G9 block is handled like the stacker blocks, but its notes go to the cash box.
            if (parameters.ContainsKey("G9"))
            {
                byte[] bytes = parameters["G9"].ToBytes();
                GX obj = Utilities.BytesToStructure<GX>(bytes, 0);
                if (obj.DenomCount > 0)
                {
                    ushort[] counts = Utilities.BytesToStructureArray<ushort>(bytes, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                    for (int i = 0; i < obj.DenomCount; i++)
                    {
                        if (counts[i] > 0)
                        {
                            ushort count = Utilities.ReverseNumber(counts[i]);
                            for (int j = 0; j < count; j++)
                                processedNotes.Add(new ProcessedNote()
                                {
                                    Category = ProcessedNoteCategory.Genuine,
                                    Currency = supportedNotes[i].CurrencyCode,
                                    Denomination = (float)supportedNotes[i].Denomination,
                                    Destination = NoteLocation.CashBox
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces one NoteDenominationAmount per nonzero counter with the count as Amount, rather
        /// than one entry per note, and maps slots through availableNotes instead of
        /// supportedNotes.
        /// </summary>
        private void ExtractNotesFromGXParameters(DParameter param, ref List<NoteDenominationAmount> accepted)
        {
            GX obj = Utilities.BytesToStructure<GX>(param.ToBytes(), 0);
            // A block with no denominations adds nothing; otherwise slot i pairs with
            // availableNotes[i], so that list must hold at least DenomCount entries.
            if (obj.DenomCount == 0) return;
            ushort[] denominations = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
            for (int i = 0; i < denominations.Length; i++)
            {
                if (denominations[i] == 0) continue;
                accepted.Add(new NoteDenominationAmount
                {
                    CashType = ControllerDeviceType.Bill,
                    Amount = Utilities.ReverseNumber(denominations[i]),
                    Currency = availableNotes[i].CurrencyCode,
                    Denomination = availableNotes[i].Denomination
                });
            }
        }

        /// <summary>
        /// Replaces the Notes of the unit at pos with one entry per supported note, zero counts
        /// included; when DenomCount is 0 the unit keeps its old Notes but is still written back or
        /// appended, without Number.
        /// </summary>
        private void ExtractNotes(DParameter param, CashUnitPosition pos, NoteCategory cat, ref List<CashUnit> cus)
        {
            bool blAdd = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int i = blAdd ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = blAdd ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[i];
            GX obj = Utilities.BytesToStructure<GX>(param.ToBytes(), 0);
            if (obj.DenomCount > 0)
            {
                List<NoteIDCount> notes = new List<NoteIDCount>();
                ushort[] counts = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                // The loop runs over supportedNotes.Count rather than DenomCount, so the block
                // must carry at least as many counters as there are supported notes or counts[j]
                // is read past its end.
                for (int j = 0; j < supportedNotes.Count; j++)
                {
                    notes.Add(new NoteIDCount
                    {
                        Category = cat,
                        NoteID = supportedNotes[j].NoteID,
                        Count = Utilities.ReverseNumber(counts[j])
                    });
                }
                cu.Notes = notes.ToArray();
            }
            if (blAdd) cus.Add(cu); else cus[i] = cu;
        }

        /// <summary>
        /// Works on one unit passed by reference; when blAdd is true the new entries are added
        /// after the existing Notes, with null read as an empty list, and when false they replace
        /// Notes.
        /// </summary>
        private void ExtractNotes(DParameter param, CashUnitPosition pos, NoteCategory cat, bool blAdd, ref CashUnit cu)
        {
            GX obj = Utilities.BytesToStructure<GX>(param.ToBytes(), 0);
            if (obj.DenomCount > 0)
            {
                // In append mode, a cash box with 4 genuine entries gains 4 more for the damaged
                // category, giving 8, when there are four supported notes.
                List<NoteIDCount> notes = blAdd ? (cu.Notes == null ? new List<NoteIDCount>() : cu.Notes.ToList()) : new List<NoteIDCount>();
                ushort[] counts = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), System.Runtime.InteropServices.Marshal.SizeOf(typeof(GX)), obj.DenomCount);
                for (int j = 0; j < supportedNotes.Count; j++)
                {
                    notes.Add(new NoteIDCount
                    {
                        Category = cat,
                        NoteID = supportedNotes[j].NoteID,
                        Count = Utilities.ReverseNumber(counts[j])
                    });
                }
                cu.Notes = notes.ToArray();
            }
        }

        /// <summary>
        /// Builds new units for nonzero dispense counters from the array in element 1 of G0; the
        /// units are appended, not upserted, so calling it twice on one list adds duplicates.
        /// </summary>
        private void ExtractDispensedNotes(DParameter g0, ref List<CashUnit> cus)
        {
            ushort[] counters = (ushort[])g0.Elements[1].Value;
            // j runs from 4 to 11, reading counters[3] to counters[10] and pairing each with
            // unitPositions[0] to unitPositions[7]; the j <= counters.Length bound stops early on
            // a shorter array, so a 6-entry array reads only counters[3] to counters[5].
            for (uint j = 4; j < 12 && j <= counters.Length; j++)
            {
                ushort count = Utilities.ReverseNumber(counters[j - 1]);
                if (count > 0)
                {
                    CashUnit cu = new CashUnit()
                    {
                        Position = unitPositions[j - 4],
                        CashUnitDeviceType = ControllerDeviceType.Bill,
                        Number = cashUnits.FirstOrDefault(c => c.Position.Equals(unitPositions[j - 4])).Number,
                        Count = count
                    };
                    cus.Add(cu);
                }
            }
        }

        /// <summary>
        /// Joins the received byte chunks in the order they arrived, maps the result onto
        /// ScannedImagesFormat and appends the front image and then the back image.
        /// </summary>
        private void ExtractScannedImage(List<byte[]> source, ref List<byte[]> imgs)
        {
            ScannedImagesFormat scanned = Utilities.BytesToStructure<ScannedImagesFormat>(source.SelectMany(b => b).ToArray(), 0);
            imgs.Add(scanned.FrontImage.ImgData);
            imgs.Add(scanned.BackImage.ImgData);
            // bvInfo is cleared once the images are taken.
            if (bvInfo != null) bvInfo = null;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Element 9 of F0 holds raw bytes that unitMaintenance decodes into sensor entries, which
        /// are appended to the caller's list.
        /// </summary>
        private void ExtractMediaRemaining(DParameter f0, ref List<SensorInfo> sensors)
        {
            sensors.AddRange(unitMaintenance.DecodeMediaRemainsData((byte[])f0.Elements[9].Value));
        }

        /// <summary>
        /// Rebuilds a0 from scratch as an ordered list of ASCII elements, each of size 2 and
        /// carrying a parameter code, which name the blocks to be requested.
        /// </summary>
        private void FillParameterA0(bool blRequestAvailableDenominations, ref DParameter a0)
        {
            a0.Elements.Clear();
            // Each key is Count + 1, read before the Add, so keys run 1, 2, 3 without gaps; with
            // both cassettes present the codes J0, JA, L4, L5, L6, L7, L9, LA, LB, M9, MA, MB take
            // keys 1 to 12.
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "J0"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "JA"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "L4"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "L5"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "L6"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "L7"));
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "L9"));

            // Cassette codes are added only for present cassettes, so without Cassette1 both LA
            // and MA are left out and every later element moves down one key.
            if (System.Linq.Enumerable.Contains(presentUnits, CashUnitPosition.Cassette1))
                a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "LA"));

            if (System.Linq.Enumerable.Contains(presentUnits, CashUnitPosition.Cassette2))
                a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "LB"));

            // M9 is added unconditionally, between the L and M cassette codes, so the key order
            // depends on which cassettes are present.
            a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "M9"));

            if (System.Linq.Enumerable.Contains(presentUnits, CashUnitPosition.Cassette1))
                a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "MA"));

            if (System.Linq.Enumerable.Contains(presentUnits, CashUnitPosition.Cassette2))
                a0.Elements.Add((uint)(a0.Elements.Count + 1), new Element((uint)(a0.Elements.Count + 1), string.Empty, DataType.ASCII, 2, null, "MB"));
        }

        #endregion
    }
}
