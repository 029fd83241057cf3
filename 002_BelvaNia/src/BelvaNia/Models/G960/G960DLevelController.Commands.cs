/*
 * Turns cash-device operations into device command requests and hands them to a worker through the
 * shared configurationQueue. Each operation creates DCommand objects with dLevel.CreateCommand and
 * fills their request parameters through FillParameter helpers. It wraps them in a list of
 * CommandQueueEntry inside a CommandExecutionEntry, adds that under a lock and then signals an
 * event so the consumer wakes. When blAsync is false, an AutoResetEvent travels with the entry and
 * the caller blocks on it; results are then read from shared fields such as cashedInNotes,
 * signatures and cashUnitsDispensed. When a precondition fails, CommandExecuted is raised at once
 * with the current usErrorCode instead of queueing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DLib;
using BelvaNia.Models.G960;

namespace BelvaNia.Models.G960
{
    using BelvaNia.Properties;
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Restricts accepted notes to the intersection of the requested IDs and supportedNotes. It
        /// trims each cash unit's note list to that set, stores the results in availableNotes and
        /// cashUnits, and then sends the unit configuration through ExecuteSetConfiguration.
        /// </summary>
        protected override void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            var eventExecuted = blAsync ? null : new AutoResetEvent(false);
            // syncFlags only gets a key when it is missing, so the blAsync value of the first call
            // for a command type stays recorded and later calls with a different value leave it
            // unchanged.
            if (!syncFlags.ContainsKey(CommandType.SetAcceptedNotes))
            {
                syncFlags.Add(CommandType.SetAcceptedNotes, blAsync);
            }
            var finalList = new List<CashUnit>();

            // Requested IDs that are not supported are dropped; e.g. supported IDs {1,2,3} and
            // requested {2,5} give newNotes {2}, and an empty request gives an empty list.
            var newNotes = supportedNotes.Where(n => notes.Select(e => e.NoteID).Contains(n.NoteID)).ToList();

            for (int i = 0; i < cashUnits.Count; i++)
            {
                var cashUnit = cashUnits[i];
                // With newNotes {2}, a unit listing notes 1 and 2 keeps only note 2; a unit with
                // none of the accepted IDs ends up with an empty array.
                var noteIds = cashUnit.Notes.Where(n => newNotes.Select(nn => nn.NoteID).Contains(n.NoteID)).ToList();
                cashUnit.Notes = noteIds.ToArray();
                finalList.Add(cashUnit);
            }

            this.availableNotes = newNotes;
            // The rebuilt list replaces cashUnits before the configuration call so the array sent
            // below is the trimmed one.
            this.cashUnits = finalList;

            // Cleared before sending so any error seen afterwards comes from this configuration
            // request.
            usErrorCode = (int)ASBRAError.NONE;

            // eventExecuted is null in async mode, so nothing is waited on below and the method
            // returns right after queueing.
            ExecuteSetConfiguration(CommandType.SetAcceptedNotes, cashUnits.ToArray(), eventExecuted);

            if (eventExecuted != null)
            {
                eventExecuted.WaitOne();
            }
        }
        /// <summary>
        /// Always synchronous. It needs encryptionKeyFixed to be set already and a non-null key,
        /// otherwise it throws with a resource message. It then queues a single FK command carrying
        /// the new key and waits for it.
        /// </summary>
        protected override void SetEncryptionKey(byte[] encryptionKey)
        {
            if (encryptionKeyFixed == null)
            {
                throw new Exception(Resources.ERROR_ENC_INIT);
            }

            if (encryptionKey == null)
            {
                throw new Exception(Resources.ERROR_ENC_INVALID_KEY);
            }

            if (!syncFlags.ContainsKey(CommandType.SetEncryptionKey))
            {
                syncFlags.Add(CommandType.SetEncryptionKey, true);
            }

            // The new key is kept as pending in encryptionKeyFixedTemp; this method does not
            // change encryptionKeyFixed itself.
            encryptionKeyFixedTemp = encryptionKey;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            DCommand reqInit = dLevel.CreateCommand(KnownCommands.FK.ToString(), false);
            // The key goes into element 1 of parameter A8; the parameter is written back into
            // requestParams afterwards so the request holds the modified value.
            DParameter reqInitPar = reqInit.requestParams["A8"];
            reqInitPar.Elements[1].Value = encryptionKey;

            reqInit.requestParams["A8"] = reqInitPar;

            //add to final queue
            commandQueue.Add(new CommandQueueEntry(KnownCommands.FK, reqInit, false));

            var eventExecuted = new AutoResetEvent(false);
            // The lock guards the queue that the consumer reads; the entry must be added before
            // eventQueueAdded is set, or the woken consumer could find nothing to run.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.SetEncryptionKey, commandQueue, eventExecuted));

            eventQueueAdded.Set();
            // Blocks unconditionally until the entry's event is signalled, whatever blAsync-style
            // flag was stored for this command type.
            eventExecuted.WaitOne();
        }
        /// <summary>
        /// Maps resetType to one device command (Mechanical to MR, Jam to JR, Soft to RT, Reject to
        /// RJ, RejectReset to MJ), fills its parameters and queues it as a ResetUnit entry. A reset
        /// type outside the switch leaves command null and is reported straight away.
        /// </summary>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {

            // On a failed precondition check, the else branch reports whatever usErrorCode the
            // check left behind.
            if (VerifyInitialConditionsForCommand(CommandType.ResetUnit, false))
            {
                var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                if (!syncFlags.ContainsKey(CommandType.ResetUnit))
                {
                    syncFlags.Add(CommandType.ResetUnit, blAsync);
                }

                // Reset before building the request, so the immediate report in the null-command
                // branch carries the NONE code.
                usErrorCode = (int)ASBRAError.NONE;


                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                KnownCommands token = KnownCommands.None;
                DCommand command = null;
                DParameter A5 = null, AD = null;

                switch (resetType)
                {
                    case ResetType.Mechanical:
                        command = dLevel.CreateCommand(KnownCommands.MR.ToString(), false);
                        A5 = command.requestParams["A5"];
                        // Each parameter is read, filled by reference and stored back into
                        // requestParams; the same read-fill-write pattern repeats for every case.
                        FillParameterA5ForMR(ref A5);
                        command.requestParams["A5"] = A5;
                        token = KnownCommands.MR;
                        break;
                    case ResetType.Jam:
                        command = dLevel.CreateCommand(KnownCommands.JR.ToString(), false);
                        A5 = command.requestParams["A5"];
                        FillParameterA5ForJR(ref A5);
                        command.requestParams["A5"] = A5;

                        AD = command.requestParams["AD"];
                        FillParameterADForJR(ref AD);
                        command.requestParams["AD"] = AD;
                        token = KnownCommands.JR;
                        break;
                    case ResetType.Soft:
                        token = KnownCommands.RT;
                        command = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);
                        // The soft reset fills parameter I2 instead of A5/AD.
                        DParameter I2 = command.requestParams["I2"];
                        FillParameterI2(ref I2);
                        command.requestParams["I2"] = I2;
                        break;
                    case ResetType.Reject:
                        command = dLevel.CreateCommand(KnownCommands.RJ.ToString(), false);
                        A5 = command.requestParams["A5"];
                        FillParameterA5ForRJ(ref A5);
                        command.requestParams["A5"] = A5;

                        AD = command.requestParams["AD"];
                        FillParameterADForRJ(ref AD);
                        command.requestParams["AD"] = AD;
                        token = KnownCommands.RJ;
                        break;
                    case ResetType.RejectReset:
                        command = dLevel.CreateCommand(KnownCommands.MJ.ToString(), false);
                        A5 = command.requestParams["A5"];
                        FillParameterA5ForMJ(ref A5);
                        command.requestParams["A5"] = A5;

                        AD = command.requestParams["AD"];
                        FillParameterADForMJ(ref AD);
                        command.requestParams["AD"] = AD;
                        token = KnownCommands.MJ;
                        break;
                }
                // command stays null only when resetType matched no case in the switch.
                if (command != null)
                {
                    commandQueue.Add(new CommandQueueEntry(token, command, false));
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ResetUnit, commandQueue, eventExecuted));

                    eventQueueAdded.Set();

                    if (eventExecuted != null)
                    {
                        eventExecuted.WaitOne();
                    }
                }
                else
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usErrorCode, blAsync));
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usErrorCode, blAsync));
            }
        }
        /// <summary>
        /// Has three paths. A start (blFinish false) queues DD or IV, depending on
        /// unitSettings.DirectDeposit. A finish while a cash-in is running queues HT, plus DP when
        /// not in direct deposit. A finish with no cash-in running queues DP alone, or reports at
        /// once in direct deposit. Synchronous callers get the notes collected into cashedInNotes.
        /// </summary>
        protected override object AcceptCash(bool blFinish = false, bool blAsync = true)
        {
            //abort cash-in or start it

            if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, false))
            {

                //cleanup processed note info
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                // Fresh lists on every accepted call, including finish calls, so the array
                // returned at the end holds only notes gathered during this call.
                processedNotes = new List<ProcessedNote>();
                cashedInNotes = new List<NoteDenominationAmount>();

                //cleanup error code
                usErrorCode = (int)ASBRAError.NONE;
                // Stored in a shared field so code outside this method can tell how the current
                // cash-in was requested.
                asyncExecution = blAsync;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                if (!blFinish)
                {
                    var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                    if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }

                    // The DirectDeposit setting picks both the command and the matching
                    // FillParameter helpers below.
                    KnownCommands token = unitSettings.DirectDeposit ? KnownCommands.DD : KnownCommands.IV;
                    DCommand Req = dLevel.CreateCommand(token.ToString(), false);
                    DParameter A5 = Req.requestParams["A5"];
                    DParameter AD = Req.requestParams["AD"];

                    if (unitSettings.DirectDeposit)
                    {
                        FillParameterA5ForDD(ref A5);
                        FillParameterADForDD(ref AD);
                    }
                    else
                    {
                        FillParameterA5ForIV(ref A5);
                        FillParameterADForIV(ref AD);
                    }

                    Req.requestParams["A5"] = A5;
                    Req.requestParams["AD"] = AD;

                    commandQueue.Add(new CommandQueueEntry(token, Req, false));
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueue, eventExecuted));

                    eventQueueAdded.Set();

                    if (eventExecuted != null)
                    {
                        eventExecuted.WaitOne();
                    }
                }
                else
                {
                    // executingCommand is used as a bit set; a non-zero AND means the AcceptCash
                    // bit is set, i.e. a cash-in is in progress.
                    if ((executingCommand & CommandType.AcceptCash) > 0)
                    {
                        // Marks that the running cash-in is being ended by this finish request
                        // before the HT/DP entry is queued.
                        blCashInAbortFinish = true;
                        var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                        if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                        {
                            syncFlags.Add(CommandType.AcceptCash, blAsync);
                        }

                        DCommand Req = dLevel.CreateCommand(KnownCommands.HT.ToString(), false);

                        // HT is placed ahead of DP in the same entry's list.
                        commandQueue.Add(new CommandQueueEntry(KnownCommands.HT, Req, false));

                        if (unitSettings.DirectDeposit == false)
                        {
                            // The DP request carries usTransactionNumber in element 1 of A5.
                            Req = dLevel.CreateCommand(KnownCommands.DP.ToString(), false);
                            (Req.requestParams["A5"].Elements[1]).Value = usTransactionNumber;
                            var AD = Req.requestParams["AD"];
                            FillParameterADForDP(ref AD);
                            Req.requestParams["AD"] = AD;

                            commandQueue.Add(new CommandQueueEntry(KnownCommands.DP, Req, false));
                        }
                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueue, eventExecuted));
                        // This path signals eventCommandExecuted rather than eventQueueAdded after
                        // adding the entry.
                        eventCommandExecuted.Set();
                        if (eventExecuted != null)
                        {
                            eventExecuted.WaitOne();
                        }
                    }
                    else
                    {
                        // No cash-in running: outside direct deposit a standalone DP is queued.
                        if (unitSettings.DirectDeposit == false)
                        {
                            var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                            if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                            {
                                syncFlags.Add(CommandType.AcceptCash, blAsync);
                            }

                            DCommand Req = dLevel.CreateCommand(KnownCommands.DP.ToString(), false);
                            (Req.requestParams["A5"].Elements[1]).Value = usTransactionNumber;
                            var AD = Req.requestParams["AD"];
                            FillParameterADForDP(ref AD);
                            Req.requestParams["AD"] = AD;

                            commandQueue.Add(new CommandQueueEntry(KnownCommands.DP, Req, false));
                            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueue, eventExecuted));

                            eventQueueAdded.Set();

                            if (eventExecuted != null)
                            {
                                eventExecuted.WaitOne();
                            }
                        }
                        else
                        {
                            // In direct deposit with no cash-in running nothing is sent; a
                            // usErrorCode of 32000 is reported as 0, and any other value, e.g. 5,
                            // is passed through unchanged.
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)(usErrorCode == 32000 ? 0 : usErrorCode), blAsync));
                        }
                    }
                }
            }
            else
            {
                // Precondition failed: nothing is cleared or queued and the checker's error code
                // is reported.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usErrorCode, blAsync));
            }

            // Async calls always get null; synchronous calls get the notes gathered while they
            // waited.
            if (!blAsync && cashedInNotes != null)
            {
                return cashedInNotes.ToArray();
            }

            return null;
        }
        /// <summary>
        /// Requests one note signature with an SG command. It maps the category to a device byte:
        /// Damaged is 1, Category3 is 3, Category2 is 4, and any other value is 0. Unlike the other
        /// operations, it runs no precondition check before queueing.
        /// </summary>
        protected override object GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            // Signature buffers are reset before queueing so the result reflects only this
            // request.
            bvInfo = new List<byte[]>();
            processedSignature = new NoteSignature();
            signatures = new List<NoteSignature>();
            var eventExecuted = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.GetNoteSignature))
            {
                syncFlags.Add(CommandType.GetNoteSignature, blAsync);
            }
            DCommand Req = dLevel.CreateCommand(KnownCommands.SG.ToString(), false);
            byte category_v = 0;

            switch (category)
            {
                case NoteCategory.Damaged:
                    category_v = 1;
                    break;
                case NoteCategory.Category3:
                    category_v = 3;
                    break;
                case NoteCategory.Category2:
                    category_v = 4;
                    break;
            }

            var A5 = Req.requestParams["A5"];
            // usNoteIndex is narrowed to a byte, so 300 becomes 44.
            FillParameterA5ForSG(category_v, (byte)usNoteIndex, ref A5);
            Req.requestParams["A5"] = A5;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            commandQueue.Add(new CommandQueueEntry(KnownCommands.SG, Req, false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetNoteSignature, commandQueue, eventExecuted));

            eventQueueAdded.Set();

            if (eventExecuted != null)
            {
                eventExecuted.WaitOne();
            }

            if (signatures == null)
            {
                return null;
            }

            // In async mode the wait is skipped, so the array holds whatever the list contains at
            // return time, which may be empty because it was just reset.
            return signatures.ToArray();
        }
        protected override void ScanMedia(string strFolderName)
        {
            // Sends no device command; it only raises CommandExecuted with the current
            // usErrorCode, flagged as async.
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ScanMedia, (uint)usErrorCode, true));
        }
        /// <summary>
        /// Queues a BK command with filled A5 and AD parameters after the usual precondition check.
        /// It clears processedNotes but leaves cashedInNotes as they are.
        /// </summary>
        protected override void RollbackAcceptCash(bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, false))
            {
                //cleanup processed note info
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                //cleanup error code
                usErrorCode = (int)ASBRAError.NONE;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                if (!syncFlags.ContainsKey(CommandType.RollbackAcceptCash))
                {
                    syncFlags.Add(CommandType.RollbackAcceptCash, blAsync);
                }

                DCommand Req = dLevel.CreateCommand(KnownCommands.BK.ToString(), false);
                DParameter A5 = Req.requestParams["A5"];
                FillParameterA5ForBK(ref A5);
                Req.requestParams["A5"] = A5;

                DParameter AD = Req.requestParams["AD"];
                FillParameterADForBK(ref AD);
                Req.requestParams["AD"] = AD;

                commandQueue.Add(new CommandQueueEntry(KnownCommands.BK, Req, false));

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.RollbackAcceptCash, commandQueue, eventExecuted));

                eventQueueAdded.Set();

                if (eventExecuted != null)
                {
                    eventExecuted.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usErrorCode, blAsync));
            }
        }
        /// <summary>
        /// Validates the request, turns a by-amount request into per-denomination counts, and
        /// writes up to seven note entries into a single WC command. Synchronous callers get
        /// cashUnitsDispensed back.
        /// </summary>
        protected override object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = false, bool blPresentAll = true, bool blAsync = true)
        {
            //cleanup dispensed cash list
            cashUnitsDispensed.Clear();
            // Cleared before any check, so a rejected synchronous call returns an empty array
            // rather than the previous dispense result.
            dispensedNotes.Clear();

            if (VerifyInitialConditionsForCommand(CommandType.DispenseCash, false) && VerifyNoteLimitForDispense(ndaNotes, blByAmount))
            {
                //cleanup processed note info
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                //cleanup error code
                usErrorCode = (int)ASBRAError.NONE;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                //using WC command
                DCommand WC_Req = dLevel.CreateCommand(KnownCommands.WC.ToString(), false);
                DParameter A2 = WC_Req.requestParams["A2"];
                // A2 holds the per-denomination blocks written in the loop further down.
                FillParameterA2(ref A2);

                //if blByAmount, we should convert into notes because the DLevel device does not have it
                if (blByAmount)
                {
                    // Only the first entry is read in by-amount mode: its Currency picks the cash
                    // units and its Amount is the total value to pay out.
                    string currencyCode = ndaNotes[0].Currency;
                    uint total = ndaNotes[0].Amount;
                    var finalList = new List<NoteDenominationAmount>();
                    //get valid cash units from this currency, highest note first
                    var validCashUnits = cashUnits.Where(c=>c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense).Where(c => c.Count > 0 && c.Currency.CurrencyCode != null && c.Currency.CurrencyCode.Equals(currencyCode)).ToList();

                    List<CashUnit> bestCase = validCashUnits.OrderByDescending(cu => cu.Currency.Denomination).ToList();
                    // ndaNotes becomes empty here and is only refilled on an exact breakdown, so a
                    // failed breakdown leaves no entries to dispense.
                    ndaNotes = finalList.ToArray();

                    uint restOfValue = total;
                    // Greedy breakdown from the highest denomination: each unit gives as many
                    // notes as fit, capped by its Count, and earlier choices are never revisited.
                    // E.g. 170 with units 100 (count 1), 50 (count 5) and 20 (count 3) gives
                    // 1×100, leaving 70, then 1×50, leaving 20, then 1×20, leaving 0, and the loop
                    // stops.
                    foreach (var c in bestCase)
                    {
                        var cu = c;
                        // Integer division yields whole notes only; a remainder smaller than this
                        // denomination carries on to the next unit.
                        uint noteAmount = (uint)(restOfValue / cu.Currency.Denomination);
                        if (noteAmount > 0)
                        {
                            if (noteAmount > cu.Count)
                            {
                                noteAmount = cu.Count;
                            }
                            finalList.Add(new NoteDenominationAmount() { CashType = ControllerDeviceType.Bill, Currency = currencyCode, Denomination = cu.Currency.Denomination, Amount = noteAmount });
                            restOfValue = (uint)(restOfValue - (noteAmount * cu.Currency.Denomination));
                        }
                        if (restOfValue == 0)
                        {
                            break;
                        }
                    }

                    //unable to dispense the value
                    if (restOfValue != 0)
                    {
                        // A leftover value means the stocked units cannot make up the exact total.
                        usErrorCode = (int)ASBRAError.HAS_NO_CASH_TO_DISPENSE;
                    }
                    else
                    {
                        ndaNotes = finalList.ToArray();
                    }
                }

                //max 7 noteids, because of the WC command
                if (ndaNotes.Length >= 8)
                {
                    // Each entry occupies a 10-element block of A2 starting at element 25, so
                    // seven entries fill elements 25 to 95; eight or more are rejected.
                    usErrorCode = (int)ASBRAError.UNSUPPORTED_REQUEST;
                }

                // usErrorCode was reset above, so this only reflects the breakdown and entry-count
                // checks of this call.
                if (usErrorCode == (int)ASBRAError.NONE)
                {
                    // Feeding priority is refreshed before GetDispensingCandidates is called for
                    // each entry below.
                    unitSettings.ReadFeedingPriority();

                    for (int i = 0; i < ndaNotes.Length; i++)
                    {
                        var note = ndaNotes[i];

                        // The count is cast to UInt16 and byte-swapped. On a little-endian host, 5
                        // (0x0005) is stored as 1280 (0x0500). Counts above 65535 are truncated by
                        // the cast, e.g. 70000 becomes 4464.
                        byte[] btArr = BitConverter.GetBytes((UInt16)(note.Amount));
                        Array.Reverse(btArr);
                        // Entry i's count goes at element 25 + 10·i: entry 0 at 25, entry 1 at 35.
                        WC_Req.requestParams["A2"].Elements[(uint)((25 + (i * 10)))].Value = BitConverter.ToUInt16(btArr, 0);

                        var candidates = GetDispensingCandidates(note);
                        for (int j = 0; j < candidates.Length; j++)
                        {
                            // Candidate bytes follow the count in the same block at 26 + 10·i + j;
                            // entry 1's third candidate (j = 2) lands at element 38.
                            WC_Req.requestParams["A2"].Elements[(uint)(26 + (i * 10) + j)].Value = (byte)candidates[j];
                        }
                    }

                    var AD = WC_Req.requestParams["AD"];
                    FillParameterADForWC(ref AD);
                    WC_Req.requestParams["AD"] = AD;

                    commandQueue.Add(new CommandQueueEntry(KnownCommands.WC, WC_Req, false));
                    var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                    if (!syncFlags.ContainsKey(CommandType.DispenseCash))
                    {
                        syncFlags.Add(CommandType.DispenseCash, blAsync);
                    }
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.DispenseCash, commandQueue, eventExecuted));
                    eventQueueAdded.Set();

                    if (eventExecuted != null)
                    {
                        eventExecuted.WaitOne();
                    }
                }
                else
                {
                    // A conversion or count failure raises both an error event and CommandExecuted
                    // with that code, without queueing.
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usErrorCode, blAsync));
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usErrorCode, blAsync));
            }

            // cashUnitsDispensed is expected to be filled while the caller waits; on any rejected
            // path it is still the empty list cleared at the start.
            if (!blAsync)
            {
                return cashUnitsDispensed.ToArray();
            }

            return null;
        }
        /// <summary>
        /// Queues one TC command per cash unit that still holds notes. Each command carries the
        /// unit's position and count in A4. All of them go into a single EmptyUnit entry that is
        /// waited on in synchronous mode.
        /// </summary>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            if (VerifyInitialConditionsForCommand(CommandType.EmptyUnit, false))
            {
                //cleanup processed note info
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                //cleanup error code
                usErrorCode = (int)ASBRAError.NONE;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                var eventExecuted = blAsync ? null : new AutoResetEvent(false);
                if (!syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                foreach (var cu in cashUnits)
                {
                    if (cu.Count > 0)
                    {
                        DCommand Req = dLevel.CreateCommand(KnownCommands.TC.ToString(), false);
                        DParameter A4 = Req.requestParams["A4"];
                        FillParameterA4(ref A4);
                        // The unit position is converted through its name, so cu.Position's string
                        // form must match a NoteLocation member name or Enum.Parse throws.
                        A4.Elements[12].Value = (byte)(NoteLocation)Enum.Parse(typeof(NoteLocation), cu.Position.ToString());
                        A4.Elements[13].Value = (byte)22;
                        // The count is narrowed to UInt16 before ReverseNumber, so counts above
                        // 65535 are truncated.
                        A4.Elements[14].Value = Utilities.ReverseNumber((UInt16)cu.Count);
                        Req.requestParams["A4"] = A4;

                        DParameter AD = Req.requestParams["AD"];
                        FillParameterADForTC(ref AD);
                        Req.requestParams["AD"] = AD;

                        commandQueue.Add(new CommandQueueEntry(KnownCommands.TC, Req, false));
                    }
                }

                // If every unit has Count 0, nothing is queued and CommandExecuted is raised at
                // once with the NONE code set above.
                if (commandQueue.Count > 0)
                {
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, commandQueue, eventExecuted));

                    eventQueueAdded.Set();

                    if (eventExecuted != null)
                    {
                        eventExecuted.WaitOne();
                    }
                }
                else
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
            }
        }
    }
}
