/*
 * Turns the controller's public operations (reset, accept, dispense, empty, refill, signatures,
 * logs, motor and solenoid tests, firmware upload) into device commands. Each method resets the
 * shared result fields it uses (usErrorCode, processedNotes, bvInfo and similar), builds one or
 * more DCommand objects through dLevel, and fills their request parameters. It then wraps them in
 * a CommandExecutionEntry, appends it to configurationQueue under a lock and signals
 * eventQueueAdded so the queue consumer can run it. Synchronous callers pass an AutoResetEvent in
 * the entry and block on it, then read the result fields the consumer filled. A syncFlags entry
 * per CommandType is added only when absent, so the first registered value for a type is kept.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using DLib;
using BelvaNia.Properties;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region Commands

        /// <summary>
        /// Requires the fixed key to be initialised first, then queues a single FK command with the
        /// new key in element 1 of parameter A8. The call never waits and always registers its sync
        /// flag as asynchronous.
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

            // The requested key is kept in encryptionKeyFixedTemp before the command is queued, so
            // the value exists before the consumer can run FK.
            encryptionKeyFixedTemp = encryptionKey;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

            DCommand fk = dLevel.CreateCommand(KnownCommands.FK.ToString(), false);

            // The parameter is read out, changed and assigned back so the command's requestParams
            // holds the filled value.
            DParameter paramA8 = fk.requestParams["A8"];
            paramA8.Elements[1].Value = encryptionKey;
            fk.requestParams["A8"] = paramA8;

            commandQueue.Add(new CommandQueueEntry(KnownCommands.FK, fk, false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.SetEncryptionKey, commandQueue, null));
            eventQueueAdded.Set();
        }

        /// <summary>
        /// Chooses one reset command by resetType: MR, JR and RJ fill parameter A5, while RT (Soft)
        /// fills I2 instead. If the preconditions fail, or resetType matches no case, nothing is
        /// queued and CommandExecuted is raised at once with the current usErrorCode.
        /// </summary>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.ResetUnit, false))
			{
                // A null handle marks an asynchronous call; with a handle the caller blocks below
                // until the entry's handle is signalled.
                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.ResetUnit))
                {
                    syncFlags.Add(CommandType.ResetUnit, blAsync);
                }

                // Cleared before queuing so a later CommandExecuted report does not carry an error
                // from an earlier command.
                usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            
                KnownCommands kc2issue = KnownCommands.None;
                DCommand commandIssue = null;
                DParameter dpA5 = null;

				switch (resetType)
				{
                    case ResetType.Mechanical:
						commandIssue = dLevel.CreateCommand(KnownCommands.MR.ToString(), false);
                        dpA5 = commandIssue.requestParams["A5"];

                        FillParameterA5ForMR(ref dpA5);

                        commandIssue.requestParams["A5"] = dpA5;
                        kc2issue = KnownCommands.MR;
						break;
					case ResetType.Jam:
						commandIssue = dLevel.CreateCommand(KnownCommands.JR.ToString(), false);
                        dpA5 = commandIssue.requestParams["A5"];

                        FillParameterA5ForJR(ref dpA5);

                        commandIssue.requestParams["A5"] = dpA5;
                        kc2issue = KnownCommands.JR;
						break;
					case ResetType.Soft:
                        kc2issue = KnownCommands.RT;
						commandIssue = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);

                        DParameter dpI2 = commandIssue.requestParams["I2"];

                        FillParameterI2(ref dpI2);

                        commandIssue.requestParams["I2"] = dpI2;
						break;
                    case ResetType.Reject:
						commandIssue = dLevel.CreateCommand(KnownCommands.RJ.ToString(), false);
                        dpA5 = commandIssue.requestParams["A5"];

                        FillParameterA5ForRJ(ref dpA5);

                        commandIssue.requestParams["A5"] = dpA5;
                        kc2issue = KnownCommands.RJ;
						break;
				}

				// commandIssue stays null only when resetType matched none of the four cases.
				if (commandIssue != null)
				{
					commandQueue.Add(new CommandQueueEntry(kc2issue, commandIssue, false));

					lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ResetUnit, commandQueue, waitHandle));

                    eventQueueAdded.Set();
					if (waitHandle != null)
					{
                        waitHandle.WaitOne();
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
        /// Starts (IV) or finishes (DP) a cash-in, depending on blFinish. Both paths reset
        /// processedNotes and cashedInNotes first, so a synchronous call returns only the notes
        /// recorded for this call. Asynchronous calls always return null.
        /// </summary>
        protected override object AcceptCash(bool blFinish = false, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, false))
			{
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                // Fresh lists replace the previous ones rather than clearing them, so any
                // reference held to the old lists is left unchanged.
                processedNotes = new List<ProcessedNote>();
                cashedInNotes = new List<NoteDenominationAmount>();

                usErrorCode  = 0;

                // Stored on the instance so code outside this method can see whether the current
                // cash-in was started synchronously.
                asyncExecution = blAsync;
                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                {
                    syncFlags.Add(CommandType.AcceptCash, blAsync);
                }

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                if (!blFinish)
                {
                    DCommand iv = dLevel.CreateCommand(KnownCommands.IV.ToString(), false);

                    DParameter paramA5 = iv.requestParams["A5"];

                    FillParameterA5ForIV(ref paramA5);

                    iv.requestParams["A5"] = paramA5;

                    commandQueue.Add(new CommandQueueEntry(KnownCommands.IV, iv, false));

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueue, waitHandle));

                    eventQueueAdded.Set();
                }
                else
                {
                    DCommand dp = dLevel.CreateCommand(KnownCommands.DP.ToString(), false);

                    DParameter paramA5 = dp.requestParams["A5"];

                    // The DP request carries the current transaction number in element 1 of A5.
                    paramA5.Elements[1].Value = this.usTransactionNumber;
                    
                    commandQueue.Add(new CommandQueueEntry(KnownCommands.DP, dp, false));

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueue, waitHandle));

                    eventQueueAdded.Set();
                }

                if (waitHandle != null)
                {
                    waitHandle.WaitOne();
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usErrorCode, blAsync));
            }

            // Returns a copy of the collected notes as an array; for an asynchronous call the list
            // is still being filled, so null is returned instead.
            if (!blAsync && cashedInNotes != null)
            {
                return cashedInNotes.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Queues one SG request for a single note and, when synchronous, returns the signatures
        /// collected by the consumer as an array, or null if none were stored. This method queues
        /// without the VerifyInitialConditionsForCommand check used by the cash methods.
        /// </summary>
        protected override object GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            bvInfo = new List<byte[]>();

            processedSignature = new NoteSignature();

            AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.GetNoteSignature))
            {
                syncFlags.Add(CommandType.GetNoteSignature, blAsync);
            }

            DCommand sg = dLevel.CreateCommand(KnownCommands.SG.ToString(), false);
            // Category codes: Damaged maps to 1, Category3 to 3 and Category2 to 4; any other
            // category keeps 0.
            byte bCT = 0;

			switch (category)
			{
				case NoteCategory.Damaged:
					bCT = 1;
					break;
				case NoteCategory.Category3:
					bCT = 3;
					break;
				case NoteCategory.Category2:
					bCT = 4;
					break;
			}

            DParameter paramA5 = sg.requestParams["A5"];

            // usNoteIndex is narrowed to a byte, so indexes above 255 wrap (256 becomes 0).
            FillParameterA5ForSG(bCT, (byte)usNoteIndex, ref paramA5);

            sg.requestParams["A5"] = paramA5;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            commandQueue.Add(new CommandQueueEntry(KnownCommands.SG, sg, false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetNoteSignature, commandQueue, waitHandle));

            eventQueueAdded.Set();

            if (waitHandle != null)
            {
                waitHandle.WaitOne();
            }

            if (signatures == null)
            {
                return null;
            }

            return signatures.ToArray();
        }

        /// <summary>
        /// Queues CL and then PI as one entry, so the consumer runs them in that order within the
        /// same ScanMedia execution. The call never blocks and registers its sync flag as
        /// asynchronous.
        /// </summary>
        protected override void ScanMedia(string strFolderName)
        {
            processedNotes = new List<ProcessedNote>();

            usErrorCode = 0;

            bvInfo = new List<byte[]>();

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

            if (!syncFlags.ContainsKey(CommandType.ScanMedia))
            {
                syncFlags.Add(CommandType.ScanMedia, true);
            }

            DCommand cl = dLevel.CreateCommand(KnownCommands.CL.ToString(), false);

            DParameter paramA5 = cl.requestParams["A5"];

            FillParameterA5ForCL(ref paramA5);

            cl.requestParams["A5"] = paramA5;

            commandQueue.Add(new CommandQueueEntry(KnownCommands.CL, cl, false));
            commandQueue.Add(new CommandQueueEntry(KnownCommands.PI, dLevel.CreateCommand(KnownCommands.PI.ToString(), false), false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ScanMedia, commandQueue, null));

            eventQueueAdded.Set();
        }

        /// <summary>
        /// Queues a single BK command to return the notes of a pending cash-in, with the same
        /// precondition check, state reset and optional blocking wait as AcceptCash.
        /// </summary>
        protected override void RollbackAcceptCash(bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, false))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                this.processedNotes = new List<ProcessedNote>();

                this.usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.RollbackAcceptCash))
                {
                    syncFlags.Add(CommandType.RollbackAcceptCash, blAsync);
                }

                DCommand bk = dLevel.CreateCommand(KnownCommands.BK.ToString(), false);

                DParameter paramA5 = bk.requestParams["A5"];

                FillParameterA5ForBK(ref paramA5);

                bk.requestParams["A5"] = paramA5;

                commandQueue.Add(new CommandQueueEntry(KnownCommands.BK, bk, false));

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.RollbackAcceptCash, commandQueue, waitHandle));

                eventQueueAdded.Set();

                if (waitHandle != null)
                {
                    waitHandle.WaitOne();
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)this.usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Dispenses either an explicit list of denominations and counts, or, when blByAmount is
        /// set, a total amount from ndaNotes[0] that is first split into notes. Any failure in the
        /// split or the entry limit raises ErrorOccurred and CommandExecuted without queuing. A
        /// synchronous call returns the cash units recorded in cashUnitsDispensed, which is cleared
        /// at entry so it holds only this call's result.
        /// </summary>
        protected override object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = false, bool blPresentAll = true, bool blAsync = true)
        {

            this.cashUnitsDispensed.Clear();

            if (VerifyInitialConditionsForCommand(CommandType.DispenseCash, false) && VerifyNoteLimitForDispense(ndaNotes, blByAmount))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                this.processedNotes = new List<ProcessedNote>();
                
                this.usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                DCommand wc = dLevel.CreateCommand(KnownCommands.WC.ToString(), false);

                DParameter paramA2 = wc.requestParams["A2"];

                // A2 is filled from defaults here; the loop below then writes denomination and
                // count pairs directly into requestParams["A2"].
                FillParameterA2(ref paramA2);

                #region  in the case of amount
                    // Greedy split of the amount: only units in Recycle or Dispense mode with
                    // notes left and the requested currency take part, and larger denominations
                    // are used first.
                    if (blByAmount)
	                {
                        string strCurrency = ndaNotes[0].Currency;
                        uint amount = ndaNotes[0].Amount;

                        var note_config = new List<NoteDenominationAmount>();

                        List<CashUnit> cus = this.cashUnits
                            .Where(c => c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense)
                            .Where(c => c.Count > 0 && c.Currency.CurrencyCode != null && c.Currency.CurrencyCode.Equals(strCurrency))
                            .ToList();

                        // Keys are 1/denomination, so ascending key order gives descending
                        // denominations: 100, 50 and 20 become keys 0.01, 0.02 and 0.05.
                        SortedDictionary<double, CashUnit> priority_cus =
                            new SortedDictionary<double, CashUnit>();

                        foreach (var cu in cus)
                        {
                            if (!priority_cus.ContainsKey(1d / cu.Currency.Denomination))
                            {
                                priority_cus.Add(1d / cu.Currency.Denomination, cu);
                            }
                            else
                            {
                                // A second unit with the same denomination adds its count to the
                                // stored unit, so both are treated as one pool of that
                                // denomination.
                                CashUnit same = priority_cus[1d / cu.Currency.Denomination];
                                same.Count += cu.Count;
                                priority_cus[1d / cu.Currency.Denomination] = same;
                            }
                        }

                        List<CashUnit> priority_cus_list = priority_cus.Values.ToList();

                        // ndaNotes stays an empty array if the amount cannot be met, so no
                        // denomination is written later.
                        ndaNotes = note_config.ToArray();

                        // Example: amount 170 with 100×1, 50×3 and 20×5 gives 1×100 (rest 70),
                        // 1×50 (rest 20), 1×20 (rest 0), then the loop stops.
                        var rest = amount;
                        foreach (var ps in priority_cus_list)
                        {
                            var number = (uint)(rest / ps.Currency.Denomination);
                            if (number > 0)
                            {
                                // The number of notes is capped at the pool's count; any shortfall
                                // stays in rest for the next smaller denomination.
                                if (number > ps.Count)
                                {
                                    number = ps.Count;
                                }

                                note_config.Add(new NoteDenominationAmount()
                                {
                                    CashType = ControllerDeviceType.Bill,
                                    Currency = strCurrency,
                                    Denomination = ps.Currency.Denomination, // denomination
                                    Amount = number,
                                });

                                rest -= (uint)(number * ps.Currency.Denomination);
                            }
                            if (rest == 0)
                            {
                                break;
                            }
                        }

                        if (rest != 0)
                        {
                            // can not meet
                            this.usErrorCode = 12837;
                        }
                        else
                        {
                            // update to a valid config
                            ndaNotes = note_config.ToArray();
                        }
	                }
                #endregion

                // At most seven denomination entries are accepted; eight or more set an error code
                // and nothing is sent.
                if (ndaNotes.Length >= 8)
                {
                    this.usErrorCode = 12812;
                }

                if (this.usErrorCode == 0)
                {
                    for (int i = 0; i < ndaNotes.Length; i++)
                    {
		                // Each entry uses three A2 elements starting at 32: entry 0 writes 32 and
		                // 33, and entry 1 writes 35 and 36.
		                wc.requestParams["A2"].Elements[(uint)(32 + i*3)].Value = GetDenominationCode(ndaNotes[i]); // Denomination
		                //Amounts
		                var denomination = BitConverter.GetBytes((ushort)ndaNotes[i].Amount);
                        Array.Reverse(denomination);
                        wc.requestParams["A2"].Elements[(uint)(33 + i*3)].Value = BitConverter.ToUInt16(denomination,0);
                    }

                    commandQueue.Add(new CommandQueueEntry(KnownCommands.WC, wc, false));

                    AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                    if (!syncFlags.ContainsKey(CommandType.DispenseCash))
                    {
                        syncFlags.Add(CommandType.DispenseCash, blAsync);
                    }

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.DispenseCash, commandQueue, waitHandle));

                    eventQueueAdded.Set();

                    if (waitHandle != null)
                    {
                        waitHandle.WaitOne();
                    }
                }
                else
                {
                    this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, string.Empty, 0));
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)this.usErrorCode, blAsync));
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)this.usErrorCode, blAsync));
            }

            if (!blAsync)
            {
                return this.cashUnitsDispensed.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Empties the unit with a single W1 command built from default A5 values, then overrides
        /// element 13 with 15 and element 39 with 0.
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

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                // From used to cassette
                DCommand w1 = dLevel.CreateCommand(KnownCommands.W1.ToString(), false);

                DParameter paramA5 = w1.requestParams["A5"];

                FillParameterA5ForW1(ref paramA5);

                paramA5.Elements[13].Value = (byte)15;
                paramA5.Elements[39].Value = (ushort)0;

                w1.requestParams["A5"] = paramA5;

                commandQueue.Add(new CommandQueueEntry(KnownCommands.W1, w1, false));

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, commandQueue, waitHandle));

                eventQueueAdded.Set();

                if (waitHandle != null)
                {
                    waitHandle.WaitOne();
                }
			}
			else
			{
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
			}
        }

        /// <summary>
        /// Empties only the bill units passed in, down to the count each one gives. A unit whose
        /// position is not in cashUnits causes an exception before anything is queued. A unit at or
        /// below its target count adds no command, and if no unit needs emptying, CommandExecuted
        /// is raised at once instead of queuing.
        /// </summary>
        protected override void EmptyUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.EmptyUnit, false))
            {
                CashUnit[] billUnits = cus.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Bill)).ToArray();
                
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                processedNotes = new List<ProcessedNote>();

                CashUnit[] scUnits = billUnits.Where(c => !this.cashUnits.Select(u => u.Position).Contains(c.Position)).ToArray();

                if (scUnits != null && scUnits.Length > 0)
                {
                    throw new Exception();
                }

                usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                // Empty specific cash unit
                for (int i = 0; i < billUnits.Length; i++)
                {
                    // Safe to call First here because the check above already rejected any
                    // position that is missing from cashUnits.
                    CashUnit unit = this.cashUnits.First(c => c.Position.Equals(billUnits[i].Position));
                    if (unit.Count > billUnits[i].Count)
                    {
                        DCommand w1 = dLevel.CreateCommand(KnownCommands.W1.ToString(), false);
                        DParameter paramA5 = w1.requestParams["A5"];

                        // The amount moved is current minus target: a unit holding 120 with a
                        // target of 20 gets a W1 for 100 notes.
                        FillParameterA5ForW1(billUnits[i].Position, (ushort)(unit.Count-billUnits[i].Count), ref paramA5);

                        w1.requestParams["A5"] = paramA5;

                        commandQueue.Add(new CommandQueueEntry(KnownCommands.W1, w1, false));
                    }
                }

                if (commandQueue.Count > 0)
                {
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, commandQueue, waitHandle));

                    eventQueueAdded.Set();

                    if (waitHandle != null)
                    {
                        waitHandle.WaitOne();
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

        /// <summary>
        /// Queues one S1 command per cash unit passed in, all inside one entry so they run in array
        /// order. Positions not found in cashUnits cause an exception before any state is queued;
        /// unlike EmptyUnit, units are not filtered by device type.
        /// </summary>
        protected override void RefillUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.RefillUnit, false)) 
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                processedNotes = new List<ProcessedNote>();

                CashUnit[] scUnits = cus.Where(c => !this.cashUnits.Select(u => u.Position).Contains(c.Position)).ToArray();

                if (scUnits != null && scUnits.Length > 0)
                {
                    throw new Exception();
                }

                usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.RefillUnit))
                {
                    syncFlags.Add(CommandType.RefillUnit, blAsync);
                }

                for (int i = 0; i < cus.Length; i++)
                {
                    DCommand s1 = dLevel.CreateCommand(KnownCommands.S1.ToString(), false);

                    DParameter paramA5 = s1.requestParams["A5"];

                    FillParameterA5ForS1(cus[i], ref paramA5);

                    s1.requestParams["A5"] = paramA5;

                    commandQueue.Add(new CommandQueueEntry(KnownCommands.S1, s1, false));
                }

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.RefillUnit, commandQueue, waitHandle));

                eventQueueAdded.Set();

                if (waitHandle != null)
                {
                    waitHandle.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usErrorCode, blAsync));
            }
        }

        #endregion

        #region IAsyncDevice

        /// <summary>
        /// Cancels only when the last issued command is one of the listed interruptible commands.
        /// It does this by putting an HT entry at the head of the queue. Any other command produces
        /// error 18944 as both an ErrorOccurred and an asynchronous CommandExecuted event.
        /// </summary>
        protected override void CancelLastCommand()
        {
            // kcIssued is read once so the switch works on a single value even if it changes
            // meanwhile.
            KnownCommands kcTemp = kcIssued;

			switch (kcTemp)
			{
				case KnownCommands.ST:
				case KnownCommands.TO:
				case KnownCommands.IV:
				case KnownCommands.WC:
				case KnownCommands.CL:
				case KnownCommands.RS:
				case KnownCommands.W1:
				case KnownCommands.S1:
				case KnownCommands.PN:
                    {
                        if (!syncFlags.ContainsKey(CommandType.CancelLastCommand))
                        {
                            syncFlags.Add(CommandType.CancelLastCommand, true);
                        }

                        List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                        commandQueue.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));

                        // Inserted at index 0 so HT runs before anything already waiting, and
                        // eventCommandExecuted is signalled rather than eventQueueAdded.
                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(CommandType.CancelLastCommand, commandQueue, null));

                        eventCommandExecuted.Set();
                    }
					break;
				default:
					usErrorCode = 18944;
					InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
					InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
					break;
			}
        }

        /// <summary>
        /// Starts a firmware upload only when GetFirmwareFilesToUpdate finds files and
        /// eventCommandExecuted exists. It bypasses the command queue: it marks UpdateFirmware as
        /// executing, stops the state watch timer, raises FWUploadStart and then calls
        /// StartFWUpload.
        /// </summary>
        protected override void UpdateFirmware(string strFirmwareFolder)
        {
            if (GetFirmwareFilesToUpdate(deviceState, strFirmwareFolder))
            {
				if (eventCommandExecuted != null)
				{
					if (!syncFlags.ContainsKey(CommandType.UpdateFirmware))
					{
						syncFlags.Add(CommandType.UpdateFirmware, true);
					}

                    this.executingCommand = CommandType.UpdateFirmware;
                    this.StopStateWatchTimer();

					InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));
					StartFWUpload();
				}
            }
        }

        #endregion IAsyncDevice

        #region Commands from DLL

        /// <summary>
        /// Queues a single ST command and returns ioPortReading, which is reset to null first. A
        /// synchronous caller gets the reading stored by the consumer, while an asynchronous caller
        /// gets the field as it is right after queuing.
        /// </summary>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            this.usErrorCode = 0;
            bvInfo = new List<byte[]>();
            ioPortReading = null;

            AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.GetIOPort))
            {
                syncFlags.Add(CommandType.GetIOPort, blAsync);
            }

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            commandQueue.Add(new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString(), false), false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetIOPort, commandQueue, waitHandle));

            eventQueueAdded.Set();

            if (waitHandle != null)
            {
                waitHandle.WaitOne();
            }

            return ioPortReading;
        }

        #endregion Commands from DLL

        #region Supplementary commands

        /// <summary>
        /// Restarts block collection: clears bvInfo and sets uiBVBlockNumber to 0 before queuing SB
        /// under the ExtractTransactions command type, without waiting.
        /// </summary>
        internal override void GetBVInfo()
        {
            this.usErrorCode = 0;
            bvInfo = new List<byte[]>();

            this.uiBVBlockNumber = 0;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            commandQueue.Add(new CommandQueueEntry(KnownCommands.SB, dLevel.CreateCommand(KnownCommands.SB.ToString(), false), false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractTransactions, commandQueue, null));

            eventQueueAdded.Set();
        }

        /// <summary>
        /// Maps a motor code to fixed equipment and motor identifier strings and sends them in
        /// parameter K0 of an RS command. Direction is the enum value as two decimal digits, so
        /// value 1 becomes "01". An unknown code sends nothing and reports CommandExecuted with the
        /// current usErrorCode, which is not reset on that path.
        /// </summary>
        protected override void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration)
        {
            if (bvInfo != null)
            {
                bvInfo = null;
            }


            string equipmentCode = string.Empty;
            string motorIDHex = "00";
            string rotationDirHex = "00";

            switch (motorCode)
            {
                case "M_A1":
                    equipmentCode = "15";
                    motorIDHex = "01";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_A2":
                    equipmentCode = "15";
                    motorIDHex = "02";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_A3":
                    equipmentCode = "15";
                    motorIDHex = "03";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_A4":
                    equipmentCode = "15";
                    motorIDHex = "04";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_B1":
                    equipmentCode = "15";
                    motorIDHex = "05";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_B2":
                    equipmentCode = "15";
                    motorIDHex = "06";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "M_G1":
                    equipmentCode = "15";
                    motorIDHex = "11";
                    rotationDirHex = string.Format("{0:D2}", (int)rotationDir);
                    break;
            }

            if (!string.IsNullOrEmpty(equipmentCode))
            {
                this.usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                if (!syncFlags.ContainsKey(CommandType.ExerciseMotor))
                {
                    syncFlags.Add(CommandType.ExerciseMotor, true);
                }
                
                DCommand rs = dLevel.CreateCommand(KnownCommands.RS.ToString(), false);

                DParameter paramK0 = rs.requestParams["K0"];

                paramK0.Elements[1].Value = equipmentCode;
                paramK0.Elements[2].Value = motorIDHex;
                paramK0.Elements[3].Value = rotationDirHex;
                paramK0.Elements[4].Value = "00";

                rs.requestParams["K0"] = paramK0;

                commandQueue.Add(new CommandQueueEntry(KnownCommands.RS, rs, false));

                // eventRASRunning is created signalled and passed as the timer state. With a
                // positive duration, the timer calls RASCommandControlTimer once after that many
                // milliseconds, because a period of 0 disables repeats.
                eventRASRunning = new ManualResetEvent(true);
                if (duration > 0)
                {
                    timerUnitStateWatch = new Timer(this.RASCommandControlTimer, eventRASRunning, duration, 0);
                }
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExerciseMotor, commandQueue, null));

                eventQueueAdded.Set();
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseMotor, (uint)this.usErrorCode, true));
            }
        }

        /// <summary>
        /// Works like ExerciseMotor but for solenoids: an RS command with the solenoid's equipment
        /// code and identifier, the last two K0 elements fixed to "00", and the same optional
        /// one-shot timer.
        /// </summary>
        protected override void ExerciseSolenoid(string solenoidCode, long duration)
        {
            if (bvInfo != null)
            {
                bvInfo = null;
            }

            string equipmentCode = string.Empty;
            string solenoidIDHex = "00";

            switch (solenoidCode)
            {
                case "MG_A1":
                    equipmentCode = "16";
                    solenoidIDHex = "01";
                    break;
                case "MG_A2":
                    equipmentCode = "16";
                    solenoidIDHex = "02";
                    break;
                case "MG_B1":
                    equipmentCode = "16";
                    solenoidIDHex = "03";
                    break;
                case "MG_B2":
                    equipmentCode = "16";
                    solenoidIDHex = "04";
                    break;
                case "MG_B3":
                    equipmentCode = "16";
                    solenoidIDHex = "05";
                    break;
                case "MG_B4":
                    equipmentCode = "16";
                    solenoidIDHex = "06";
                    break;
                case "MG_B5":
                    equipmentCode = "16";
                    solenoidIDHex = "07";
                    break;
            }

            if (!string.IsNullOrEmpty(equipmentCode))
            {
                this.usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

                if (!syncFlags.ContainsKey(CommandType.ExerciseSolenoid))
                {
                    syncFlags.Add(CommandType.ExerciseSolenoid, true);
                }

                DCommand rs = dLevel.CreateCommand(KnownCommands.RS.ToString(), false);

                DParameter paramK0 = rs.requestParams["K0"];

                paramK0.Elements[1].Value = equipmentCode;
                paramK0.Elements[2].Value = solenoidIDHex;
                paramK0.Elements[3].Value = "00";
                paramK0.Elements[4].Value = "00";

                rs.requestParams["K0"] = paramK0;

                commandQueue.Add(new CommandQueueEntry(KnownCommands.RS, rs, false));

                eventRASRunning = new ManualResetEvent(true);
                if (duration > 0)
                {
                    timerUnitStateWatch = new Timer(this.RASCommandControlTimer, eventRASRunning, duration, 0);
                }
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExerciseSolenoid, commandQueue, null));

                eventQueueAdded.Set();
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseSolenoid, (uint)this.usErrorCode, true));
            }
        }

        /// <summary>
        /// Queues a single LG command. A synchronous call joins all blocks collected in logInfo
        /// into one byte array and returns it as the only element of a byte[][]; an asynchronous
        /// call returns null.
        /// </summary>
        protected override object ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true)
        {
            this.usErrorCode = 0;
            logInfo = new List<byte[]>();

            AutoResetEvent waitHandle = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.ExtractDeviceLog))
            {
                syncFlags.Add(CommandType.ExtractDeviceLog, blAsync);
            }

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
            commandQueue.Add(new CommandQueueEntry(KnownCommands.LG, dLevel.CreateCommand(KnownCommands.LG.ToString(), false), false));

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractDeviceLog, commandQueue, waitHandle));

            eventQueueAdded.Set();

            if (waitHandle != null)
            {
                waitHandle.WaitOne();
            }

            if (!blAsync)
            {
                return new List<byte[]>() { logInfo.SelectMany(b => b).ToArray() }.ToArray();
            }

            return null;
        }

        #endregion Supplementary commands
    }
}
