/*
 * Routes generic device commands to per-operation methods and runs a background control thread
 * that sends queued D-level commands to the device through dLevel. ExecuteCommand unpacks
 * positional cmdArgs for each CommandType and reports any failure through the error and
 * command-executed events instead of throwing. StartMainControlThread must run before queued work
 * is processed, because it creates the logger, the ManualResetEvents and the thread that
 * MainControlThread waits on. The thread shares configurationQueue (locked), the executingCommand
 * flags and finishedEvents with the rest of the class, and uses eventExecutingCommand to keep at
 * most one queued or heartbeat command outstanding from its own loop. Driver callbacks hand
 * progress and completion to new threads and errors to disp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DLib;
using Microsoft.PointOfService;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Serializes replacing or disposing logger in the ClearLogs branch against LogData calls
        /// in SendDLevelCommad, which may run on other threads.
        /// </summary>
        private readonly object loggerLock = new object();

        /// <summary>
        /// Each case casts cmdArgs by position, so a missing, null or wrongly typed argument throws
        /// inside the try and is reported through the events, and the caller then gets null.
        /// </summary>
        public override object ExecuteCommand(CommandType cmdType, Boolean blAsync = true, object[] cmdArgs = null)
        {
            // Stays null for commands that return nothing and for any cmdType with no matching
            // case, since the switch has no default.
            object objResult = null;

            try
            {

                switch (cmdType)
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
                        objResult = GetDeviceState(blAsync);
                        break;

                    case CommandType.GetDeviceCashUnits:
                        objResult = GetDeviceCashUnits(blAsync);
                        break;

                    case CommandType.SetDeviceCashUnits:
                        // Needs cmdArgs[0] to be a CashUnit[]; null cmdArgs throws a
                        // NullReferenceException that the catch below turns into an error event.
                        SetDeviceCashUnits((CashUnit[])(cmdArgs[0]), blAsync);
                        break;

                    case CommandType.GetIOPort:
                        objResult = GetIOPortReading(blAsync);
                        break;

                    case CommandType.AcceptCash:
                        // Unboxing needs a boxed bool in cmdArgs[0]; any other boxed type throws
                        // InvalidCastException.
                        objResult = AcceptCash((Boolean)(cmdArgs[0]), blAsync);
                        break;

                    case CommandType.RollbackAcceptCash:
                        RollbackAcceptCash(blAsync);
                        break;

                    case CommandType.ScanMedia:
                        // ScanMedia takes no blAsync, so the async flag is ignored for this
                        // command.
                        ScanMedia((String)(cmdArgs[0]));
                        break;

                    case CommandType.SetAcceptedNotes:
                        SetAcceptedNotes((Currency[])(cmdArgs[0]), blAsync);
                        break;

                    case CommandType.DispenseCash:
                        // Two argument shapes are accepted: a NoteDenominationAmount[] with a bool
                        // in cmdArgs[1], or a currency string with an amount. The type test is an
                        // exact match, so any other shape, or null cmdArgs, falls through with no
                        // dispatch and objResult stays null.
                        if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                        {
                            objResult = DispenseCash((NoteDenominationAmount[])(cmdArgs[0]), (Boolean)cmdArgs[1], true, blAsync);
                        }
                        else if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(String)))
                        {
                            // Wraps the string form into a one-element array; for example cmdArgs
                            // { "USD", 20 } gives one entry with Currency "USD" and Amount 20.
                            // Convert.ToUInt32 also accepts numeric strings, and a negative value
                            // throws OverflowException, which the catch reports.
                            NoteDenominationAmount[] ndaDispense = { new NoteDenominationAmount()
                            {
                                Currency = (String)cmdArgs[0],
                                Amount = Convert.ToUInt32(cmdArgs[1]),
                            }};
                            // The string form always passes true as the second argument, whereas
                            // the array form takes it from cmdArgs[1].
                            objResult = DispenseCash(ndaDispense, true, true, blAsync);
                        }
                        break;

                    case CommandType.EmptyUnit:
                        // Without a CashUnit[] in cmdArgs[0], including when cmdArgs is null, this
                        // falls back to emptying with PurgeMode.StackersOnly.
                        if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(CashUnit[])))
                        {
                            EmptyUnit((CashUnit[])(cmdArgs[0]), blAsync);
                        }
                        else
                        {
                            EmptyUnit(blAsync, false, PurgeMode.StackersOnly);
                        }
                        break;

                    case CommandType.RefillUnit:
                        RefillUnit((CashUnit[])(cmdArgs[0]), blAsync);
                        break;

                    case CommandType.ResetUnit:
                        // cmdArgs[0] must hold a boxed ResetType value.
                        ResetDevice((ResetType)(cmdArgs[0]), blAsync);
                        break;

                    case CommandType.ExtractTransactions:
                        // Ignores cmdArgs and blAsync; GetBVInfo takes no parameters.
                        GetBVInfo();
                        break;

                    case CommandType.GetP6NoteImages:
                        GetP6NoteImages((P6SignatureLevel[])cmdArgs[0]);
                        break;

                    case CommandType.GetNoteSignature:
                        // The UInt16 cast is an unbox, so cmdArgs[1] must be a boxed ushort; a
                        // boxed int throws InvalidCastException.
                        objResult = GetNoteSignature((NoteCategory)(cmdArgs[0]), (UInt16)(cmdArgs[1]), blAsync);
                        break;

                    case CommandType.CancelLastCommand:
                        CancelLastCommand();
                        break;

                    case CommandType.SetEncryptionKey:
                        SetEncryptionKey((byte[])cmdArgs[0]);
                        break;

                    case CommandType.UpdateFirmware:
                        // Reads the path from cmdArgs[1], so callers must pass at least two
                        // elements, with the string in the second.
                        UpdateFirmware((String)cmdArgs[1]);
                        break;

                    case CommandType.ExerciseMotor:
                        // cmdArgs[2] must be a boxed long for the Int64 unbox to succeed; the same
                        // holds for cmdArgs[1] in the solenoid case.
                        ExerciseMotor((String)cmdArgs[0], (RotationDirection)cmdArgs[1], (Int64)cmdArgs[2]);
                        break;

                    case CommandType.ExerciseSolenoid:
                        ExerciseSolenoid((String)cmdArgs[0], (Int64)cmdArgs[1]);
                        break;

                    case CommandType.OpenShutter:
                        OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;

                    case CommandType.CloseShutter:
                        CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;

                    case CommandType.ExtractDeviceLog:
                        objResult = ExtractDeviceLog((Boolean)cmdArgs[0], blAsync);
                        break;

                    case CommandType.ArchiveLogs:
                        ArchiveControllerLogs((String)cmdArgs[0], (String)cmdArgs[1]);
                        break;

                    case CommandType.ClearLogs:
                        // The logger is disposed before files matching G960BinaryLog*.dat are
                        // cleared. The finally block recreates and reinitializes it even if
                        // clearing throws, so later SendDLevelCommad calls still have a logger.
                        // The whole sequence holds loggerLock, so no command is logged against a
                        // disposed logger.
                        lock (loggerLock)
                        {
                            try
                            {
                                if (logger != null)
                                {
                                    logger.Dispose();
                                    logger = null;
                                }
                                ClearControllerLogs((String)cmdArgs[0], "G960BinaryLog*.dat");
                            }
                            finally
                            {
                                if (logger == null)
                                {
                                    logger = new Logger();
                                }
                                if (!logger.Initialized)
                                {
                                    // Uses the same file name and arguments as
                                    // StartMainControlThread, so the recreated logger matches the
                                    // one created at startup.
                                    logger.InitializeLogger("G960BinaryLog.dat", 4194304, unitSettings.LimitLogDay);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // usErrorCode is whatever the field holds at this point; the exception message
                // gives the detail. Both events fire and the exception is not rethrown.
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, ex.Message));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (uint)usErrorCode, blAsync));
            }

            return objResult;
        }

        /// <summary>
        /// Creates each dependency only if it is null, so a repeated call reuses existing objects
        /// and never starts a second thread while threadMainControl is set. The events must exist
        /// before the thread starts, because MainControlThread reads them once into its wait array.
        /// </summary>
        private void StartMainControlThread()
        {
            if (logger == null)
            {
                logger = new Logger();
            }

            if (!logger.Initialized)
            {
                logger.InitializeLogger("G960BinaryLog.dat", 4194304, unitSettings.LimitLogDay);
            }

            // Every event is created non-signaled, so the control thread blocks until something
            // signals it.
            if (eventExecutingCommand == null)
            {
                eventExecutingCommand = new ManualResetEvent(false);
            }

            if (eventExitMainThread == null)
            {
                eventExitMainThread = new ManualResetEvent(false);
            }

            if (eventMainThreadExited == null)
            {
                eventMainThreadExited = new ManualResetEvent(false);
            }

            if (eventQueueAdded == null)
            {
                eventQueueAdded = new ManualResetEvent(false);
            }

            if (eventCommandExecuted == null)
            {
                eventCommandExecuted = new ManualResetEvent(false);
            }

            if (eventErrorExecuting == null)
            {
                eventErrorExecuting = new ManualResetEvent(false);
            }

            if (eventHeartbeat == null)
            {
                eventHeartbeat = new ManualResetEvent(false);
            }

            if (threadMainControl == null)
            {
                // Started only after all events exist; a thread started earlier would capture
                // nulls in its WaitHandle array.
                threadMainControl = new Thread(MainControlThread);
                threadMainControl.Start();
            }

            // The log extraction timer starts last, after the command loop is running.
            StartLogExtractionTimer(ref eventExtractingMaintenanceLogs);
        }

        /// <summary>
        /// Undoes StartMainControlThread: it stops the timer, shuts down the thread, drops the
        /// event references, empties the queue and disposes the logger.
        /// </summary>
        private void StopMainControlThread()
        {
            StopLogExtractionTimer(ref eventExtractingMaintenanceLogs);

            // Sets the exit event, waits for the thread to signal that it has left its loop, and
            // then joins it. If the thread was never started, this block is skipped and the fields
            // are still nulled below.
            if (eventMainThreadExited != null)
            {
                eventExitMainThread.Set();
                eventMainThreadExited.WaitOne();
                threadMainControl.Join();
                eventExitMainThread = null;
            }
            // Nulling the events lets the next StartMainControlThread create fresh, non-signaled
            // instances instead of reusing ones left signaled.
            eventExecutingCommand = null;
            eventMainThreadExited = null;
            eventQueueAdded = null;
            eventCommandExecuted = null;
            eventErrorExecuting = null;
            eventHeartbeat = null;
            threadMainControl = null;

            // Pending entries are dropped, so a restart begins with an empty queue.
            lock (configurationQueue) configurationQueue.Clear();
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }

        /// <summary>
        /// The loop waits on four manual-reset events. WaitAny returns the lowest signaled index,
        /// so exit (0) wins over completion (1), queue-added (2) and heartbeat (3). Each case
        /// resets its own event, or WaitAny would return it again at once.
        /// </summary>
        private void MainControlThread()
        {

            // The order of this array fixes the case numbers in the switch below.
            WaitHandle[] whQueueHandles = { eventExitMainThread, eventCommandExecuted, eventQueueAdded, eventHeartbeat };
            Int32 iHandleFired = -1;
            Boolean blExitThread = false;
            CommandQueueEntry commandToSend = null;

            // WaitAny has no timeout here, so it never returns WaitTimeout; the loop ends only
            // through blExitThread.
            while (!blExitThread && (iHandleFired = WaitHandle.WaitAny(whQueueHandles)) >= 0)
            {
                switch (iHandleFired)
                {
                    // Command Execution Finished
                    case 1:
                        {
                            // Clears the completion signal so that the next WaitAny blocks until
                            // another command finishes.
                            eventCommandExecuted.Reset();
                            
                            // If the finished command failed, the head entry is discarded when its
                            // CommandType shares a bit with executingCommand, so its remaining
                            // sub-commands are not sent. For example, if executingCommand has the
                            // Connect bit and the head entry is Connect, the AND is non-zero and
                            // the entry is removed.
                            if (eventErrorExecuting.WaitOne(0))
                            {
                                eventErrorExecuting.Reset();
                                lock (configurationQueue)
                                if ((configurationQueue.Count > 0) &&
                                    ((configurationQueue.ElementAt(0).CommandType & executingCommand) != 0))
                                {
                                    configurationQueue.RemoveAt(0);
                                }
                            }

                            commandToSend = null;
                            // Takes the next sub-command under the queue lock, using the same
                            // dequeue steps as the queue-added case.
                            lock (configurationQueue)
                            if (configurationQueue.Count > 0)
                            {
                                // Inform this is going to execute some command, to prevent log extraction while it is happening
                                eventExecutingCommand.Set();

                                // Get the parent command from the queue, to get the command type
                                CommandExecutionEntry parentCommand = configurationQueue.ElementAt(0);
                                // executingCommand is a flag set that only gains bits here;
                                // several command types can be active together.
                                executingCommand |= parentCommand.CommandType;
                                // Only the first FinishedEvent per command type is stored, so a
                                // later entry of the same type does not replace it.
                                if ((parentCommand.FinishedEvent != null) && (!finishedEvents.ContainsKey(parentCommand.CommandType)))
                                {
                                    finishedEvents.Add(parentCommand.CommandType, parentCommand.FinishedEvent);
                                }

                                // Get and remove the command from the queue
                                commandToSend = parentCommand.Queue.Count > 0 ?
                                    parentCommand.Queue.ElementAt(0) : null;
                                if (parentCommand.Queue.Count > 0)
                                {
                                    parentCommand.Queue.RemoveAt(0);
                                }

                                // If the command queue is not empty, move up to next queue entry, otherwise remove the command entry from the queue
                                if (parentCommand.Queue.Count > 0)
                                {
                                    // Rebuilds the head entry from its type and remaining queue
                                    // only; its finished event has already been stored in
                                    // finishedEvents above.
                                    configurationQueue[0] = new CommandExecutionEntry(parentCommand.CommandType, parentCommand.Queue);
                                }
                                else
                                {
                                    // The whole entry is removed once its last sub-command has
                                    // been taken.
                                    configurationQueue.RemoveAt(0);
                                }

                                // Send the command if there is one
                                if (commandToSend != null)
                                {
                                    // When the sub-command being sent is HT, queued entries whose
                                    // type matches executingCommand but not the current parent are
                                    // removed. For example, with executingCommand = A|B and parent
                                    // A, the mask leaves B, so B entries go and A entries stay.
                                    if (commandToSend.CommandCode.Equals(KnownCommands.HT))
                                    {
                                        // Remove all queued entries of the executing command types, as they are not necessary anymore.
                                        configurationQueue.RemoveAll(
                                            delegate(CommandExecutionEntry c)
                                             {
                                                 return ((c.CommandType & executingCommand & ~parentCommand.CommandType) != 0);
                                             }
                                            );

                                    }
                                }
                                // Nothing to send
                                else
                                {
                                    // An entry with no sub-command clears the busy flag and
                                    // resumes polling only if no new entry is pending, a suspend
                                    // timer exists and no type bits remain in executingCommand.
                                    if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == 0)
                                    {
                                        // Inform this is not executing anything
                                        eventExecutingCommand.Reset();
                                        // Resume the timed poll if it is not doing anything else
                                        eventSuspendTimer.Reset();
                                    }
                                }
                            }
                            else
                            {
                                // Inform this is not executing anything
                                eventExecutingCommand.Reset();
                                // Resume the timed poll if it is not doing anything else
                                if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == 0)
                                {
                                    // With an empty queue the busy flag is always cleared, but the
                                    // poll resumes only under the same three conditions.
                                    eventSuspendTimer.Reset();
                                }
                            }
                            // The send happens after the queue lock is released, so dLevel.Send
                            // never runs while holding configurationQueue.
                            if (commandToSend != null) SendDLevelCommad(commandToSend);
                            break;
                        }


                    // Command Queue Added
                    case 2:
                        {
                            eventQueueAdded.Reset();

                            // Only start work if nothing is executing a command
                            if (!eventExecutingCommand.WaitOne(0))
                            {
                                // There are commands to execute
                                commandToSend = null;
                                // Runs only when no command is outstanding; otherwise the entry
                                // stays queued and the completion case picks it up when the
                                // current command finishes.
                                lock (configurationQueue)
                                if (configurationQueue.Count > 0)
                                {
                                    // Inform this is going to execute some command, to prevent log extraction while it is happening
                                    eventExecutingCommand.Set();

                                    // Get the parent command from the queue, to get the command type
                                    CommandExecutionEntry parentCommand = configurationQueue.ElementAt(0);
                                    executingCommand |= parentCommand.CommandType;
                                    if ((parentCommand.FinishedEvent != null) && (!finishedEvents.ContainsKey(parentCommand.CommandType)))
                                    {
                                        finishedEvents.Add(parentCommand.CommandType, parentCommand.FinishedEvent);
                                    }

                                    // Get and remove the command from the queue
                                    commandToSend = parentCommand.Queue.Count > 0 ?
                                        parentCommand.Queue.ElementAt(0) : null;
                                    if (parentCommand.Queue.Count > 0)
                                    {
                                        parentCommand.Queue.RemoveAt(0);
                                    }

                                    // If the command queue is not empty, move up to next queue entry, otherwise remove the command entry from the queue
                                    if (parentCommand.Queue.Count > 0)
                                    {
                                        configurationQueue[0] = new CommandExecutionEntry(parentCommand.CommandType, parentCommand.Queue);
                                    }
                                    else
                                    {
                                        configurationQueue.RemoveAt(0);
                                    }

                                    // Send the command if there is one
                                    if (commandToSend != null)
                                    {
                                        // sent below, outside the lock
                                    }
                                    // Nothing to send
                                    else
                                    {
                                        if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null && executingCommand == 0)
                                        {
                                            // Inform this is not executing anything
                                            eventExecutingCommand.Reset();
                                            // Resume the timed poll if it is not doing anything else
                                            eventSuspendTimer.Reset();
                                        }
                                    }
                                }
                                // Sent outside the lock, as in the completion case.
                                if (commandToSend != null) SendDLevelCommad(commandToSend);
                            }
                            break;
                        }

                    // Heartbeat event
                    case 3:
                        {
                            eventHeartbeat.Reset();

                            // A heartbeat goes out only when idle and when cqeHeartbeat is
                            // configured. It sets the busy flag, so new queue entries wait until
                            // its completion arrives through case 1, which then dequeues the next
                            // command.
                            if (!eventExecutingCommand.WaitOne(0) && cqeHeartbeat != null)
                            {
                                eventExecutingCommand.Set();
                                SendDLevelCommad(cqeHeartbeat);
                            }
                            break;
                        }

                    // Exit thread event
                    case 0:
                        // Ends the loop through the while condition; the exit event is not reset
                        // here.
                        blExitThread = true;
                        break;
                }
            }

            // Releases StopMainControlThread, which waits on this event before joining the thread.
            eventMainThreadExited.Set();
        }

        /// <summary>
        /// Called only from the control thread. It fills parameters, records the issued code,
        /// pauses polling, clears the completion signal, logs the command and then sends it.
        /// </summary>
        private void SendDLevelCommad(CommandQueueEntry commandToSend)
        {
            // The following workflow is executed:
            //  - Prepare command and parameters
            //  - Log command and parameters
            //  - Send command
      
            // Prepare command and parameters

            DCommand dNewCommand = commandToSend.Command;
            // Parameters are filled only for commands flagged RequiresFilling while the Connect
            // bit is active, and only SI is handled. A0 is copied to a local, passed by ref and
            // written back, because C# cannot pass an indexer element by ref.
            if ((commandToSend.RequiresFilling) && ((executingCommand & CommandType.Connect) != 0))
            {
                switch (commandToSend.CommandCode)
                {
                    // Update escrow revision and configuration
                    case KnownCommands.SI:
                        var pA0 = dNewCommand.requestParams["A0"];
                        FillParameterA0(true, ref pA0);
                        dNewCommand.requestParams["A0"] = pA0;
                        break;

                    default:
                        break;
                }
            }

            // kcIssued holds the code of the command most recently sent to the device.
            kcIssued = commandToSend.CommandCode;

            // Pauses the timed poll while this command runs; the control thread resets
            // eventSuspendTimer once it is idle again.
            if (timerUnitStateWatch != null)
            {
                eventSuspendTimer.Set();
            }

            // Clears any stale completion signal before the new command goes out.
            eventCommandExecuted.Reset();

            // Ignorable commands are not logged. Each parameter is logged as the first two ASCII
            // characters of its name, a 4-byte length from BitConverter, then its bytes. For
            // example, A0 with 3 bytes gives 2 + 4 + 3 = 9 bytes. Names shorter than two
            // characters would make Substring throw.
            if (!dNewCommand.IsIgnorable)
            {
                lock (loggerLock)
                {
                    if (logger != null)
                    {
                        logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd,
                            dNewCommand.Name,
                            dNewCommand.requestParams.SelectMany(r =>
                                (Encoding.ASCII.GetBytes(r.Value.Name.Substring(0, 2))).Concat
                                (BitConverter.GetBytes(r.Value.ToBytes().Length)).Concat
                                (r.Value.ToBytes())).ToArray()));
                    }
                }
            }

            // The result comes back asynchronously through dLevel_CommandExecuted, which leads to
            // eventCommandExecuted being handled in the control thread.
            dLevel.Send(dNewCommand);

        }

        #region G960DLevelDriver

        /// <summary>
        /// Each progress event runs on its own new thread, so the driver callback returns at once;
        /// the order in which concurrent events are processed is not guaranteed.
        /// </summary>
        private void dLevel_ProgressReceived(object sender, ProgressReceivedEventArgs e)
        {
            new Thread(() =>
            {
                ProcessProgressReceivedEvent(e);
            }).Start();
        }

        /// <summary>
        /// Errors are handed to disp.Invoke instead of a new thread, unlike the progress and
        /// completion handlers.
        /// </summary>
        private void dLevel_ErrorOccurred(object sender, DLib.ErrorOccurredEventArgs e)
        {
            disp.Invoke(new Action(() =>
            {
                ProcessErrorOccurredEvent(e);
            }));
        }

        /// <summary>
        /// Each completion is processed on a new thread, keeping the driver's callback thread free.
        /// </summary>
        private void dLevel_CommandExecuted(object sender, CommandCompletedEventArgs e)
        {
            new Thread(() =>
            {
                ProcessCommandExecutedEvent(e);
            }).Start();
        }

        #endregion
    }
}
