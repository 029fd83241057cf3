/*
 * Keeps the controller's cash unit list in step with device status replies and with the notes
 * tracked during an operation. Named reply parameters are decoded into structures and written into
 * the shared cashUnits list: F1 gives stacker counts, G0 gives feed, store and reject totals, and
 * several other G parameters each give one unit's stored notes per denomination.
 * ExtractAcceptedNotes compares device totals with the processedNotes list and raises
 * note-processed events for any notes that list lacks. ExtractReplenishedNotes summarises the same
 * list. RefreshDeviceCashUnitNotes returns a copy of the units corrected by the deleted and
 * replaced lists, and it also adjusts cashUnitsDispensed.
 */
using DLib;
using BelvaNia.ModelEnums;
using BelvaNia.ModelEnums.GSR50;
using BelvaNia.Models.GSR50;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Index-aligned with the status entries decoded from F1: entry i of the cash status array
        /// is read for unitPositions[i], so reordering this array assigns counts to different
        /// units.
        /// </summary>
        CashUnitPosition[] unitPositions = 
        {
            CashUnitPosition.Stacker1F,
            CashUnitPosition.Stacker1R,
            CashUnitPosition.Stacker2F,
            CashUnitPosition.Stacker2R,
            CashUnitPosition.Stacker3F,
            CashUnitPosition.Stacker3R,
            CashUnitPosition.Cassette1,
            CashUnitPosition.Cassette2,
            CashUnitPosition.Cassette3,
            CashUnitPosition.CashBox1,
            CashUnitPosition.CashBox2,
            CashUnitPosition.CashBox3
        };
        /// <summary>
        /// Only these six stacker positions take their Count from F1; the cassettes and cash boxes
        /// in unitPositions are skipped there.
        /// </summary>
        CashUnitPosition[] presentUnits =
        {
            CashUnitPosition.Stacker1F,
            CashUnitPosition.Stacker1R,
            CashUnitPosition.Stacker2F,
            CashUnitPosition.Stacker2R,
            CashUnitPosition.Stacker3F,
            CashUnitPosition.Stacker3R
        };
        /// <summary>
        /// Notes seen during the current operation. Entries with Destination ExitSlot count toward
        /// rejected notes, and all other entries count toward accepted and replenished notes.
        /// </summary>
        List<ProcessedNote> processedNotes = new List<ProcessedNote>();
        /// <summary>
        /// Notes removed from a unit. In RefreshDeviceCashUnitNotes each entry takes one
        /// unrecognized (NoteID 0) note off its Destination unit.
        /// </summary>
        List<ProcessedNote> deleted = new List<ProcessedNote>();
        /// <summary>
        /// Notes put in place of deleted ones. They are compared per destination with deleted to
        /// correct unit counts, then added to the unit's note list as genuine notes.
        /// </summary>
        List<ProcessedNote> replaced = new List<ProcessedNote>();
        /// <summary>
        /// Reads presence flags from bytes 0 and 1 of element 10 of f0UnitState; a clear bit means
        /// the unit is missing, and the front and rear of a stacker share one bit. Returns false
        /// when f0UnitState is null or the position has no case here, such as INOUT. Example: byte
        /// 0 = 0x80 marks stacker 1 present and every other byte-0 unit missing.
        /// </summary>
        private bool ExtractMissingStatus(CashUnitPosition pos)
        {
            bool isMissing = false;
            if (f0UnitState != null)
                switch (pos)
                {
                    case CashUnitPosition.Stacker1F:
                    case CashUnitPosition.Stacker1R:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 128) == 0;
                        break;
                    case CashUnitPosition.Stacker2F:
                    case CashUnitPosition.Stacker2R:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 64) == 0;
                        break;
                    case CashUnitPosition.Stacker3F:
                    case CashUnitPosition.Stacker3R:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 32) == 0;
                        break;
                    case CashUnitPosition.Cassette1:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 8) == 0;
                        break;
                    case CashUnitPosition.Cassette2:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 4) == 0;
                        break;
                    case CashUnitPosition.CashBox1:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 2) == 0;
                        break;
                    case CashUnitPosition.CashBox2:
                        isMissing = (f0UnitState.Elements[10].Bytes[0] & 1) == 0;
                        break;
                    case CashUnitPosition.ExceptBox1:
                        isMissing = (f0UnitState.Elements[10].Bytes[1] & 128) == 0;
                        break;
                    case CashUnitPosition.ExceptBox2:
                        isMissing = (f0UnitState.Elements[10].Bytes[1] & 64) == 0;
                        break;
                    case CashUnitPosition.Cassette3:
                        isMissing = (f0UnitState.Elements[10].Bytes[1] & 32) == 0;
                        break;
                    case CashUnitPosition.CashBox3:
                        isMissing = (f0UnitState.Elements[10].Bytes[1] & 16) == 0;
                        break;
                }
            return isMissing;
        }
        /// <summary>
        /// Decodes the G parameters of a reply into accepted notes per unit, sets uiRejected from
        /// G0, and raises note-processed events for notes the device counted but processedNotes
        /// lacks. Any exception is swallowed, so events already raised stay raised and the ref
        /// outputs keep whatever was set before the failure.
        /// </summary>
        private void ExtractAcceptedNotes(Dictionary<string, DParameter> response, ref Dictionary<CashUnitPosition, List<NoteDenominationAmount>> acceptedNotes, ref uint uiRejected)
        {
            try
            {
                foreach (var par in response.Values)
                {
                    // G0 holds totals rather than notes, so it is read separately below.
                    if (par.Name.StartsWith("G") && !par.Name.Equals("G0"))
                    {
                        CashUnitPosition pos = AssignPosition(par.Name);
                        // A position of 0 means AssignPosition found no unit for the name. Such a
                        // parameter is kept only if it is G2 and an escrow is configured, and its
                        // notes are then stored under position 0.
                        if (pos == 0)
                        {
                            if ((EscrowPositions)unitSettings.EscrowPosition == EscrowPositions.NoEscrow)
                                continue;
                            else if (!par.Name.Equals("G2")) continue;
                        }
                        List<NoteDenominationAmount> notes = new List<NoteDenominationAmount>();
                        ExtractNotesFromGXParameters(par, ref notes);
                        // Notes for the same unit from several parameters are merged into one
                        // list; an empty result adds no key.
                        if (notes.Count > 0)
                        {
                            if (acceptedNotes.ContainsKey(pos))
                            {
                                var anl = acceptedNotes[pos];
                                anl.AddRange(notes);
                                acceptedNotes[pos] = anl;
                            }
                            else
                                acceptedNotes.Add(pos, notes);
                        }
                    }
                }
                DParameter g0_par = null;
                if (response.TryGetValue("G0", out g0_par))
                {
                    G0 g0 = Utilities.BytesToStructure<G0>(g0_par.ToBytes(), 0);
                    // The exit slot store count is byte-reversed before use, as is every device
                    // counter read in this file.
                    uiRejected = Utilities.ReverseNumber(g0.StoreCountExitSlot);
                    var exitslotNotes = processedNotes.Where(pn => pn.Destination == NoteLocation.ExitSlot).GroupBy(pn => new { pn.Currency, pn.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() });
                    // Raises one blank note event for each rejected note not yet present in
                    // processedNotes as an ExitSlot entry. Example: the device reports 5 in the
                    // exit slot and processedNotes has 3 ExitSlot entries, so 2 events fire; if
                    // processedNotes already has 5 or more, none fire.
                    for (int i = (exitslotNotes != null && exitslotNotes.Count() > 0) ? (int)uiRejected - exitslotNotes.Sum(g => g.Count) : (int)uiRejected; i > 0; i--)
                        InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note() { Currency = "", Denomination = 0, Category = NoteCategory.None }));
                }

                // The shortfall pass runs only when the accepted total, excluding INOUT, differs
                // from the count of all processed notes, and that count includes ExitSlot entries.
                if (acceptedNotes.Where(a => a.Key != CashUnitPosition.INOUT).SelectMany(a => a.Value).Sum(n => n.Amount) != processedNotes.Count)
                {
                    // Processed counts are grouped by currency and denomination only, not by unit,
                    // so a denomination held in two units has its full processed count subtracted
                    // in each of them.
                    var groupedNotes = processedNotes.Where(pn => pn.Destination != NoteLocation.ExitSlot).GroupBy(pn => new { pn.Currency, pn.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() });

                    foreach (var acc in acceptedNotes.Where(k => k.Key != CashUnitPosition.INOUT))
                    {
                        foreach (var nda in acc.Value)
                        {
                            int amount = (int)nda.Amount;
                            // Example: 10 accepted notes of one denomination with 7 already
                            // processed gives 3 genuine note events for this unit. If processed
                            // exceeds accepted, amount is negative and the loop below does not
                            // run.
                            if (groupedNotes.Where(n => n.Note.Currency == nda.Currency && n.Note.Denomination == nda.Denomination).Count() > 0)
                                amount = (int)(nda.Amount - groupedNotes.First(n => n.Note.Currency == nda.Currency && n.Note.Denomination == nda.Denomination).Count);
                            for (int k = 0; k < amount; k++)
                                InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note()
                                {
                                    Currency = nda.Currency,
                                    Denomination = (float)nda.Denomination,
                                    Destination = acc.Key,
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
        /// Rebuilds replenishedNotes with one entry per currency and denomination from the
        /// processed notes not sent to the exit slot. For example, four notes of 10 and two of 20
        /// give two entries with amounts 4 and 2. When there are no such notes, the previous
        /// replenishedNotes is left as it was.
        /// </summary>
        private void ExtractReplenishedNotes()
        {
            var paidNotesProcessed = processedNotes.Where(n => n.Destination != NoteLocation.ExitSlot).ToArray();
            if (paidNotesProcessed != null && paidNotesProcessed.Length > 0)
            {
                replenishedNotes = new List<NoteDenominationAmount>();
                foreach (var g in paidNotesProcessed.GroupBy(n => new { n.Currency, n.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() }))
                    replenishedNotes.Add(new NoteDenominationAmount() { CashType = ControllerDeviceType.Bill, Currency = g.Note.Currency, Denomination = (uint)g.Note.Denomination, Amount = (uint)g.Count });
            }
        }

        /// <summary>
        /// Updates the cashUnits field from the F1 and G0 replies. Each block runs only if its
        /// parameter is present, and F1 runs first. Units are matched by position, and each
        /// modified entry is written back into the list.
        /// </summary>
        private void RefreshDeviceCashUnits(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            #region F1
            if (parameters.ContainsKey("F1"))
            {
                F1 f1 = Utilities.BytesToStructure<F1>(parameters["F1"].ToBytes(), 0);
                CASH_STATUS_FORMAT[] cashFormat = Utilities.BytesToStructureArray<CASH_STATUS_FORMAT>(f1.CashStatus, 0, 14);
                // F1 carries 14 status entries, but only the first 12 are examined, matched by
                // index to unitPositions.
                for (int i = 0; i < 12; i++)
                {
                    if (presentUnits.Contains(unitPositions[i]))
                        if (cashUnits.Where(c => c.Position.Equals(unitPositions[i])).Count() > 0)
                        {
                            var temp = cashUnits.First(c => c.Position.Equals(unitPositions[i]));
                            int index = cashUnits.IndexOf(temp);
                            // The count arrives high byte first. Reversing it in place and reading
                            // it with BitConverter turns bytes 01 02 into 258 on a little-endian
                            // host. The reversal changes cashFormat[i] itself.
                            Array.Reverse(cashFormat[i].bCurrenctCount);
                            temp.Count = BitConverter.ToUInt16(cashFormat[i].bCurrenctCount, 0);
                            cashUnits[index] = temp;
                        }
                }
            }
            #endregion


            #region G0            
            if (parameters.ContainsKey("G0"))
            {
                G0 sup = Utilities.BytesToStructure<G0>(parameters["G0"].ToBytes(), 0);
                // Every unit in cashUnits is visited; positions without a case, such as INOUT, are
                // written back unchanged.
                for (int i = 0; i < cashUnits.Count; i++)
                {
                    var temp = cashUnits[i];
                    switch (temp.Position)
                    {
                        case CashUnitPosition.Stacker1F:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling1Front);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling1Front);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling1Front);
                            // Each stacker, cash box and exception box has its own G parameter
                            // with stored note counts: G3 to G8 for the stackers, G9, GA and GD
                            // for the cash boxes, and GB and GC for the exception boxes. When that
                            // parameter is absent, the unit keeps its previous Notes.
                            if (parameters.ContainsKey("G3"))
                                RefreshStoredNotes(parameters["G3"], ref temp);
                            break;
                        case CashUnitPosition.Stacker1R:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling1Rear);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling1Rear);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling1Rear);
                            if (parameters.ContainsKey("G4"))
                                RefreshStoredNotes(parameters["G4"], ref temp);
                            break;
                        case CashUnitPosition.Stacker2F:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling2Front);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling2Front);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling2Front);
                            if (parameters.ContainsKey("G5"))
                                RefreshStoredNotes(parameters["G5"], ref temp);
                            break;
                        case CashUnitPosition.Stacker2R:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling2Rear);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling2Rear);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling2Rear);
                            if (parameters.ContainsKey("G6"))
                                RefreshStoredNotes(parameters["G6"], ref temp);
                            break;
                        case CashUnitPosition.Stacker3F:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling3Front);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling3Front);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling3Front);
                            if (parameters.ContainsKey("G7"))
                                RefreshStoredNotes(parameters["G7"], ref temp);
                            break;
                        case CashUnitPosition.Stacker3R:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountDualRecycling3Rear);
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountDualRecycling3Rear);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountDualRecycling3Rear);
                            if (parameters.ContainsKey("G8"))
                                RefreshStoredNotes(parameters["G8"], ref temp);
                            break;
                        // Cassettes get no store count from G0, so their CashInCount keeps its
                        // earlier value.
                        case CashUnitPosition.Cassette1:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountLoadingCassette1);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountLoadingCassette1);
                            break;
                        case CashUnitPosition.Cassette2:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountLoadingCassette2);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountLoadingCassette2);
                            break;
                        case CashUnitPosition.Cassette3:
                            temp.DispensedCount = Utilities.ReverseNumber(sup.FeedCountLoadingCassette3);
                            temp.RejectCount = Utilities.ReverseNumber(sup.RejectCountLoadingCassette3);
                            break;
                        // Cash boxes get only a store count; their dispensed and reject counts are
                        // left unchanged.
                        case CashUnitPosition.CashBox1:
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountCashBox1);
                            if (parameters.ContainsKey("G9"))
                                RefreshStoredNotes(parameters["G9"], ref temp);
                            break;
                        case CashUnitPosition.CashBox2:
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountCashBox2);
                            if (parameters.ContainsKey("GA"))
                                RefreshStoredNotes(parameters["GA"], ref temp);
                            break;
                        case CashUnitPosition.CashBox3:
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountCashBox3);
                            if (parameters.ContainsKey("GD"))
                                RefreshStoredNotes(parameters["GD"], ref temp);
                            break;
                        case CashUnitPosition.ExceptBox1:
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountExceptionBox1);
                            if (parameters.ContainsKey("GB"))
                                RefreshStoredNotes(parameters["GB"], ref temp);
                            break;
                        case CashUnitPosition.ExceptBox2:
                            temp.CashInCount = Utilities.ReverseNumber(sup.StoreCountExceptionBox2);
                            if (parameters.ContainsKey("GC"))
                                RefreshStoredNotes(parameters["GC"], ref temp);
                            break;
                    }
                    cashUnits[i] = temp;
                }
            }
            #endregion
        }
        /// <summary>
        /// Returns a copy of original corrected by the deleted and replaced lists, and also changes
        /// matching entries in cashUnitsDispensed. If a destination in these lists has no unit in
        /// the copy, First throws InvalidOperationException.
        /// </summary>
        private List<CashUnit> RefreshDeviceCashUnitNotes(List<CashUnit> original)
        {
            List<CashUnit> copy = new List<CashUnit>();
            foreach (var cu in original)
                copy.Add(default(CashUnit).Copy(cu));
            foreach (var nl in replaced.GroupBy(pn => pn.Destination).Select(group => new { Position = group.Key, Count = group.Count() }))
            {
                int deletedNotesCount = deleted.Where(d => d.Destination == nl.Position).Count();
                // Where the replaced and deleted counts differ for a unit, the difference is taken
                // off its Count and added to its dispensed entry. Units with no currency code or a
                // zero denomination are skipped.
                if (deletedNotesCount != nl.Count)
                {
                    var unitTemp = copy.First(c => c.Position.Equals(nl.Position));
                    if (!string.IsNullOrEmpty(unitTemp.Currency.CurrencyCode) && unitTemp.Currency.Denomination != 0)
                    {
                        int index = copy.IndexOf(unitTemp);
                        int diff = nl.Count - deletedNotesCount;
                        // uint minus int is computed as long, so no wrap occurs. Example: Count 10
                        // with 5 replaced and 2 deleted gives diff 3 and Count 7; when more notes
                        // are deleted than replaced, diff is negative and Count rises.
                        unitTemp.Count = unitTemp.Count - diff > 0 ? (uint)(unitTemp.Count - diff) : 0;
                        copy[index] = unitTemp;

                        if (cashUnitsDispensed.Where(c => c.Position == unitTemp.Position).Count() > 0)
                        {
                            var tempDispensed = cashUnitsDispensed.First(u => u.Position.Equals(unitTemp.Position));
                            int tdIndex = cashUnitsDispensed.IndexOf(tempDispensed);
                            // The dispensed count moves by the same diff, floored at 0: 4
                            // dispensed plus diff 3 gives 7. Count and DispensedCount both take
                            // the result.
                            int dispCount = (int)tempDispensed.Count + diff >= 0 ? (int)(tempDispensed.Count + diff) : 0;
                            uint tempDispCount = (uint)dispCount;
                            tempDispensed.Count = (uint)dispCount;
                            tempDispensed.DispensedCount = tempDispCount;
                            cashUnitsDispensed[tdIndex] = tempDispensed;
                        }
                    }
                }
            }
            // Units are handled in ascending position order. For each deleted note, the last
            // NoteID 0 entry with a count above zero loses one, and an entry that reaches zero is
            // dropped from the array.
            foreach (var pos in deleted.Select(d => d.Destination).Distinct().OrderBy(d => d))
            {
                var unitTemp = copy.First(c => c.Position.Equals(pos));
                int index = copy.IndexOf(unitTemp);
                foreach (var n in deleted.Where(d => d.Destination == pos))
                {
                    // NoteID 0 is the unrecognized-notes entry built by RefreshStoredNotes; if no
                    // such entry has a count left, the deleted note changes nothing.
                    for (int j = unitTemp.Notes.Length - 1; j >= 0; j--)
                        if (unitTemp.Notes[j].NoteID == 0 && unitTemp.Notes[j].Count > 0)
                        {
                            unitTemp.Notes[j].Count--;
                            if (unitTemp.Notes[j].Count == 0)
                                unitTemp.Notes = unitTemp.Notes.Where(note => note.Count != 0).ToArray();
                            break;
                        }
                }
                List<NoteIDCount> newList = unitTemp.Notes.ToList();
                foreach (var repNotes in replaced.Where(r => r.Destination == pos).GroupBy(n => new { n.Currency, n.Denomination }).Select(group => new { Note = group.Key, Count = group.Count() }))
                {
                    // The note ID is the denomination code bytes read as a uint and byte-reversed.
                    // If supportedNotes has no such ID, the lowest ID with the same denomination
                    // is used instead.
                    uint noteId = Utilities.ReverseNumber(BitConverter.ToUInt32(GetDenominationCode(new Currency() { CurrencyCode = repNotes.Note.Currency, Denomination = repNotes.Note.Denomination }), 0));
                    if (!supportedNotes.Select(n => n.NoteID).Contains(noteId))
                        noteId = supportedNotes.OrderBy(n => n.NoteID).FirstOrDefault(n => n.Denomination == repNotes.Note.Denomination).NoteID;
                    // Replaced notes are appended as new genuine entries, one per currency and
                    // denomination, even when the array already holds that note ID.
                    newList.Add(new NoteIDCount()
                    {
                        Category = NoteCategory.Genuine,
                        NoteID = noteId,
                        Count = (uint)repNotes.Count
                    });
                }
                unitTemp.Notes = newList.ToArray();

                copy[index] = unitTemp;
            }
            return copy;
        }
        /// <summary>
        /// Rebuilds cu.Notes from one G parameter. An unrecognized-notes entry with NoteID 0 comes
        /// first when its count is nonzero, followed by one entry per nonzero denomination count.
        /// </summary>
        private void RefreshStoredNotes(DParameter par, ref CashUnit cu)
        {
            List<ushort> notesToBeAdded = new List<ushort>();
            List<NoteIDCount> newNotes = new List<NoteIDCount>();
            byte[] bytes = par.ToBytes();
            GX gx = Utilities.BytesToStructure<GX>(bytes, 0);
            // DenomCount ushort counts follow a 12-byte header. With DenomCount 0 the list stays
            // empty, and only the unrecognized entry can appear.
            if (gx.DenomCount > 0)
                notesToBeAdded = Utilities.BytesToStructureArray<ushort>(bytes, 12, gx.DenomCount).ToList();
            uint unrecognized = Utilities.ReverseNumber(gx.UnrecognizedNotes);
            if (unrecognized > 0)
            {
                newNotes.Add(new NoteIDCount() { NoteID = 0, Count = unrecognized });
            }
            // Counts pair by index with availableNotes, and the loop stops at whichever list is
            // shorter. The nonzero test runs before the byte reversal, which is harmless because
            // reversing zero still gives zero.
            for (int i = 0; i < availableNotes.Count; i++)
            {
                if (notesToBeAdded.Count < i + 1)
                    break;
                else if (notesToBeAdded[i] > 0)
                    newNotes.Add(new NoteIDCount() { NoteID = availableNotes[i].NoteID, Count = Utilities.ReverseNumber(notesToBeAdded[i]) });
            }
            // The whole note array is replaced, so entries from an earlier refresh do not carry
            // over.
            cu.Notes = newNotes.ToArray();
        }
    }
}
