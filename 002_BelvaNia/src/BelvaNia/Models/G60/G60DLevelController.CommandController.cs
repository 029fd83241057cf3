/*
 * Routes controller commands to device-specific methods and runs one worker thread that sends
 * queued DLevel commands to the device one at a time. ExecuteCommand reads cmdArgs by position and
 * casts each element to the type the chosen command needs. StartMainControlThread creates the
 * shared ManualResetEvents, the logger and the worker. MainControlThread then waits on exit,
 * command-executed, queue-added and heartbeat signals, takes the next command from
 * configurationQueue under its lock, and hands it to SendDLevelCommad, which fills, logs and sends
 * it. StopMainControlThread signals the worker to exit, waits for it and releases the shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows;
using DLib;
using System.Windows.Threading;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Controller class which uses DLevel to interface with the G60 cash recycler
    /// </summary>
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region Delegates

        /// <summary>
        /// Executes the G60 command logic
        /// </summary>
        /// <param name="cmdType">The command to execute</param>
        /// <param name="blAsync">
        /// Determines whether execution is asynchronous or not
        /// </param>
        /// <param name="cmdArgs">
        /// (optional) Command-specific parameters. Ignored for unsupported commands.
        /// </param>
        /// <returns>Result of query</returns>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            // Only the query-style cases assign retVal, so action commands and unlisted command
            // types return null.
            object retVal = null;

            // Arguments are cast straight from cmdArgs, so a null array throws
            // NullReferenceException and an element of the wrong runtime type throws
            // InvalidCastException.
            switch(cmdType)
            {
                case CommandType.Connect:
                    Connect(blAsync);
                    break;
                case CommandType.Disconnect:
                    Disconnect(blAsync);
                    break;
                case CommandType.Reconnect:
                    Reconnect(blAsync);
                    break;
                case CommandType.GetState:
                    retVal = GetDeviceState(blAsync);
                    break;
                case CommandType.GetDeviceCashUnits:
                    retVal = GetDeviceCashUnits(blAsync);
                    break;
                case CommandType.SetDeviceCashUnits:
                    // cmdArgs[0] must already be a CashUnit array.
                    SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.GetIOPort:
                    retVal = GetIOPortReading(blAsync);
                    break;
                case CommandType.AcceptCash:
                    // cmdArgs[0] is a boxed bool passed as the first AcceptCash argument.
                    retVal = AcceptCash((bool)cmdArgs[0], blAsync);
                    break;
                case CommandType.RollbackAcceptCash:
                    RollbackAcceptCash(blAsync);
                    break;
                case CommandType.ScanMedia:
                    // ScanMedia receives only the string, so blAsync has no effect on this
                    // command.
                    ScanMedia((string)cmdArgs[0]);
                    break;
                case CommandType.SetAcceptedNotes:
                    SetAcceptedNotes((Currency[])cmdArgs[0], blAsync);
                    break;
                case CommandType.DispenseCash:
                    // Two argument shapes are accepted: a NoteDenominationAmount array with a bool
                    // in cmdArgs[1], or a currency string with an amount in cmdArgs[1].
                    // GetType().Equals needs an exact type match. If neither shape matches, or
                    // cmdArgs is null, nothing is dispensed and null is returned.
                    if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                        retVal = DispenseCash((NoteDenominationAmount[])cmdArgs[0], (bool)cmdArgs[1], true, blAsync);
                    else if(cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(string)))
                    {
                        // Wraps the single currency and amount in a one-element array. For
                        // example, ("EUR", 50) becomes one entry with Currency "EUR" and Amount
                        // 50. Convert.ToUInt32 accepts any convertible value and throws
                        // OverflowException for a negative amount.
                        NoteDenominationAmount[] noteDenominationAmount = new NoteDenominationAmount[]
                        {
                            new NoteDenominationAmount()
                            {
                                Currency = (string)cmdArgs[0],
                                Amount = Convert.ToUInt32(cmdArgs[1])
                            }
                        };
                        // In the string form, the second DispenseCash argument is always true.
                        retVal = DispenseCash(noteDenominationAmount, true, true, blAsync);
                    }
                    break;
                case CommandType.EmptyUnit:
                    // Without a CashUnit array, the call falls back to emptying stackers only.
                    if(cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(CashUnit[])))
                        EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                    else
                        EmptyUnit(blAsync, false, PurgeMode.StackersOnly);
                    break;
                case CommandType.RefillUnit:
                    RefillUnit((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.ResetUnit:
                    ResetDevice((ResetType)cmdArgs[0], blAsync);
                    break;
                case CommandType.CancelLastCommand:
                    CancelLastCommand();
                    break;
                case CommandType.SetEncryptionKey:
                    SetEncryptionKey((byte[])cmdArgs[0]);
                    break;
                case CommandType.ExtractTransactions:
                    // ExtractTransactions is handled by GetBVInfo, and nothing is returned to the
                    // caller.
                    GetBVInfo();
                    break;
                case CommandType.GetP6NoteImages:
                    GetP6NoteImages((P6SignatureLevel[])cmdArgs[0]);
                    break;
                case CommandType.GetNoteSignature:
                    // cmdArgs[1] must be a boxed ushort. Unboxing a boxed int as ushort throws
                    // InvalidCastException, so callers must pass the exact type.
                    retVal = GetNoteSignature((NoteCategory)cmdArgs[0], (ushort)cmdArgs[1], blAsync);
                    break;
                case CommandType.UpdateFirmware:
                    // The firmware path is read from the second element of cmdArgs, not the first.
                    UpdateFirmware((string)cmdArgs[1]);
                    break;
                case CommandType.OpenShutter:
                    OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;
                case CommandType.CloseShutter:
                    CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;
                case CommandType.ExerciseMotor:
                    // cmdArgs[2] must be a boxed long; a boxed int fails to unbox here.
                    ExerciseMotor((string)cmdArgs[0], (RotationDirection)cmdArgs[1], (long)cmdArgs[2]);
                    break;
                case CommandType.ExerciseSolenoid:
                    ExerciseSolenoid((string)cmdArgs[0], (long)cmdArgs[1]);
                    break;
                case CommandType.ExtractDeviceLog:
                    retVal = ExtractDeviceLog((bool)cmdArgs[0], blAsync);
                    break;
                case CommandType.ArchiveLogs:
                    ArchiveControllerLogs((string)cmdArgs[0], (string)cmdArgs[1]);
                    break;
                case CommandType.ClearLogs:
                    // The logger is disposed before ClearControllerLogs runs with the
                    // G60BinaryLog*.dat pattern, so no logger holds the files being cleared.
                    if (logger != null)
                    {
                        logger.Dispose();
                        logger = null;
                    }

                    ClearControllerLogs((string)cmdArgs[0], "G60BinaryLog*.dat");

                    // Recreates the logger with the startup settings: file G60BinaryLog.dat, size
                    // argument 4 * 1024 * 1024 = 4,194,304, and the configured day limit.
                    if (logger == null) logger = new Logger();
                    if (!logger.Initialized)
                        logger.InitializeLogger("G60BinaryLog.dat", 4 * 1024 * 1024,
                                                unitSettings.LimitLogDay);
                    break;
            }

            return retVal;
        }

        #endregion Delegates

        #region Command Controller

        /// <summary>
        /// Manager of command execution
        /// </summary>
        private void StartMainControlThread()
        {
            // Uses the same logger settings as the ClearLogs branch, so logging continues into the
            // same file name.
            if (logger == null) logger = new Logger();
            if (!logger.Initialized)
                logger.InitializeLogger("G60BinaryLog.dat", 4 * 1024 * 1024,
                                        unitSettings.LimitLogDay);

            // Each event is created only when null, so a repeated start keeps the handles a
            // running worker already waits on. New events start unsignaled.
            if(eventExecutingCommand == null)
                eventExecutingCommand = new ManualResetEvent(false);
            if (eventExitMainThread == null)
                eventExitMainThread = new ManualResetEvent(false);
            if (eventMainThreadExited == null)
                eventMainThreadExited = new ManualResetEvent(false);
            if(eventQueueAdded == null)
                eventQueueAdded = new ManualResetEvent(false);
            if (eventCommandExecuted == null)
                eventCommandExecuted = new ManualResetEvent(false);
            if (eventErrorExecuting == null)
                eventErrorExecuting = new ManualResetEvent(false);
            if (eventHeartbeat == null)
                eventHeartbeat = new ManualResetEvent(false);

            // A second start leaves an existing worker in place, so at most one worker thread is
            // started here.
            if (threadMainControl == null)
            {
                threadMainControl = new Thread(MainControlThread);
                threadMainControl.Start();
            }

            // The event field is passed by ref so the timer helper can assign or use the field
            // itself.
            StartLogExtractionTimer(ref eventExtractingMaintenanceLogs);
        }

        /// <summary>
        /// Ends main control thread and frees its references
        /// </summary>
        private void StopMainControlThread()
        {
            // Log extraction is stopped first, before the worker and its events are torn down.
            StopLogExtractionTimer(ref eventExtractingMaintenanceLogs);

            // Skipped when the controller was never started. Otherwise it sets the exit event,
            // waits for the worker to report that its loop ended, and joins the thread before
            // dropping the exit handle.
            if(eventMainThreadExited != null)
            {
                eventExitMainThread.Set();
                eventMainThreadExited.WaitOne();
                threadMainControl.Join();
                eventExitMainThread = null;
            }

            // The remaining events are nulled so the next StartMainControlThread creates fresh
            // unsignaled ones.
            eventExecutingCommand = null;
            eventMainThreadExited = null;
            eventQueueAdded = null;
            eventCommandExecuted = null;
            eventErrorExecuting = null;
            eventHeartbeat = null;

            threadMainControl = null;
            // Pending configurations are discarded under the same lock the worker uses.
            lock (configurationQueue) configurationQueue.Clear();

            if(logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }

        /// <summary>
        /// Controls the sequence of command execution
        /// </summary>
        private void MainControlThread()
        {
            // Array order sets priority, because WaitAny returns the lowest signaled index. Exit
            // therefore wins over command-executed, which wins over queue-added, which wins over
            // heartbeat.
            WaitHandle[] handles = { eventExitMainThread, eventCommandExecuted, eventQueueAdded, eventHeartbeat };

            int intHandleSignaled = -1;
            bool blExit = false;
            CommandQueueEntry cqe = null;
            // WaitAny without a timeout always returns an index of 0 or more, so the loop ends
            // only through the exit case.
            while(!blExit && (intHandleSignaled = WaitHandle.WaitAny(handles)) >= 0)
            {
                switch(intHandleSignaled)
                {
                    case 0:
                        blExit = true;
                        break;
                    case 1:
                        // Case 1 means the previous command finished. Manual-reset events stay
                        // signaled until they are reset explicitly.
                        eventCommandExecuted.Reset();

                        // After an error, the head configuration is dropped with all its remaining
                        // commands if its type flags overlap a command that is executing.
                        if(eventErrorExecuting.WaitOne(0))
                        {
                            eventErrorExecuting.Reset();

                            lock (configurationQueue)
                            if (configurationQueue.Count > 0 && (configurationQueue.ElementAt(0).CommandType & executingCommand) > 0)
                                configurationQueue.RemoveAt(0);
                        }

                        // Whether or not there was an error, the worker then moves on to the next
                        // queued command.
                        cqe = null;
                        lock (configurationQueue)
                        if(configurationQueue.Count > 0)
                        {
                            eventExecutingCommand.Set();
                            
                            // Each configuration entry carries a command type flag, its own
                            // sub-queue of DLevel commands and an optional finished event.
                            CommandExecutionEntry cee = configurationQueue.ElementAt(0);

                            // Flags accumulate bitwise in executingCommand; this loop only adds
                            // them and never clears them.
                            executingCommand |= cee.CommandType;

                            // One finished event is registered per command type, and the first one
                            // registered is kept.
                            if (cee.FinishedEvent != null && !finishedEvents.ContainsKey(cee.CommandType))
                                finishedEvents.Add(cee.CommandType, cee.FinishedEvent);

                            cqe = cee.Queue.Count > 0 ? cee.Queue.ElementAt(0) : null;

                            if (cee.Queue.Count > 0) 
                                cee.Queue.RemoveAt(0);

                            // The head is replaced by an entry holding the remaining sub-queue and
                            // a null finished event, since the event is already registered.
                            // Example: a sub-queue of 3 leaves 2 after this pop; after the third
                            // pop the entry is removed.
                            if (cee.Queue.Count > 0)
                                configurationQueue[0] = new CommandExecutionEntry(cee.CommandType, cee.Queue, null);
                            else
                                configurationQueue.RemoveAt(0);

                            if (cqe != null)
                            {
                                // An HT command removes every queued configuration that overlaps
                                // the executing flags outside the head's own type. Example: with
                                // executingCommand = A|B and a head of type A, entries of type B
                                // are removed.
                                if(cqe.CommandCode.Equals(KnownCommands.HT))
                                    configurationQueue.RemoveAll(c => (c.CommandType & executingCommand & ~cee.CommandType) != 0);
                            }
                            else if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == CommandType.None)
                            {
                                // Nothing was popped, no new entries are pending and nothing is
                                // executing, so the busy flag and the suspend event set by
                                // SendDLevelCommad are cleared.
                                eventExecutingCommand.Reset();
                                eventSuspendTimer.Reset();
                            }
                        }
                        else
                        {
                            // With an empty queue the worker is marked idle; the suspend event is
                            // cleared only if no new work arrived and nothing is executing.
                            eventExecutingCommand.Reset();
                            if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == CommandType.None)
                            {
                                eventSuspendTimer.Reset();
                            }
                        }
                        // The command is sent outside the lock, so other threads can keep
                        // appending to configurationQueue during the DLevel call.
                        if (cqe != null) SendDLevelCommad(cqe);
                        break;
                    case 2:
                        // Case 2 starts a command only when none is executing; otherwise the new
                        // entry waits until case 1 picks it up.
                        eventQueueAdded.Reset();

                        cqe = null;
                        lock (configurationQueue)
                        if(!eventExecutingCommand.WaitOne(0) && configurationQueue.Count > 0)
                        {
                            // Marks the worker busy before the head entry is taken, mirroring case
                            // 1.
                            eventExecutingCommand.Set();

                            CommandExecutionEntry cee = configurationQueue.ElementAt(0);

                            executingCommand |= cee.CommandType;

                            if (cee.FinishedEvent != null && !finishedEvents.ContainsKey(cee.CommandType))
                                finishedEvents.Add(cee.CommandType, cee.FinishedEvent);

                            cqe = cee.Queue.Count > 0 ?cee.Queue.ElementAt(0) : null;

                            if (cee.Queue.Count > 0)
                                cee.Queue.RemoveAt(0);

                            if (cee.Queue.Count > 0)
                                configurationQueue[0] = new CommandExecutionEntry(cee.CommandType, cee.Queue, null);
                            else
                                configurationQueue.RemoveAt(0);

                            if (cqe != null)
                            {
                                // sent below, outside the lock
                            }
                            else if(!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == CommandType.None)
                            {
                                eventExecutingCommand.Reset();
                                eventSuspendTimer.Reset();
                            }
                        }
                        // As in case 1, the send happens after the lock is released.
                        if (cqe != null) SendDLevelCommad(cqe);
                        break;
                    case 3:
                        // The heartbeat command is sent only while idle, and it marks the worker
                        // busy so queued work is not started on top of it.
                        eventHeartbeat.Reset();

                        if(!eventExecutingCommand.WaitOne(0) && cqeHeartbeat != null)
                        {
                            eventExecutingCommand.Set();
                            SendDLevelCommad(cqeHeartbeat);
                        }
                        break;
                    default:
                        break;
                }
            }

            // Unblocks StopMainControlThread, which waits on this event before joining the thread.
            eventMainThreadExited.Set();
        }

        /// <summary>
        /// Sends the command to the DLevel executor
        /// </summary>
        /// <param name="commandToSend">The queued command to send</param>
        private void SendDLevelCommad(CommandQueueEntry commandToSend)
        {
            DCommand command = commandToSend.Command;

            // Only SI commands marked RequiresFilling, and only while Connect is among the
            // executing flags, get their A0 parameter filled at send time.
            if (commandToSend.RequiresFilling && (executingCommand & CommandType.Connect) > 0)
            {
                switch (commandToSend.CommandCode)
                {
                    case KnownCommands.SI:
                        // The A0 parameter is read, filled by FillParameterA0 with true, and
                        // stored back under the same key.
                        DParameter param = command.requestParams["A0"];
                        FillParameterA0(true, ref param);
                        command.requestParams["A0"] = param;
                        break;
                }
            }

            // kcIssued records the code of the most recently sent command.
            kcIssued = commandToSend.CommandCode;

            if (timerUnitStateWatch != null)
                eventSuspendTimer.Set();

            // Cleared before sending so that only the completion of this command signals the
            // worker again.
            eventCommandExecuted.Reset();

            // Ignorable commands are not logged. For every other command, each parameter is logged
            // as the first two ASCII characters of its name, a 4-byte length in platform byte
            // order, then its bytes. Example: A0 with 3 bytes gives 'A','0',03 00 00 00 on
            // little-endian, then the 3 bytes, 9 bytes in all.
            if (!command.IsIgnorable)
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd, command.Name,
                                                command.requestParams.SelectMany(r =>
                                                                                 Encoding.ASCII.GetBytes(r.Value.Name.Substring(0, 2)).Concat(
                                                                                 BitConverter.GetBytes(r.Value.ToBytes().Length))
                                                                                 .Concat(r.Value.ToBytes())
                                                                                 ).ToArray()));

            dLevel.Send(command, 0, null);
        }

        #endregion Command Controller

        #region Event Handlers

        private void dLevel_ProgressReceived(object sender, ProgressReceivedEventArgs e)
        {
            // Each progress event is handled on its own new thread so the DLevel callback returns
            // at once, but handling order across events is not guaranteed.
            new Thread(new ThreadStart(() => ProcessProgressReceivedEvent(e))).Start();
        }

        private void dLevel_ErrorOccurred(object sender, DLib.ErrorOccurredEventArgs e)
        {
            // Errors are marshalled to the dispatcher with Invoke, which blocks the DLevel
            // callback until ProcessErrorOccurredEvent finishes.
            disp.Invoke(new Action(() => ProcessErrorOccurredEvent(e)));
        }

        private void dLevel_CommandExecuted(object sender, CommandCompletedEventArgs e)
        {
            // Completion events are handled on new threads, like progress events, so the DLevel
            // callback returns at once.
            new Thread(new ThreadStart(() => ProcessCommandExecutedEvent(e))).Start();
        }

        #endregion Event Handlers
    }
}
