/*
 * Turns device response parameters into cash unit, note, image and sensor data by mapping each
 * DParameter's bytes onto a marshalled structure, and keeps the controller's cash unit state in
 * step with the device counters. Extraction methods fill lists the caller passes by ref, but
 * several also read or change controller fields such as cashUnits, processedNotes, availableNotes,
 * bvInfo and f0UnitState, and some raise unit or note events. The processedNotes list, built from
 * note transport records, is checked against the G-parameter counters so that events are raised
 * only for notes not yet reported. The refresh methods overwrite dispensed, stored, rejected and
 * per-note counts from the G0/GX parameters and the F0 total counter.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.PointOfService;
using System.Text;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {

        #region Extraction
        /// <summary>
        /// Updates the entry for pos in cus, or appends a new Bill unit if none has that position.
        /// Only the first entry with a matching position is updated. Both CashInCount and Count are
        /// set from the same StoredNotes field, passed through Utilities.ReverseNumber like the
        /// other raw counters in this file.
        /// </summary>
        private void ExtractCassetteCounts(DParameter mX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool isNew = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int index = isNew ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = isNew ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[index];
            MX unit = Utilities.BytesToStructure<MX>(mX.ToBytes(), 0);
            cu.CashInCount = Utilities.ReverseNumber(unit.StoredNotes);
            cu.Count = Utilities.ReverseNumber(unit.StoredNotes);

            // Writing cu back into its slot keeps the list holding the updated value even if
            // CashUnit is a value type.
            if (isNew)
                cus.Add(cu);
            else
                cus[index] = cu;
        }

        /// <summary>
        /// Uses the same find-or-append rule as ExtractCassetteCounts, but fills stored-note
        /// details, the cleared time and the error counters from the LX structure.
        /// </summary>
        private void ExtractCashBoxStats(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool isNew = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int index = isNew ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());
            CashUnit cu = isNew ? new CashUnit { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[index];
            LX unit = Utilities.BytesToStructure<LX>(lX.ToBytes(), 0);
            ExtractStoredNotes(unit.NotesInfo, ref cu);
            cu.SettingDate = unit.ClearedTime;
            cu.MechErrors = unit.MechanicalErrors;
            cu.StoreJamErrors = unit.StoreJamErrors;

            if (isNew)
                cus.Add(cu);
            else
                cus[index] = cu;
        }

        /// <summary>
        /// Reads 16-bit words 4 to 11 of the G0 payload, at byte offsets 8 to 22, and maps word i
        /// to unitPositions[i - 4]. For example, a 14-byte payload yields only words 4, 5 and 6,
        /// because the loop stops once 2 * i reaches the length. An entry is added only for a
        /// nonzero count, and it takes Number and Currency from the first cashUnits entry at the
        /// same position.
        /// </summary>
        private void ExtractDispensedNotes(DParameter g0, ref List<CashUnit> cus)
        {
            for (uint i = 4; i < 12 && 2 * i < g0.ToBytes().Length; i++)
            {
                ushort dispensedCount = Utilities.ReverseNumber(BitConverter.ToUInt16(g0.ToBytes(), 2 * (int)i));
                if (dispensedCount > 0)
                {
                    CashUnit cu = new CashUnit
                    {
                        Position = unitPositions[i - 4],
                        CashUnitDeviceType = ControllerDeviceType.Bill,
                        Number = (uint)cashUnits.FirstOrDefault(c => c.Position.Equals(unitPositions[i - 4])).Number,
                        Count = dispensedCount,
                        Currency = cashUnits.FirstOrDefault(c => c.Position.Equals(unitPositions[i - 4])).Currency
                    };
                    cus.Add(cu);
                }
            }
        }

        /// <summary>
        /// Joins the chunks in their list order before mapping them onto ScannedImagesFormat. The
        /// front image is always added before the back image.
        /// </summary>
        private void ExtractScannedImage(List<byte[]> source, ref List<byte[]> imgs)
        {
            ScannedImagesFormat image = Utilities.BytesToStructure<ScannedImagesFormat>(source.SelectMany(b => b).ToArray(), 0);
            imgs.Add(image.FrontImage.ImgData);
            imgs.Add(image.BackImage.ImgData);
            // Clears bvInfo once the images have been taken.
            if (bvInfo != null) bvInfo = null;
        }

        /// <summary>
        /// Joins the chunks and copies their first four bytes into llen in reverse order. If the
        /// joined data is shorter than four bytes, Buffer.BlockCopy throws.
        /// </summary>
        private void ExtractNoteImages(List<byte[]> source, ref List<byte[]> imgs)
        {
            byte[] whole = source.SelectMany(b => b).ToArray();
            byte[] llen = new byte[4];
            Buffer.BlockCopy(whole, 0, llen, 0, 4);
            Array.Reverse(llen);
            if (bvInfo != null) bvInfo = null;
        }

        /// <summary>
        /// Replaces note with a record built from the FT structure. Byte 2 of DenominationCode is
        /// looked up in listCodeToCurrency and byte 3 in listCodeToDenomination. An unknown code
        /// gives an empty currency or a denomination of 0, and the serial number is decoded as
        /// ASCII.
        /// </summary>
        private void ExtractNoteTransportation(DParameter fT, ref ProcessedNote note)
        {
            try
            {
                FT details = Utilities.BytesToStructure<FT>(fT.ToBytes(), 0);
                note = new ProcessedNote
                {
                    Source = (NoteLocation)details.FeedingLocation,
                    Destination = (NoteLocation)details.Destination,
                    Category = (ProcessedNoteCategory)details.NoteCategory,
                    Direction = (NoteDirection)details.Orientation,
                    Currency = listCodeToCurrency.Keys.Contains(details.DenominationCode[2]) ? listCodeToCurrency[details.DenominationCode[2]] : String.Empty,
                    Denomination = listCodeToDenomination.Keys.Contains(details.DenominationCode[3]) ? listCodeToDenomination[details.DenominationCode[3]] : 0,
                    SerialNumber = System.Text.ASCIIEncoding.ASCII.GetString(details.SerialNumber)
                };
            }
            catch
            {
                // On any failure the caller still receives a note: a not-recognized note routed to
                // the cash pocket with empty currency and serial.
                note = new ProcessedNote
                {
                    Source = NoteLocation.CashPocket,
                    Destination = NoteLocation.CashPocket,
                    Category = ProcessedNoteCategory.NotRecognized,
                    Direction = NoteDirection.BackLeft,
                    Currency = string.Empty,
                    Denomination = 0,
                    SerialNumber = string.Empty
                };
                // Reports the decode failure as a Service-class NoteError unit event.
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.NoteError));
            }
        }

        /// <summary>
        /// Reads the counter payload as 80 ushorts and uses unitSettings.ECB6mode to choose which
        /// slots hold the category 2 and category 3 counts: 36 and 35 in that mode, 45 and 47
        /// otherwise. Slots 68 and 67 give the signature flags in both modes. Each nonzero test is
        /// made on the raw value, while the stored Count goes through ReverseNumber.
        /// </summary>
        private void ExtractInvalidNotes(DParameter totalCounter, ref List<P6SignatureData> p6data, ref List<NoteIDCount> nids)
        {
            ushort[] counts = Utilities.BytesToStructureArray<ushort>(totalCounter.ToBytes(), 0, 80);
            if (unitSettings.ECB6mode)
            {
                if (counts[36] > 0)
                {
                    // The category 2 entry is appended to the list the caller passed in, so Level2
                    // takes any entries already in nids as well.
                    nids.Add(new NoteIDCount { NoteID = 0, Category = NoteCategory.Category2, Count = Utilities.ReverseNumber(counts[36]) });
                    p6data.Add(new P6SignatureData { Level = P6SignatureLevel.Level2, SignatureAvailable = counts[68] > 0, Notes = nids.ToArray() });
                }
                if (counts[35] > 0)
                {
                    // Assigning a new list through the ref parameter replaces the caller's nids,
                    // so Level3 carries only the category 3 entry and the caller ends up holding
                    // that list.
                    nids = new List<NoteIDCount>();
                    nids.Add(new NoteIDCount { NoteID = 0, Category = NoteCategory.Category3, Count = Utilities.ReverseNumber(counts[35]) });
                    p6data.Add(new P6SignatureData { Level = P6SignatureLevel.Level3, SignatureAvailable = counts[67] > 0, Notes = nids.ToArray() });
                }
            }
            else
            {
                if (counts[45] > 0)
                {
                    nids.Add(new NoteIDCount { NoteID = 0, Category = NoteCategory.Category2, Count = Utilities.ReverseNumber(counts[45]) });
                    p6data.Add(new P6SignatureData { Level = P6SignatureLevel.Level2, SignatureAvailable = counts[68] > 0, Notes = nids.ToArray() });
                }
                if (counts[47] > 0)
                {
                    nids = new List<NoteIDCount>();
                    nids.Add(new NoteIDCount { NoteID = 0, Category = NoteCategory.Category3, Count = Utilities.ReverseNumber(counts[47]) });
                    p6data.Add(new P6SignatureData { Level = P6SignatureLevel.Level3, SignatureAvailable = counts[67] > 0, Notes = nids.ToArray() });
                }
            }
        }

        /// <summary>
        /// The payload is a GX header followed by DenomCount 16-bit amounts. Amount i belongs to
        /// availableNotes[i], so the device's denomination order must match availableNotes.
        /// </summary>
        private void ExtractNotesFromGXParameters(DParameter param, ref List<NoteDenominationAmount> accepted)
        {
            GX g = Utilities.BytesToStructure<GX>(param.ToBytes(), 0);
            if (g.DenomCount != 0)
            {
                // The amounts start right after the header, at Marshal.SizeOf(GX).
                ushort[] amounts = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), Marshal.SizeOf(typeof(GX)), g.DenomCount);
                for (int i = 0; i < amounts.Length; i++)
                {
                    // A zero amount is skipped, so only denominations that were actually stored
                    // appear in accepted.
                    if (amounts[i] != 0)
                    {
                        accepted.Add(new NoteDenominationAmount
                        {
                            CashType = ControllerDeviceType.Bill, 
                            Amount = Utilities.ReverseNumber(amounts[i]), 
                            Currency = availableNotes[i].CurrencyCode, 
                            Denomination = availableNotes[i].Denomination
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Adds nothing unless the F0 parameter carries a non-null element 9. When it does, the
        /// decoding is left to unitMaintenance.DecodeMediaRemainsData.
        /// </summary>
        private void ExtractMediaRemaining(DParameter f0, ref List<SensorInfo> sensors)
        {
            if (f0.Elements != null && f0.Elements.ContainsKey(9) && f0.Elements[9].Value != null)
                sensors.AddRange(unitMaintenance.DecodeMediaRemainsData((byte[])f0.Elements[9].Value));
        }

        /// <summary>
        /// Returns false when f0UnitState is null or pos is not listed below. Otherwise it returns
        /// true when the position's bit in element 10 is clear. Cassette1 to Cassette8 use bits
        /// 0x80 down to 0x01 of byte 1, CassetteA uses 0x80 of byte 2, and Collection uses 0x20 of
        /// byte 3.
        /// </summary>
        private bool ExtractMissingStatus(CashUnitPosition pos)
        {
            bool status = false;

            if (f0UnitState != null)
            {
                switch (pos)
                {
                    case CashUnitPosition.Cassette1:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x80) == 0x00;
                        break;
                    case CashUnitPosition.Cassette2:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x40) == 0x00;
                        break;
                    case CashUnitPosition.Cassette3:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x20) == 0x00;
                        break;
                    case CashUnitPosition.Cassette4:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x10) == 0x00;
                        break;
                    case CashUnitPosition.Cassette5:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x08) == 0x00;
                        break;
                    case CashUnitPosition.Cassette6:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x04) == 0x00;
                        break;
                    case CashUnitPosition.Cassette7:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x02) == 0x00;
                        break;
                    case CashUnitPosition.Cassette8:
                        status = (f0UnitState.Elements[10].Bytes[1] & 0x01) == 0x00;
                        break;
                    case CashUnitPosition.CassetteA:
                        status = (f0UnitState.Elements[10].Bytes[2] & 0x80) == 0x00;
                        break;
                    case CashUnitPosition.Collection:
                        status = (f0UnitState.Elements[10].Bytes[3] & 0x20) == 0x00;
                        break;
                }
            }

            return status;
        }

        /// <summary>
        /// Builds acceptedNotes from every G-prefixed parameter except G0, then raises note events
        /// for the notes the device counted but processedNotes does not cover. Any exception,
        /// including a duplicate position key in acceptedNotes.Add, is swallowed, so the method can
        /// return partial results.
        /// </summary>
        private void ExtractAcceptedNotes(Dictionary<string, DParameter> response, ref Dictionary<CashUnitPosition, List<NoteDenominationAmount>> acceptedNotes, ref uint uiRejected)
        {
            try
            {
                foreach (DParameter dp in response.Values)
                {
                    if (dp.Name.StartsWith("G") && !dp.Name.Equals("G0"))
                    {
                        List<NoteDenominationAmount> noteValues = new List<NoteDenominationAmount>();
                        ExtractNotesFromGXParameters(dp, ref noteValues);
                        // AssignPosition turns the parameter name into the cash unit key, so two
                        // names that map to the same position would make Add throw.
                        acceptedNotes.Add(AssignPosition(dp.Name), noteValues);
                    }
                }

                DParameter dpG0;
                if (response.TryGetValue("G0", out dpG0))
                {
                    G0 g0 = Utilities.BytesToStructure<G0>(dpG0.ToBytes(), 0);
                    // uiRejected is the cash pocket store count from G0, whether or not events
                    // follow.
                    uiRejected = Utilities.ReverseNumber(g0.StoreCountCashPocket);
                    // Counts the processed notes already routed to the cash pocket, grouped by
                    // currency and denomination, so that only the remainder is reported below.
                    var groups = processedNotes.Where(n => n.Destination == NoteLocation.CashPocket).GroupBy(n => new { n.Currency, n.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() });
                    // The remainder is the device count minus the notes already known. For
                    // example, uiRejected = 5 with 3 known pocket notes gives 2 blank events; a
                    // negative result raises none.
                    int passToCashPocket = groups != null && groups.Count() > 0 ? (int)uiRejected - groups.Sum(g => g.Count) : (int)uiRejected;
                    for (int i = 0; i < passToCashPocket; i++)
                        InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note { Currency = string.Empty, Denomination = 0, Category = NoteCategory.None }));
                }
                
                // Compares the notes accepted in all positions except Collection with the total
                // processedNotes count, including pocket notes, and raises Genuine events only
                // when the two differ.
                if (acceptedNotes.Where(kv => kv.Key != CashUnitPosition.Collection).SelectMany(kv => kv.Value).Sum(nda => nda.Amount) != processedNotes.Count)
                {
                    var groups = processedNotes.Where(n => n.Destination != NoteLocation.CashPocket).GroupBy(n => new { n.Currency, n.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() });
                    foreach (var item in acceptedNotes.Where(kv => kv.Key != CashUnitPosition.Collection))
                    {
                        foreach (NoteDenominationAmount nda in item.Value)
                        {
                            // The events raised are the accepted amount minus the non-pocket
                            // processed notes with the same currency and denomination. For
                            // example, 10 accepted and 7 processed gives 3 events. If no processed
                            // note matches, the full amount is raised.
                            int count = (int)nda.Amount;
                            if (groups.Where(n => n.Note.Currency == nda.Currency && n.Note.Denomination == nda.Denomination).Count() > 0)
                                count = (int)(nda.Amount - groups.Where(n => n.Note.Currency == nda.Currency && n.Note.Denomination == nda.Denomination).First().Count);
                            for (int i = 0; i < count; i++)
                                InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note
                                {
                                    Currency = nda.Currency,
                                    Denomination = (float)nda.Denomination,
                                    Destination = item.Key,
                                    Category = NoteCategory.Genuine,
                                    CurrencyType = ControllerDeviceType.Bill
                                }));
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds replenishedNotes as one entry per currency and denomination of the processed
        /// notes not sent to the cash pocket. When there are none, replenishedNotes keeps its
        /// previous value instead of being cleared. Denomination is cast to uint, so any fractional
        /// part is dropped.
        /// </summary>
        private void ExtractReplenishedNotes()
        {
            var dests = processedNotes.Where(n => n.Destination != NoteLocation.CashPocket).ToArray();
            if (dests != null && dests.Length != 0)
            {
                replenishedNotes = new List<NoteDenominationAmount>();
                var query = dests.GroupBy(n => new { n.Currency, n.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() });
                foreach (var item in query)
                {
                    replenishedNotes.Add(new NoteDenominationAmount { 
                        CashType = ControllerDeviceType.Bill,
                        Currency = item.Note.Currency,
                        Denomination = (uint)item.Note.Denomination,
                        Amount = (uint)item.Count
                    });
                }
            }
        }
        #endregion Extraction

        #region Refresh
        /// <summary>
        /// Does nothing without a G0 parameter. Otherwise it updates the controller's cashUnits
        /// list in place rather than cus. Positions not listed in the switch are written back
        /// unchanged.
        /// </summary>
        private void RefreshDeviceCashUnits(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            if (parameters.ContainsKey("G0"))
            {
                G0 g0 = Utilities.BytesToStructure<G0>(parameters["G0"].ToBytes(), 0);
                for (int i = 0; i < cashUnits.Count; i++)
                {
                    CashUnit cu = cashUnits[i];
                    switch (cu.Position)
                    {
                        case CashUnitPosition.Cassette1:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette1);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette1);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette1);
                            // G1 to G8 belong to Cassette1 to Cassette8, G9 to CassetteA, and GL
                            // to Collection. Stored notes are refreshed only when the matching
                            // parameter is present.
                            if (parameters.ContainsKey("G1")) RefreshStoredNotes(parameters["G1"], ref cu);
                            break;
                        case CashUnitPosition.Cassette2:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette2);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette2);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette2);
                            if (parameters.ContainsKey("G2")) RefreshStoredNotes(parameters["G2"], ref cu);
                            break;
                        case CashUnitPosition.Cassette3:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette3);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette3);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette3);
                            if (parameters.ContainsKey("G3")) RefreshStoredNotes(parameters["G3"], ref cu);
                            break;
                        case CashUnitPosition.Cassette4:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette4);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette4);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette4);
                            if (parameters.ContainsKey("G4")) RefreshStoredNotes(parameters["G4"], ref cu);
                            break;
                        case CashUnitPosition.Cassette5:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette5);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette5);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette5);
                            if (parameters.ContainsKey("G5")) RefreshStoredNotes(parameters["G5"], ref cu);
                            break;
                        case CashUnitPosition.Cassette6:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette6);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette6);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette6);
                            if (parameters.ContainsKey("G6")) RefreshStoredNotes(parameters["G6"], ref cu);
                            break;
                        case CashUnitPosition.Cassette7:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette7);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette7);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette7);
                            if (parameters.ContainsKey("G7")) RefreshStoredNotes(parameters["G7"], ref cu);
                            break;
                        case CashUnitPosition.Cassette8:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassette8);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassette8);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassette8);
                            if (parameters.ContainsKey("G8")) RefreshStoredNotes(parameters["G8"], ref cu);
                            break;
                        case CashUnitPosition.CassetteA:
                            cu.DispensedCount = Utilities.ReverseNumber(g0.FeedCountCassetteA);
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCassetteA);
                            cu.RejectCount = Utilities.ReverseNumber(g0.RejectCountCassetteA);
                            if (parameters.ContainsKey("G9")) RefreshStoredNotes(parameters["G9"], ref cu);
                            break;
                        case CashUnitPosition.Collection:
                            // The collection unit has no feed or reject counters in G0, so only
                            // its store count is refreshed.
                            cu.CashInCount = Utilities.ReverseNumber(g0.StoreCountCashBox);
                            if (parameters.ContainsKey("GL")) RefreshStoredNotes(parameters["GL"], ref cu);
                            break;
                    }
                    // Writing back keeps the change even if CashUnit is copied by value.
                    cashUnits[i] = cu;
                }
            }
        }

        /// <summary>
        /// Keeps only the note IDs the unit already lists, in availableNotes order, and drops IDs
        /// that are not in availableNotes. The count for availableNotes[i] is the 16-bit word at
        /// sizeof(GX) + 2 * i; for example, i = 3 reads at sizeof(GX) + 6.
        /// </summary>
        private void RefreshStoredNotes(DParameter gX, ref CashUnit cu)
        {
            List<uint> noteIDs = cu.Notes.Select(n => n.NoteID).ToList();
            List<NoteIDCount> storedNotes = new List<NoteIDCount>();
            for (int i = 0; i < availableNotes.Count; i++)
            {
                if (noteIDs.Contains(availableNotes[i].NoteID))
                    storedNotes.Add(new NoteIDCount { NoteID = availableNotes[i].NoteID, Count = Utilities.ReverseNumber(BitConverter.ToUInt16(gX.ToBytes(), Marshal.SizeOf(typeof(GX)) + 2 * i)) });
            }
            cu.Notes = storedNotes.ToArray();
        }

        /// <summary>
        /// Element 12 of F0 holds one 16-bit counter per entry of unitPositions, in the same order.
        /// Only units listed in presentUnits that also have an entry in cus are compared and
        /// updated.
        /// </summary>
        private void RefreshTotalCounter(DParameter f0, ref List<CashUnit> cus)
        {
            List<CashUnit> cusChanged = new List<CashUnit>();
            byte[] bytes = (byte[])f0.Elements[12].Value;
            for (int i = 0; i < 12; i++)
            {
                if (presentUnits != null && presentUnits.Contains(unitPositions[i]) && cus.Exists(c => c.Position.Equals(unitPositions[i])))
                {
                    CashUnit unit = cus.FirstOrDefault(c => c.Position.Equals(unitPositions[i]));
                    byte[] taken = new ArraySegment<byte>(bytes, 2 * i, 2).ToArray();
                    // Reversing the two bytes before BitConverter makes the first byte the high
                    // byte on a little-endian host.
                    Array.Reverse(taken);
                    UInt16 value = BitConverter.ToUInt16(taken, 0);
                    // Only units whose Count actually differs are updated and collected for the
                    // event.
                    if (unit.Count != value)
                    {
                        int index = cus.IndexOf(unit);
                        unit.Count = value;
                        cusChanged.Add(unit);
                        cus[index] = unit;
                    }
                }
            }
            // CountsChanged is not raised while a Connect, Reconnect or GetDeviceCashUnits command
            // is running, even when counts have changed.
            if (cusChanged.Count > 0 && executingCommand != CommandType.Connect && executingCommand != CommandType.Reconnect && executingCommand != CommandType.GetDeviceCashUnits)
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.CountsChanged, cusChanged.ToArray()));
        }
        #endregion Refresh
    }
}
