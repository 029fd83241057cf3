/*
 * Runs the GSR50 DLevel controller's supplementary operations: emptying and refilling cash units,
 * cancelling the current command, firmware upload, I/O port and bill-validator reads, motor and
 * solenoid exercises, log extraction and self audit. Most operations follow one pattern. They
 * reset shared result fields, build device commands through dLevel.CreateCommand, and add them as
 * one CommandExecutionEntry to configurationQueue under a lock. They then set eventQueueAdded. For
 * a synchronous call an AutoResetEvent travels with the entry and the method blocks on it; when
 * preconditions fail or nothing needs sending, CommandExecutedEvent is raised directly with the
 * current usErrorCode instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvaNia.Models.GSR50
{
    /// <summary>
    /// Controls a GSR50 in DLevel mode
    /// </summary>
    partial class GSR50DLevelController: DeviceControllerDLevelBase
    {
        #region Methods

        #region Public

        /// <summary>
        /// Queues one W1 command for each bill cash unit whose requested Count differs from the
        /// controller's own record in cashUnits. Units that are not bills, or whose Position is
        /// absent from cashUnits, are dropped. An entry is queued only when at least one W1 was
        /// built.
        /// </summary>
        protected override void EmptyUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (this.VerifyInitialConditionsForCommand(CommandType.EmptyUnit, false))
            {
                // Discarding bvInfo and starting a fresh processedNotes list keeps results of an
                // earlier operation from mixing into this one.
                this.bvInfo = null;
                this.processedNotes = new List<ProcessedNote>();
                this.usErrorCode = 0;
                var commands = new List<CommandQueueEntry>();
                // A null event marks the call as asynchronous. WaitOne below has no timeout, so a
                // synchronous call returns only once this event is signalled.
                System.Threading.AutoResetEvent sync = blAsync ? null : new System.Threading.AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    // Only the first call's blAsync is stored for this command type; later calls
                    // with a different value leave it unchanged because the key already exists.
                    this.syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }
                var billUnits = cus.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Bill)
                    && this.cashUnits.Select(u => u.Position).Contains(c.Position)).ToArray();
                for (int i = 0; i < billUnits.Length; i++)
                {
                    // First cannot fail here because the filter above kept only positions present
                    // in cashUnits; if several local units share a position, the earliest one is
                    // used.
                    var localUnit = this.cashUnits.First(c => c.Position == billUnits[i].Position);
                    if (localUnit.Count != billUnits[i].Count)
                    {
                        // The entry's Count is replaced by the difference before it is encoded,
                        // e.g. local 100 and requested 30 give 70, while requested 120 gives -20.
                        billUnits[i].Count = localUnit.Count - billUnits[i].Count;
                        var w1 = this.dLevel.CreateCommand(KnownCommands.W1.ToString());
                        // A5 is read into a local, filled by reference and assigned back, so
                        // requestParams holds the filled value whatever kind of type the parameter
                        // is.
                        var a5 = w1.requestParams["A5"];
                        FillParameterA5ForW1(billUnits[i], ref a5);
                        w1.requestParams["A5"] = a5;
                        commands.Add(new CommandQueueEntry(KnownCommands.W1, w1));
                    }
                }
                if (commands.Count > 0)
                {
                    // Every method here takes the same lock before touching configurationQueue;
                    // eventQueueAdded is set only after the entry is in the list.
                    lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, commands, sync));
                    this.eventQueueAdded.Set();
                    if (sync != null)
                    {
                        sync.WaitOne();
                    }
                }
                else
                {
                    // Every bill unit already matched, so nothing is sent and completion is
                    // reported at once with the usErrorCode of 0 set above.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)this.usErrorCode, blAsync));
                }
            }
            else
            {
                // Preconditions failed; the code reported is whatever usErrorCode holds after
                // VerifyInitialConditionsForCommand, since it is not reset on this path.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)this.usErrorCode, blAsync));
            }
        }
        /// <summary>
        /// Sends one S1 command for every unit passed, whatever its type or count, after refusing
        /// the call if any passed position is missing from cashUnits.
        /// </summary>
        protected override void RefillUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (this.VerifyInitialConditionsForCommand(CommandType.RefillUnit, false))
            {
                this.bvInfo = null;
                this.processedNotes = new List<ProcessedNote>();
                var removed = cus.Where(c => !this.cashUnits.Select(u => u.Position).Contains(c.Position)).ToArray();
                if ((null != removed) && (removed.Length > 0))
                {
                    // This throw comes after bvInfo and processedNotes were reset but before
                    // syncFlags or the queue are touched, and no CommandExecutedEvent is raised
                    // for it.
                    throw new Exception();//cash unit(s) were removed since last self audit. self audit must be performed on next cycle
                }
                this.usErrorCode = 0;
                var commands = new List<CommandQueueEntry>();
                System.Threading.AutoResetEvent sync = blAsync ? null : new System.Threading.AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.RefillUnit))
                {
                    this.syncFlags.Add(CommandType.RefillUnit, blAsync);
                }
                //deal with updates to note qty in cash unit
                for (int i = 0; i < cus.Length; i++)
                {
                    var s1 = this.dLevel.CreateCommand(KnownCommands.S1.ToString());
                    var a5 = s1.requestParams["A5"];
                    FillParameterA5ForS1(cus[i], ref a5);
                    s1.requestParams["A5"] = a5;
                    commands.Add(new CommandQueueEntry(KnownCommands.S1, s1));
                }
                // The entry is queued even when cus is empty, in which case it carries no
                // commands.
                lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.RefillUnit, commands, sync));
                this.eventQueueAdded.Set();
                if (sync != null)
                {
                    sync.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)this.usErrorCode, blAsync));
            }
        }
        /// <summary>
        /// A cancel is accepted only while kcIssued is one of the listed commands. Any other value
        /// sets error 18944 and reports it through both ErrorOccurredEvent and
        /// CommandExecutedEvent.
        /// </summary>
        protected override void CancelLastCommand()
        {
            switch (this.kcIssued)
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
                    // Cancel is always registered as asynchronous; no sync event is created on
                    // this path.
                    if (!this.syncFlags.ContainsKey(CommandType.CancelLastCommand))
                    {
                        this.syncFlags.Add(CommandType.CancelLastCommand, true);
                    }
                    //put cancel command ahead of the queue
                    var commands = new List<CommandQueueEntry>();
                    commands.Add(new CommandQueueEntry(KnownCommands.PN, this.dLevel.CreateCommand(KnownCommands.HT.ToString())));
                    // Inserting at index 0 places the cancel entry ahead of everything already
                    // waiting in configurationQueue.
                    lock (configurationQueue) this.configurationQueue.Insert(0, new CommandExecutionEntry(CommandType.CancelLastCommand, commands));
                    // This path sets eventCommandExecuted, not eventQueueAdded as the other
                    // methods do.
                    this.eventCommandExecuted.Set();
                    break;
                default:
                    this.usErrorCode = 18944;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, string.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)this.usErrorCode, true));
                    break;
            }
        }
        /// <summary>
        /// Starts an upload directly, without the command queue, when GetFirmwareFilesToUpdate
        /// finds files for the current deviceState in the folder and eventCommandExecuted exists.
        /// The state watch timer is stopped first, and FWUploadStart is raised before
        /// StartFWUpload.
        /// </summary>
        protected override void UpdateFirmware(string strFirmwareFolder)
        {
            bool blUpdatable = GetFirmwareFilesToUpdate(this.deviceState, strFirmwareFolder);
            if (blUpdatable && (null != this.eventCommandExecuted))
            {
                if (!this.syncFlags.ContainsKey(CommandType.UpdateFirmware))
                {
                    this.syncFlags.Add(CommandType.UpdateFirmware, true);
                }
                this.executingCommand = CommandType.UpdateFirmware;
                StopStateWatchTimer();
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));
                StartFWUpload();
            }
            else
            {
                // usErrorCode is not reset in this method, so the completion carries whatever
                // value is current.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)this.usErrorCode, false));
            }
        }
        /// <summary>
        /// Queues a single ST command and returns ioPortReading. A synchronous call returns after
        /// the entry's event is signalled; an asynchronous call returns at once, so the result can
        /// still be the null set below.
        /// </summary>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            this.usErrorCode = 0;
            this.bvInfo = new List<byte[]>();
            this.ioPortReading = null;
            System.Threading.AutoResetEvent sync = blAsync ? null : new System.Threading.AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.GetIOPort))
            {
                this.syncFlags.Add(CommandType.GetIOPort, blAsync);
            }
            var commands = new List<CommandQueueEntry>();
            commands.Add(new CommandQueueEntry(KnownCommands.ST, this.dLevel.CreateCommand(KnownCommands.ST.ToString())));
            lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.GetIOPort, commands, sync));
            this.eventQueueAdded.Set();
            if (sync != null)
            {
                sync.WaitOne();
            }
            return this.ioPortReading;
        }
        /// <summary>
        /// Initiates extraction of Bill Validator transaction data
        /// </summary>
        internal override void GetBVInfo()
        {
            // Resetting bvInfo to an empty list and uiBVBlockNumber to 0 makes collection restart
            // from the first block. No sync event or syncFlags entry is used, so this is always
            // asynchronous.
            this.usErrorCode = 0;
            this.bvInfo = new List<byte[]>();
            this.uiBVBlockNumber = 0;
            var commands = new List<CommandQueueEntry>();
            commands.Add(new CommandQueueEntry(KnownCommands.SB, this.dLevel.CreateCommand(KnownCommands.SB.ToString())));
            lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractTransactions, commands));
            this.eventQueueAdded.Set();
        }
        /// <summary>
        /// Maps motorCode to three two-digit fields of the K0 parameter of an RS command. For
        /// example "CM1" with a direction value of 1 gives "15", "41", "01", "00". "DCM" carries
        /// the direction in the second field instead and leaves the third at "00".
        /// </summary>
        protected override void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration)
        {
            this.bvInfo = null;
            string unitA = string.Empty;
            string unitB = "00";
            string unitA5 = "00";
            switch (motorCode)
            {
                case "DCM":
                    unitA = "14";
                    // The D2 format pads to at least two digits, so a direction value of 1 becomes
                    // "01".
                    unitB = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "TPM":
                    unitA = "15";
                    unitB = "01";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "TMM":
                    unitA = "15";
                    unitB = "02";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "TSM":
                    unitA = "15";
                    unitB = "03";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "CM1":
                    unitA = "15";
                    unitB = "41";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "CM2":
                    unitA = "15";
                    unitB = "51";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "BM1":
                    unitA = "15";
                    unitB = "61";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
                case "BM2":
                    unitA = "15";
                    unitB = "71";
                    unitA5 = string.Format("{0:D2}", (int)rotationDir);
                    break;
            }
            // Every case sets unitA to a non-empty value, so it is empty only when motorCode
            // matched no case. That includes null, which then reports completion without sending
            // anything.
            if (!string.IsNullOrEmpty(unitA))
            {
                this.usErrorCode = 0;
                var commands = new List<CommandQueueEntry>();
                if (!this.syncFlags.ContainsKey(CommandType.ExerciseMotor))
                {
                    this.syncFlags.Add(CommandType.ExerciseMotor, true);
                }
                var rs = this.dLevel.CreateCommand(KnownCommands.RS.ToString());
                var k0 = rs.requestParams["K0"];
                // Element 0 of K0 is left as CreateCommand produced it; only elements 1 to 4 are
                // set.
                k0.Elements[1].Value = unitA;
                k0.Elements[2].Value = unitB;
                k0.Elements[3].Value = unitA5;
                k0.Elements[4].Value = "00";
                rs.requestParams["K0"] = k0;
                commands.Add(new CommandQueueEntry(KnownCommands.RS, rs));
                // The ManualResetEvent starts signalled and is handed to RASCommandControlTimer as
                // its state object.
                this.eventRASRunning = new System.Threading.ManualResetEvent(true);
                if (duration > 0)
                {
                    // A period of 0 makes this a one-shot timer that fires duration milliseconds
                    // after creation. A duration of 0 or less creates no timer. The new timer
                    // replaces whatever timerUnitStateWatch held.
                    this.timerUnitStateWatch = new System.Threading.Timer(RASCommandControlTimer, this.eventRASRunning, duration, 0);
                }
                lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.ExerciseMotor, commands));
                this.eventQueueAdded.Set();
            }
            else
            {
                // Unknown motor code: completion is reported as asynchronous with the current,
                // unreset usErrorCode.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseMotor, (uint)this.usErrorCode, true));
            }
        }
        /// <summary>
        /// Works like ExerciseMotor but with no direction: every known solenoid code gives first
        /// field "16" and a code-specific second field, with the last two fields at "00". For
        /// example "CMG2" gives "16", "51", "00", "00".
        /// </summary>
        protected override void ExerciseSolenoid(string solenoidCode, long duration)
        {
            this.bvInfo = null;
            string unitA = string.Empty;
            string unitB = "00";
            switch (solenoidCode)
            {
                case "TBMG":
                    unitA = "16";
                    unitB = "01";
                    break;
                case "TSMG":
                    unitA = "16";
                    unitB = "02";
                    break;
                case "TAGMG":
                    unitA = "16";
                    unitB = "03";
                    break;
                case "TBGMG":
                    unitA = "16";
                    unitB = "04";
                    break;
                case "RAGMG1":
                    unitA = "16";
                    unitB = "11";
                    break;
                case "RBGMG1":
                    unitA = "16";
                    unitB = "12";
                    break;
                case "RCGMG1":
                    unitA = "16";
                    unitB = "13";
                    break;
                case "RAGMG2":
                    unitA = "16";
                    unitB = "21";
                    break;
                case "RBGMG2":
                    unitA = "16";
                    unitB = "22";
                    break;
                case "RCGMG2":
                    unitA = "16";
                    unitB = "23";
                    break;
                case "RAGMG3":
                    unitA = "16";
                    unitB = "31";
                    break;
                case "RBGMG3":
                    unitA = "16";
                    unitB = "32";
                    break;
                case "RCGMG3":
                    unitA = "16";
                    unitB = "33";
                    break;
                case "CMG1":
                    unitA = "16";
                    unitB = "41";
                    break;
                case "CMG2":
                    unitA = "16";
                    unitB = "51";
                    break;
                case "BGMG1":
                    unitA = "16";
                    unitB = "61";
                    break;
                case "BGMG2":
                    unitA = "16";
                    unitB = "71";
                    break;
                case "EMG1":
                    unitA = "16";
                    unitB = "81";
                    break;
                case "1MG2":
                    unitA = "16";
                    unitB = "91";
                    break;
            }
            // unitA is empty only when solenoidCode matched no case.
            if (!string.IsNullOrEmpty(unitA))
            {
                this.usErrorCode = 0;
                var commands = new List<CommandQueueEntry>();
                if (!this.syncFlags.ContainsKey(CommandType.ExerciseSolenoid))
                {
                    this.syncFlags.Add(CommandType.ExerciseSolenoid, true);
                }
                var rs = this.dLevel.CreateCommand(KnownCommands.RS.ToString());
                var k0 = rs.requestParams["K0"];
                k0.Elements[1].Value = unitA;
                k0.Elements[2].Value = unitB;
                k0.Elements[3].Value = "00";
                k0.Elements[4].Value = "00";
                rs.requestParams["K0"] = k0;
                commands.Add(new CommandQueueEntry(KnownCommands.RS, rs));
                this.eventRASRunning = new System.Threading.ManualResetEvent(true);
                if (duration > 0)
                {
                    this.timerUnitStateWatch = new System.Threading.Timer(RASCommandControlTimer, this.eventRASRunning, duration, 0);
                }
                lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.ExerciseSolenoid, commands));
                this.eventQueueAdded.Set();
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseSolenoid, (uint)this.usErrorCode, true));
            }
        }
        /// <summary>
        /// Queues an LG command after resetting eventLogReceived, logInfo and strLogError, and
        /// stores blPreserveFile in a field.
        /// </summary>
        protected override object ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true)
        {
            this.usErrorCode = 0;
            this.eventLogReceived.Reset();
            this.logInfo = new List<byte[]>();
            this.blPreserveFile = blPreserveFile;
            this.strLogError = string.Empty;
            System.Threading.AutoResetEvent sync = blAsync ? null : new System.Threading.AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.ExtractDeviceLog))
            {
                this.syncFlags.Add(CommandType.ExtractDeviceLog, blAsync);
            }
            var commands = new List<CommandQueueEntry>();
            commands.Add(new CommandQueueEntry(KnownCommands.LG, this.dLevel.CreateCommand(KnownCommands.LG.ToString())));
            lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractDeviceLog, commands, sync));
            this.eventQueueAdded.Set();
            if (sync != null)
            {
                sync.WaitOne();
            }

            if (!blAsync)
            {
                // The received blocks are joined in order into one byte array and returned as a
                // one-element byte[][]. For example, blocks of 3 and 5 bytes give a single 8-byte
                // array. With no blocks received the single array is empty.
                return new List<byte[]> { this.logInfo.SelectMany(b => b).ToArray() }.ToArray();
            }

            // An asynchronous call always returns null.
            return null;
        }
        /// <summary>
        /// Queues a WC command whose A2 parameter is filled from the cash unit at srcPos. First
        /// throws InvalidOperationException if srcPos is not in cashUnits. cashUnitsDispensed and
        /// dispensedNotes are cleared before the precondition check, so they are emptied even when
        /// the audit is refused.
        /// </summary>
        protected override void SelfAudit(CashUnitPosition srcPos, CashUnitPosition dstPos, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {
            this.cashUnitsDispensed.Clear();
            this.dispensedNotes.Clear();
            if (this.VerifyInitialConditionsForCommand(CommandType.SelfAudit, false))
            {
                var commands = new List<CommandQueueEntry>();
                this.processedNotes = new List<ProcessedNote>();
                this.usErrorCode = 0;
                System.Threading.AutoResetEvent sync = blAsync ? null : new System.Threading.AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.SelfAudit))
                {
                    this.syncFlags.Add(CommandType.SelfAudit, blAsync);
                }
                var wc = this.dLevel.CreateCommand(KnownCommands.WC.ToString());
                var a2 = wc.requestParams["A2"];
                FillParameterA2(this.cashUnits.First(c => c.Position == srcPos), ref a2);
                commands.Add(new CommandQueueEntry(KnownCommands.WC, wc));
                // The entry is kept in cmdSelfAuditEntry, and the queued entry receives its own
                // copy of the command list while sharing the same FinishedEvent. Changes to the
                // queued list therefore do not alter the stored one.
                this.cmdSelfAuditEntry = new CommandExecutionEntry(CommandType.SelfAudit, commands, sync);
                lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(this.cmdSelfAuditEntry.CommandType, new List<CommandQueueEntry>(this.cmdSelfAuditEntry.Queue), this.cmdSelfAuditEntry.FinishedEvent));
                this.eventQueueAdded.Set();
                if (sync != null)
                {
                    sync.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)this.usErrorCode, blAsync));
            }
        }
        /// <summary>
        /// Neither shutter method raises CommandExecutedEvent, so a caller waiting for completion
        /// of a shutter operation receives none from here.
        /// </summary>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            //do nothing for DLevel controller
        }
        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            //do nothing for DLevel controller
        }
        #endregion

        #region Assist

        /// <summary>
        /// True only when the unit's position is currently listed in refreshingPositions.
        /// </summary>
        private bool ValidateCashUnitForRefresh(CashUnit c) { return this.refreshingPositions.Contains(c.Position); }
        private bool ValidateSensorForMaintenance(SensorInfo s)
        {
            // True when the sensor's maintenance level has reached the threshold converted to
            // ushort; a threshold of 80 and a level of 80 pass, and 79 does not.
            var status = s.MaintenanceLevelValue;
            var threshold = ((ushort)this.unitSettings.SensorMaintenanceThreshold);
            return status >= threshold;
        }
        /// <summary>
        /// True for positions not listed in presentUnits.
        /// </summary>
        private bool ValidateCashUnitPosition(CashUnitPosition p) { return !this.presentUnits.Contains(p); }
        private bool ValidateNoteDestination(ProcessedNote n)
        {
            // A note passes only when its destination is accepted and is not ExitSlot, even if
            // ExitSlot appears in acceptedDestinations.
            return (this.acceptedDestinations.Contains(n.Destination) && n.Destination != NoteLocation.ExitSlot);
        }        
        #endregion

        #endregion
    }
}
