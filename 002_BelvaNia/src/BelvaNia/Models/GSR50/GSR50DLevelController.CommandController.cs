using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DLib;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            object retVal = null;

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
                        retVal = GetDeviceState(blAsync);
                        break;

                    case CommandType.GetDeviceCashUnits:
                        retVal = GetDeviceCashUnits(blAsync);
                        break;

                    case CommandType.SetDeviceCashUnits:
                        SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                        break;

                    case CommandType.GetIOPort:
                        retVal = GetIOPortReading(blAsync);
                        break;

                    case CommandType.AcceptCash:
                        retVal = AcceptCash((bool)cmdArgs[0], blAsync);
                        break;

                    case CommandType.RollbackAcceptCash:
                        RollbackAcceptCash(blAsync);
                        break;

                    case CommandType.ScanMedia:
                        ScanMedia((string)cmdArgs[0]);
                        break;

                    case CommandType.SetAcceptedNotes:
                        SetAcceptedNotes((Currency[])cmdArgs[0], blAsync);
                        break;

                    case CommandType.DispenseCash:
                        if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                            retVal = DispenseCash((NoteDenominationAmount[])cmdArgs[0], (bool)cmdArgs[1], (bool)cmdArgs[2], blAsync);
                        else if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(string)))
                        {
                            NoteDenominationAmount newAmt = new NoteDenominationAmount();
                            newAmt.Currency = (string)cmdArgs[0];
                            newAmt.Amount = Convert.ToUInt32(cmdArgs[1]);
                            NoteDenominationAmount[] amounts = new NoteDenominationAmount[] { newAmt };
                            retVal = DispenseCash(amounts, true, true, blAsync);
                        }
                        break;

                    case CommandType.EmptyUnit:
                        if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(CashUnit[])))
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

                    case CommandType.SetEncryptionKey:
                        SetEncryptionKey((byte[])cmdArgs[0]);
                        break;

                    case CommandType.ExtractTransactions:
                        GetBVInfo();
                        break;

                    case CommandType.GetP6NoteImages:
                        GetP6NoteImages((P6SignatureLevel[])cmdArgs[0]);
                        break;

                    case CommandType.GetNoteSignature:
                        retVal = GetNoteSignature((NoteCategory)cmdArgs[0], (ushort)cmdArgs[1], blAsync);
                        break;

                    case CommandType.CancelLastCommand:
                        CancelLastCommand();
                        break;

                    case CommandType.UpdateFirmware:
                        UpdateFirmware((string)cmdArgs[1]);
                        break;

                    case CommandType.ExerciseMotor:
                        ExerciseMotor((string)cmdArgs[0], (RotationDirection)cmdArgs[1], (long)cmdArgs[2]);
                        break;

                    case CommandType.ExerciseSolenoid:
                        ExerciseSolenoid((string)cmdArgs[0], (long)cmdArgs[1]);
                        break;

                    case CommandType.SelfAudit:
                        SelfAudit((CashUnitPosition)cmdArgs[0], CashUnitPosition.None, 0, blAsync, true);
                        break;

                    case CommandType.ExtractDeviceLog:
                        retVal = ExtractDeviceLog((bool)cmdArgs[0], blAsync);
                        break;

                    case CommandType.ArchiveLogs:
                        ArchiveControllerLogs((string)cmdArgs[0], (string)cmdArgs[1]);
                        break;

                    case CommandType.ClearLogs:
                        if (logger != null)
                        {
                            logger.Dispose();
                            logger = null;
                        }
                        ClearControllerLogs((string)cmdArgs[0], "GSR50BinaryLog*.dat");
                        if (logger == null)
                            logger = new Logger();
                        if (!logger.Initialized)
                            logger.InitializeLogger("GSR50BinaryLog.dat", 4194304, unitSettings.LimitLogDay);
                        break;
                }
            }
            catch (Exception ex)
            {
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, ex.Message, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (uint)usErrorCode, blAsync));
            }

            return retVal;
        }

        private void StartMainControlThread()
        {
            if (logger == null)
                logger = new Logger();
            if (!logger.Initialized)
                logger.InitializeLogger("GSR50BinaryLog.dat", 4194304, unitSettings.LimitLogDay);
            if (eventExecutingCommand == null)
                eventExecutingCommand = new ManualResetEvent(false);
            if (eventExitMainThread == null)
                eventExitMainThread = new ManualResetEvent(false);
            if (eventMainThreadExited == null)
                eventMainThreadExited = new ManualResetEvent(false);
            if (eventQueueAdded == null)
                eventQueueAdded = new ManualResetEvent(false);
            if (eventCommandExecuted == null)
                eventCommandExecuted = new ManualResetEvent(false);
            if (eventErrorExecuting == null)
                eventErrorExecuting = new ManualResetEvent(false);
            if (eventHeartbeat == null)
                eventHeartbeat = new ManualResetEvent(false);
            if (threadMainControl == null)
            {
                threadMainControl = new Thread(new ThreadStart(MainControlThread));
                threadMainControl.Start();
            }

            StartLogExtractionTimer(ref eventExtractingMaintenanceLogs);
        }

        private void StopMainControlThread()
        {
            /* Stop the log extraction timer. */
            StopLogExtractionTimer(ref eventExtractingMaintenanceLogs);
            /* Fire the event that exits the main worker thread and wait until main thread exits.
             * Sometimes event is already null when we try to disconnect but thread is still running
             * thus we check if event is null and if not exit thread and wait. */
            if (eventMainThreadExited != null)
            {
                eventExitMainThread.Set();
                eventMainThreadExited.WaitOne();
                threadMainControl.Join();
                eventExitMainThread = null;
            }
            /* Release resources by clearing events. */
            eventExecutingCommand = null;
            eventMainThreadExited = null;
            eventQueueAdded = null;
            eventCommandExecuted = null;
            eventErrorExecuting = null;
            eventHeartbeat = null;
            threadMainControl = null;
            lock (configurationQueue) configurationQueue.Clear();
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }

        /* This is the thread that controls all communications with device.
         * It runs in an infinite loop until it is signaled to exit. */
        private void MainControlThread()
        {
            WaitHandle[] eventArray = new WaitHandle[] { eventExitMainThread, eventCommandExecuted, eventQueueAdded, eventHeartbeat };
            int index = -1;
            CommandQueueEntry cqeEntry = null;

            while ((index = WaitHandle.WaitAny(eventArray)) >= 0)
            {
                switch (index)
                {
                    case 0:
                        /* Exit thread is the first event and has the highest 
                         * priority and is the first to be checked. If exit main thread event is fired, 
                         * we inform caller thread that that we are about to exit ("finished" event) 
                         * and leave the loop and then thread. */
                        eventMainThreadExited.Set();
                        return;

                    case 1:
                        /* As soon as we receive a response we set this event so that we can continue with
                         * remaining commands. */
                        eventCommandExecuted.Reset();
                        /* Consider remaining commands in queue only if no error occurred. Otherwise,
                         * remove next command (which was erroneous) and continue with remaining. */
                        if (eventErrorExecuting.WaitOne(0))
                        {
                            eventErrorExecuting.Reset();
                            lock (configurationQueue)
                            if (configurationQueue.Count > 0 && ((configurationQueue.ElementAt(0).CommandType & executingCommand) > 0))
                                configurationQueue.RemoveAt(0);
                        }
                        cqeEntry = null;
                        lock (configurationQueue)
                        if (configurationQueue.Count > 0)
                        {
                            eventExecutingCommand.Set();
                            CommandExecutionEntry ceeEntry = configurationQueue.ElementAt(0);
                            executingCommand |= ceeEntry.CommandType;
                            /* If a finished event is provided with a specific command, register
                             * that event to that command type. */
                            if (ceeEntry.FinishedEvent != null && !finishedEvents.ContainsKey(ceeEntry.CommandType))
                                finishedEvents.Add(ceeEntry.CommandType, ceeEntry.FinishedEvent);
                            /* Get the first remaining command. */
                            cqeEntry = ceeEntry.Queue.Count > 0 ? ceeEntry.Queue.ElementAt(0) : null;
                            /* Remove it. */
                            if (ceeEntry.Queue.Count > 0)
                                ceeEntry.Queue.RemoveAt(0);
                            /* If there are more commands left to be executed, store updated command queue. */
                            if (ceeEntry.Queue.Count > 0)
                                configurationQueue[0] = new CommandExecutionEntry(ceeEntry.CommandType, ceeEntry.Queue);
                            /* otherwise remove the command entry completely. */
                            else
                                configurationQueue.RemoveAt(0);
                            /* If command is valid, send it to device. */
                            if (cqeEntry != null)
                            {
                                /* If cash in has been aborted, remove any await command from the command queue. */
                                if (cqeEntry.CommandCode.Equals(KnownCommands.HT) && !blCashInAbortFinish && ((executingCommand & CommandType.Disconnect) == 0))
                                    configurationQueue.RemoveAll(c => (c.CommandType & executingCommand) != 0);
                            }
                            else if (!eventQueueAdded.WaitOne(0) && (eventSuspendTimer != null) && executingCommand == 0)
                            {
                                /* If there are no more commands to be executed, finish execution loop. */
                                eventExecutingCommand.Reset();
                                eventSuspendTimer.Reset();
                            }
                        }
                        /* If there are no remaining commands, reset a bit which states if a command is executing
                         * or not. */
                        else
                        {
                            eventExecutingCommand.Reset();
                            if (!eventQueueAdded.WaitOne(0) && (eventSuspendTimer != null))
                            {
                                /* If there are no more commands to be executed, finish execution loop. */
                                if (executingCommand == 0 || executingCommand == CommandType.SelfAudit)
                                    eventSuspendTimer.Reset();
                            }
                        }
                        if (cqeEntry != null) SendDLevelCommad(cqeEntry);
                        break;

                    case 2:
                        /* This event indicates that a new command has been added in the queue and thus
                         * if there is no other command issued to device session, begin execution of commands. */
                        eventQueueAdded.Reset();
                        cqeEntry = null;
                        lock (configurationQueue)
                        if (!eventExecutingCommand.WaitOne(0) && configurationQueue.Count > 0)
                        {
                            eventExecutingCommand.Set();
                            CommandExecutionEntry ceeEntry = configurationQueue.ElementAt(0);
                            executingCommand |= ceeEntry.CommandType;
                            /* If a finished event is provided with a specific command, register
                             * that event to that command type. */
                            if (ceeEntry.FinishedEvent != null && !finishedEvents.ContainsKey(ceeEntry.CommandType))
                                finishedEvents.Add(ceeEntry.CommandType, ceeEntry.FinishedEvent);
                            /* Get the first remaining command. */
                            cqeEntry = ceeEntry.Queue.Count > 0 ? ceeEntry.Queue.ElementAt(0) : null;
                            /* Remove it. */
                            if (ceeEntry.Queue.Count > 0)
                                ceeEntry.Queue.RemoveAt(0);
                            /* If there are more commands left to be executed, store updated command queue. */
                            if (ceeEntry.Queue.Count > 0)
                                configurationQueue[0] = new CommandExecutionEntry(ceeEntry.CommandType, ceeEntry.Queue);
                            /* otherwise remove the command entry completely. */
                            else
                                configurationQueue.RemoveAt(0);
                            /* If command is valid, send it to device. */
                            if (cqeEntry != null)
                            {
                                // sent below, outside the lock
                            }
                            else if (!eventQueueAdded.WaitOne(0) && (eventSuspendTimer != null))
                            {
                                /* If there are no more commands to be executed, finish execution loop. */
                                if (executingCommand == 0 || executingCommand == CommandType.SelfAudit)
                                {
                                    eventExecutingCommand.Reset();
                                    eventSuspendTimer.Reset();
                                }
                            }
                        }
                        if (cqeEntry != null) SendDLevelCommad(cqeEntry);
                        break;

                    case 3:
                        /* This event indicates that heartbeat event ahs fired and a new command should
                         * be sent. */
                        eventHeartbeat.Reset();
                        if (!eventExecutingCommand.WaitOne(0) && (cqeHeartbeat != null))
                        {
                            eventExecutingCommand.Set();
                            SendDLevelCommad(cqeHeartbeat);
                        }
                        break;
                }
            }
            eventMainThreadExited.Set();
        }

        private void SendDLevelCommad(CommandQueueEntry commandToSend)
        {
            DCommand command = commandToSend.Command;
            /* Before executing any command, check if we should first update
               its parameters */
            if (commandToSend.RequiresFilling)
            {
                if (((executingCommand & CommandType.Connect) > 0) || ((executingCommand & CommandType.Reconnect) > 0))
                {
                    switch (commandToSend.CommandCode)
                    {
                        /* For command SI need to fill A0 parameter. */
                        case KnownCommands.SI:
                            DParameter data = command.requestParams["A0"];
                            FillParameterA0(true, ref data);
                            command.requestParams["A0"] = data;
                            break;
                    }
                }
            }
            /* Before we execute each command, we keep track of what it was issued, in order to know
             * how to handle the escrow event. */
            kcIssued = commandToSend.CommandCode;

            if (timerUnitStateWatch != null)
                eventSuspendTimer.Set();
            eventCommandExecuted.Reset();
            /* If issued command is not ignorable, log it. */
            if (!command.IsIgnorable)
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd, command.Name, command.requestParams.SelectMany(r => Encoding.ASCII.GetBytes(r.Value.Name.Substring(0, 2)).Concat(BitConverter.GetBytes(r.Value.ToBytes().Length)).Concat(r.Value.ToBytes())).ToArray()));
            dLevel.Send(command);
        }

        private void dLevel_ProgressReceived(object sender, ProgressReceivedEventArgs e)
        {
            new Thread(() => ProcessProgressReceivedEvent(e)).Start();
        }

        private void dLevel_ErrorOccurred(object sender, DLib.ErrorOccurredEventArgs e)
        {
            disp.Invoke(new System.Action(() => ProcessErrorOccurredEvent(e)));
        }

        private void dLevel_CommandExecuted(object sender, CommandCompletedEventArgs e)
        {
            new Thread(() => ProcessCommandExecutedEvent(e)).Start();
        }
    }
}
