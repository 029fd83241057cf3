/*
 * Converts high-level cash-handling requests into device commands that are created by
 * dLevel.CreateCommand and have their request parameters filled in. The commands are grouped into
 * a CommandExecutionEntry, added to configurationQueue under a lock, and a wait handle is
 * signalled: usually eventQueueAdded, or eventCommandExecuted when an accept already in progress
 * must be cut short. For a synchronous call, each method passes a fresh AutoResetEvent with the
 * entry and blocks on it; an asynchronous call passes null and returns at once, so its outcome
 * arrives only through events. Shared fields such as usErrorCode, processedNotes, bvInfo and
 * cashedInNotes are reset before queuing, and synchronous results are read from fields after the
 * wait. The syncFlags entry for a command type is added only when missing, so the first call's
 * blAsync value is the one that stays stored.
 */
using BelvaNia.ModelEnums.GSR50;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {

        /// <summary>
        /// Narrows the accepted notes, trims each cash unit to them, then sends the configuration
        /// through ExecuteSetConfiguration; no VerifyInitialConditionsForCommand check is made
        /// first.
        /// </summary>
        protected override void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.SetAcceptedNotes))
            {
                this.syncFlags.Add(CommandType.SetAcceptedNotes, blAsync);
            }

            List<CashUnit> newCashUnits = new List<CashUnit>();
            // Keeps only entries of supportedNotes whose NoteID appears in notes, in
            // supportedNotes order, so requested IDs the device does not support are dropped.
            // Example: supported IDs {1,2,3} and requested {2,5} give {2}.
            List<Currency> newNotes = supportedNotes.Where(n => notes.Select(nn => nn.NoteID).Contains(n.NoteID)).ToList();

            for (int i = 0; i < cashUnits.Count; i++)
            {
                CashUnit cashUnit = cashUnits[i];
                // Units with null Currencies are kept as they are; the others lose every currency
                // not in newNotes, e.g. a unit holding {1,2} becomes {2} in the example above.
                if (cashUnit.Currencies != null)
                {
                    List<Currency> supportedCurrencies = cashUnit.Currencies.Where(c => newNotes.Select(nn => nn.NoteID).Contains(c.NoteID)).ToList();
                    cashUnit.Currencies = supportedCurrencies.ToArray();
                }

                newCashUnits.Add(cashUnit);
            }

            // Both fields are replaced before the configuration is sent, so the command is built
            // from the narrowed unit list.
            availableNotes = newNotes;
            cashUnits = newCashUnits;

            usErrorCode = 0;
            // The lock object goes to ExecuteSetConfiguration, and the wait below returns only
            // once that handle is set.
            ExecuteSetConfiguration(CommandType.SetAcceptedNotes, cashUnits.ToArray(), lockObject);
            if (lockObject != null) { lockObject.WaitOne(); }
        }
        /// <summary>
        /// Queues a device command carrying a new key; it can only run after encryptionKeyFixed has
        /// been set, and it always runs asynchronously.
        /// </summary>
        protected override void SetEncryptionKey(byte[] encryptionKey)
        {
            if (encryptionKeyFixed == null)
            {
                throw new Exception(Properties.Resources.ERROR_ENC_INIT);
            }
            if (encryptionKey == null)
            {
                throw new Exception(Properties.Resources.ERROR_ENC_INVALID_KEY);
            }

            if (!this.syncFlags.ContainsKey(CommandType.SetEncryptionKey))
            {
                // Registered as true (asynchronous), and no wait handle is created, so this call
                // never blocks.
                this.syncFlags.Add(CommandType.SetEncryptionKey, true);
            }
            // The new key is held in encryptionKeyFixedTemp while encryptionKeyFixed keeps its
            // value.
            encryptionKeyFixedTemp = encryptionKey;

            List<CommandQueueEntry> commandList = new List<CommandQueueEntry>();

            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.FK.ToString(), false);
            DLib.DParameter parameter = command.requestParams["A8"];
            // Element 1 of parameter A8 receives the raw key bytes, and the edited parameter is
            // written back into requestParams, the same pattern used for every parameter edit in
            // this file.
            parameter.Elements[1].Value = encryptionKey;
            command.requestParams["A8"] = parameter;
            commandList.Add(new CommandQueueEntry(KnownCommands.FK, command));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.SetEncryptionKey, commandList));
            eventQueueAdded.Set();
        }

        /// <summary>
        /// Picks one reset command by resetType and queues it. If the preconditions fail, or the
        /// type has no case, it reports completion through CommandExecuted without sending
        /// anything.
        /// </summary>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.ResetUnit, false))
            {
                AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                if (!this.syncFlags.ContainsKey(CommandType.ResetUnit))
                {
                    this.syncFlags.Add(CommandType.ResetUnit, blAsync);
                }

                // Cleared only after the precondition check, so the failure branch at the end
                // reports whatever code that check left in usErrorCode.
                usErrorCode = 0;

                List<CommandQueueEntry> commandList = new List<CommandQueueEntry>();
                KnownCommands commandType = KnownCommands.None;
                DLib.DCommand command = null;
                DLib.DParameter parameter = null;
                // Mechanical maps to MR, Jam to JR and Reject to RJ, each with an A5 parameter;
                // Soft maps to RT, which is filled through I2 instead.
                switch (resetType)
                {
                    case ResetType.Mechanical:
                        command = dLevel.CreateCommand(KnownCommands.MR.ToString(), false);
                        parameter = command.requestParams["A5"];
                        FillParameterA5ForMR(ref parameter);
                        command.requestParams["A5"] = parameter;
                        commandType = KnownCommands.MR;
                        break;
                    case ResetType.Jam:
                        command = dLevel.CreateCommand(KnownCommands.JR.ToString(), false);
                        parameter = command.requestParams["A5"];
                        FillParameterA5ForJR(ref parameter);
                        command.requestParams["A5"] = parameter;
                        commandType = KnownCommands.JR;
                        break;
                    case ResetType.Soft:
                        commandType = KnownCommands.RT;
                        command = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);
                        parameter = command.requestParams["I2"];
                        FillParameterI2(ref parameter);
                        command.requestParams["I2"] = parameter;
                        break;
                    case ResetType.Reject:
                        command = dLevel.CreateCommand(KnownCommands.RJ.ToString(), false);
                        parameter = command.requestParams["A5"];
                        FillParameterA5ForRJ(ref parameter);
                        command.requestParams["A5"] = parameter;
                        commandType = KnownCommands.RJ;
                        break;
                }

                // A ResetType without a case leaves command null, and completion is then reported
                // with usErrorCode 0, since it was just cleared.
                if (command != null)
                {
                    commandList.Add(new CommandQueueEntry(commandType, command));

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ResetUnit, commandList, lockObject));
                    eventQueueAdded.Set();

                    // Only the queued branch waits; the event branches return at once even in
                    // synchronous mode.
                    if (lockObject != null) { lockObject.WaitOne(); }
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
        /// Starts a cash-in with IV, or finishes one when blFinish is true. A synchronous call
        /// returns the notes collected in cashedInNotes, and an asynchronous call returns null.
        /// </summary>
        protected override Object AcceptCash(bool blFinish = false, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, false))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                // These collections are recreated only after the precondition check, so a rejected
                // synchronous call returns the notes left over from an earlier accept.
                processedNotes = new List<ProcessedNote>();

                cashedInNotes = new List<NoteDenominationAmount>();
                usErrorCode = 0;

                // Stored in a field, unlike the other commands here, so later processing of this
                // accept can read the mode.
                asyncExecution = blAsync;

                blCashInAbortFinish = false;

                List<CommandQueueEntry> entries = new List<CommandQueueEntry>();
                if (!blFinish)
                {
                    AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                    if (!this.syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        this.syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }
                    
                    DLib.DCommand command = dLevel.CreateCommand(KnownCommands.IV.ToString(), false);
                    DLib.DParameter parameter = command.requestParams["A5"];
                    FillParameterA5ForIV(ref parameter);
                    command.requestParams["A5"] = parameter;

                    entries.Add(new CommandQueueEntry(KnownCommands.IV, command));

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, entries, lockObject));
                    eventQueueAdded.Set();

                    if (lockObject != null) { lockObject.WaitOne(); }
                }
                else
                {
                    // Tests the AcceptCash bit of executingCommand, so any executing value that
                    // shares that bit counts as an accept in progress.
                    if (((byte)executingCommand & (byte)CommandType.AcceptCash) > 0)
                    {
                        // Marks the accept as being stopped early. HT is queued first, followed by
                        // DP unless DirectDeposit is set.
                        blCashInAbortFinish = true;

                        AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                        if (!this.syncFlags.ContainsKey(CommandType.AcceptCash))
                        {
                            this.syncFlags.Add(CommandType.AcceptCash, blAsync);
                        }

                        DLib.DCommand command = dLevel.CreateCommand(KnownCommands.HT.ToString(), false);
                        entries.Add(new CommandQueueEntry(KnownCommands.HT, command));

                        if (!(bool)this.unitSettings.DirectDeposit)
                        {

                            DLib.DCommand commandDP = dLevel.CreateCommand(KnownCommands.DP.ToString(), false);
                            // Element 1 of A5 in DP carries usTransactionNumber, tying the deposit
                            // to the current transaction.
                            commandDP.requestParams["A5"].Elements[1].Value = usTransactionNumber;
                            entries.Add(new CommandQueueEntry(KnownCommands.DP, commandDP));
                        }

                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, entries, lockObject));
                        // This path signals eventCommandExecuted instead of eventQueueAdded,
                        // because an accept is already running.
                        eventCommandExecuted.Set();

                        if (lockObject != null) { lockObject.WaitOne(); }
                    }
                    else
                    {
                        // With no accept running, a finish only needs DP. With DirectDeposit set
                        // there is nothing to send, so completion is reported at once.
                        if (!(bool)this.unitSettings.DirectDeposit)
                        {
                            AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                            if (!this.syncFlags.ContainsKey(CommandType.AcceptCash))
                            {
                                this.syncFlags.Add(CommandType.AcceptCash, blAsync);
                            }

                            DLib.DCommand commandDP = dLevel.CreateCommand(KnownCommands.DP.ToString(), false);
                            commandDP.requestParams["A5"].Elements[1].Value = usTransactionNumber;
                            entries.Add(new CommandQueueEntry(KnownCommands.DP, commandDP));

                            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, entries, lockObject));
                            eventQueueAdded.Set();

                            if (lockObject != null) { lockObject.WaitOne(); }
                        }
                        else
                        {
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash,
                                (uint)(usErrorCode == 32000 ? 0 : usErrorCode), blAsync));
                        }
                    }
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usErrorCode, blAsync));
            }

            // Returns only for synchronous calls; after the wait, cashedInNotes holds whatever was
            // recorded while the command ran.
            if (!blAsync && cashedInNotes != null)
            {
                return cashedInNotes.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Requests signature data for one note with SG and returns the collected signatures in
        /// synchronous mode. No precondition check is made before queuing.
        /// </summary>
        protected override Object GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            // All three result holders are recreated before queuing, so data from a previous
            // request cannot appear in this one.
            bvInfo = new List<byte[]>();
            processedSignature = new NoteSignature();
            signatures = new List<NoteSignature>();

            AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.GetNoteSignature))
            {
                this.syncFlags.Add(CommandType.GetNoteSignature, blAsync);
            }

            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.SG.ToString(), false);

            byte bNoteCategory = 0x00;
            // Damaged maps to 0x01, Category3 to 0x03 and Category2 to 0x04; any other category is
            // sent as 0x00.
            switch (category)
            {
                case NoteCategory.Damaged:
                    bNoteCategory = 0x01;
                    break;
                case NoteCategory.Category3:
                    bNoteCategory = 0x03;
                    break;
                case NoteCategory.Category2:
                    bNoteCategory = 0x04;
                    break;
            }
            DLib.DParameter parameter = command.requestParams["A5"];
            // usNoteIndex is narrowed to a byte, so values above 255 wrap, e.g. 300 becomes 44.
            FillParameterA5ForSG((byte)bNoteCategory, (byte)usNoteIndex, ref parameter);
            command.requestParams["A5"] = parameter;

            List<CommandQueueEntry> commandList = new List<CommandQueueEntry>();

            commandList.Add(new CommandQueueEntry(KnownCommands.SG, command));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetNoteSignature, commandList, lockObject));
            eventQueueAdded.Set();

            if (lockObject != null) { lockObject.WaitOne(); }

            // Returns null only if signatures has been set to null by the time the wait ends or
            // the call returns.
            if (signatures == null)
            {
                return null;
            }

            return signatures.ToArray();
        }

        /// <summary>
        /// Queues CL followed by PI in one entry, always asynchronously, with no wait handle and no
        /// precondition check.
        /// </summary>
        protected override void ScanMedia(string strFolderName)
        {
            processedNotes = new List<ProcessedNote>();
            usErrorCode = 0;

            bvInfo = new List<byte[]>();

            List<CommandQueueEntry> commandList = new List<CommandQueueEntry>();

            if (!this.syncFlags.ContainsKey(CommandType.ScanMedia))
            {
                this.syncFlags.Add(CommandType.ScanMedia, true);
            }

            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.CL.ToString(), false);
            DLib.DParameter parameter = command.requestParams["A5"];
            FillParameterA5ForCL(ref parameter);
            command.requestParams["A5"] = parameter;
            commandList.Add(new CommandQueueEntry(KnownCommands.CL, command));

            DLib.DCommand commandPI = dLevel.CreateCommand(KnownCommands.PI.ToString(), false);
            commandList.Add(new CommandQueueEntry(KnownCommands.PI, commandPI));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ScanMedia, commandList));
            eventQueueAdded.Set();
        }

        /// <summary>
        /// Sends BK after resetting the per-operation state. If an accept is running, HT is placed
        /// ahead of BK so the accept stops before the rollback.
        /// </summary>
        protected override void RollbackAcceptCash(bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, false))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                usErrorCode = 0;

                List<CommandQueueEntry> entries = new List<CommandQueueEntry>();
                AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                if (!this.syncFlags.ContainsKey(CommandType.RollbackAcceptCash))
                {
                    this.syncFlags.Add(CommandType.RollbackAcceptCash, blAsync);
                }

                // Same AcceptCash bit test as in AcceptCash; the flag is set here but is never
                // cleared by this method.
                if (((byte)executingCommand & (byte)CommandType.AcceptCash) > 0)
                {
                    blCashInAbortFinish = true;
                    DLib.DCommand commandHT = dLevel.CreateCommand(KnownCommands.HT.ToString(), false);
                    entries.Add(new CommandQueueEntry(KnownCommands.HT, commandHT));
                }

                DLib.DCommand command = dLevel.CreateCommand(KnownCommands.BK.ToString(), false);
                DLib.DParameter parameter = command.requestParams["A5"];
                FillParameterA5ForBK(ref parameter);
                command.requestParams["A5"] = parameter;
                entries.Add(new CommandQueueEntry(KnownCommands.BK, command));

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.RollbackAcceptCash, entries, lockObject));

                // The choice reads the field, so a true value left by an earlier finishing
                // AcceptCash also selects eventCommandExecuted even when no accept is running now.
                if (blCashInAbortFinish) { eventCommandExecuted.Set(); }
                else { eventQueueAdded.Set(); }

                if (lockObject != null) { lockObject.WaitOne(); }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Dispenses explicit counts per denomination, or, when blByAmount is set, breaks a single
        /// amount into counts first; it then queues one WC command. A synchronous call returns
        /// cashUnitsDispensed.
        /// </summary>
        protected override Object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = false, bool blPresentAll = true, bool blAsync = true)
        {
            // Cleared before validation, so a rejected synchronous call returns an empty array
            // instead of the previous dispense.
            cashUnitsDispensed.Clear();
            dispensedNotes.Clear();
            if (VerifyInitialConditionsForCommand(CommandType.DispenseCash, false) && VerifyNoteLimitForDispense(ndaNotes, blByAmount))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                usErrorCode = 0;
                List<CommandQueueEntry> entries = new List<CommandQueueEntry>();

                if (blByAmount)
                {
                    // In by-amount mode only the first entry is read, and its Amount is treated as
                    // the total value to pay out.
                    string currency = ndaNotes[0].Currency;
                    uint amount = ndaNotes[0].Amount;

                    List<NoteDenominationAmount> newNotesList = new List<NoteDenominationAmount>();

                    // Candidate units must be in Recycle or Dispense mode, hold at least one note,
                    // and match the currency code exactly.
                    List<CashUnit> units = cashUnits.Where(c => c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense)
                        .Where(c => c.Count > 0 && c.Currency.CurrencyCode != null && c.Currency.CurrencyCode.Equals(currency)).ToList();

                    List<KeyValuePair<CashUnit, double>> pairUnitIndex = new List<KeyValuePair<CashUnit, double>>();
                    foreach (CashUnit unit in units)
                    {
                        CashUnit cUnit = unit;
                        pairUnitIndex.Add(new KeyValuePair<CashUnit, double>(cUnit, 1 / (double)cUnit.Currency.Denomination));
                    }

                    // Ordering by 1/denomination ascending puts the largest denomination first, so
                    // the split below is greedy.
                    List<CashUnit> sortedUnitsList = pairUnitIndex.OrderBy(d => d.Value).Select(d => d.Key).ToList();
                    uint remainingAmount = amount;

                    foreach (CashUnit unit in sortedUnitsList)
                    {
                        CashUnit cUnit = unit;
                        // Takes as many notes as fit into the remainder, capped by the unit's
                        // count. Example: 170 with units of 100 (1 note), 50 (5) and 20 (10) gives
                        // 1×100, 1×50 and 1×20 with 0 left. Units that share a denomination each
                        // add their own entry.
                        uint val = (uint)(remainingAmount / (double)cUnit.Currency.Denomination);

                        if (val > 0)
                        {
                            if (val > cUnit.Count) { val = cUnit.Count; }

                            newNotesList.Add(new NoteDenominationAmount()
                            {
                                CashType = ControllerDeviceType.Bill,
                                Currency = currency,
                                Denomination = cUnit.Currency.Denomination,
                                Amount = val
                            });

                            remainingAmount -= (uint)(val * cUnit.Currency.Denomination);
                        }

                        if (remainingAmount == 0)
                        {
                            break;
                        }
                    }

                    // A leftover amount sets the error and leaves ndaNotes unchanged. Example: 60
                    // with units of 50 and 20 takes one 50, and the 10 left over ends the loop
                    // with a remainder.
                    if (remainingAmount != 0)
                    {
                        usErrorCode = 12837;
                    }
                    else
                    {
                        ndaNotes = newNotesList.ToArray();
                    }
                }

                // Seven or more rows are handled here: only up to seven denomination rows pass
                // this check, and eight or more set an error that stops the command.
                if (ndaNotes.Length >= 8)
                {
                    usErrorCode = 12812;
                }

                if (usErrorCode == 0)
                {
                    // The feeding priority is reloaded before the WC parameter is filled.
                    unitSettings.ReadFeedingPriority();
                    DLib.DCommand command = dLevel.CreateCommand(KnownCommands.WC.ToString(), false);
                    DLib.DParameter parameter = command.requestParams["A2"];
                    FillParameterA2(ref parameter);

                    for (int i = 0; i < ndaNotes.Length; i++)
                    {
                        // Each row uses three A2 elements starting at 32: the denomination code
                        // goes at 32+3i and the count at 33+3i. For example, row 2 uses elements
                        // 38 and 39.
                        command.requestParams["A2"].Elements[(uint)(32 + i * 3)].Value = GetDenominationCode(ndaNotes[i]);

                        // Set note count.
                        byte[] by = BitConverter.GetBytes((ushort)ndaNotes[i].Amount);
                        // Reversing the bytes swaps the byte order of the count. On a
                        // little-endian host, 5 (bytes 05 00) becomes 1280 (0x0500), which puts
                        // the high byte first in memory. Counts above 65535 wrap when cast to
                        // ushort.
                        Array.Reverse(by);
                        command.requestParams["A2"].Elements[(uint)(33 + i * 3)].Value = BitConverter.ToUInt16(by, 0);
                    }

                    entries.Add(new CommandQueueEntry(KnownCommands.WC, command));


                    AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                    if (!this.syncFlags.ContainsKey(CommandType.DispenseCash))
                    {
                        this.syncFlags.Add(CommandType.DispenseCash, blAsync);
                    }

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.DispenseCash, entries, lockObject));
                    eventQueueAdded.Set();

                    if (lockObject != null) { lockObject.WaitOne(); }
                }
                else
                {
                    // The failure message adds up denomination × amount over the rows. After a
                    // failed by-amount split, the rows are still the caller's original input.
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode
                        , string.Format("{0} {1}{2}", Properties.Resources.UNABLE_DISPENSE, ndaNotes[0].Currency
                        , ndaNotes.Sum(n => n.Denomination * (double)n.Amount)), 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usErrorCode, blAsync));
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usErrorCode, blAsync));
            }

            // Returned even after a failure, in which case the array is the one cleared at the
            // start.
            if (!blAsync)
            {
                return cashUnitsDispensed.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Queues a single W1 command to empty the unit, with fixed values written over selected A5
        /// elements after the standard fill.
        /// </summary>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            if (VerifyInitialConditionsForCommand(CommandType.EmptyUnit, false))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }
                processedNotes = new List<ProcessedNote>();

                usErrorCode = 0;
                List<CommandQueueEntry> entries = new List<CommandQueueEntry>();

                AutoResetEvent lockObject = blAsync ? null : new AutoResetEvent(false);

                if (!this.syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    this.syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                DLib.DCommand command = dLevel.CreateCommand(KnownCommands.W1.ToString(), false);
                DLib.DParameter parameter = command.requestParams["A5"];
                FillParameterA5ForW1(ref parameter);
                // Elements 20 and 21 are set after FillParameterA5ForW1, so these values replace
                // whatever the fill wrote there.
                parameter.Elements[20].Value = (ushort)0;
                parameter.Elements[21].Value = (byte)0x3f;
                // Element 51 gets 0x80 only when both blFPError and unitSettings.Purge are true;
                // otherwise the filled value stays.
                if (blFPError && unitSettings.Purge) { parameter.Elements[51].Value = (byte)0x80; }
                command.requestParams["A5"] = parameter;
                entries.Add(new CommandQueueEntry(KnownCommands.W1, command));

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, entries, lockObject));
                eventQueueAdded.Set();

                if (lockObject != null) { lockObject.WaitOne(); }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
            }
        }
    }
}
