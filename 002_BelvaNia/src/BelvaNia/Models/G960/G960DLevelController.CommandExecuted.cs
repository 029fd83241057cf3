/*
 * Handles each completed device command for the G960 controller. Under one lock it logs the
 * exchange, works out the command kind from its name, updates shared device state, and then either
 * moves a multi-step operation forward or builds the result event for the higher-level operation
 * held in executingCommand. The shared usErrorCode field decides whether the success switch or the
 * failure switch runs. Connect (RT, then ID and SI, then EK or configuration) and firmware upload
 * (ID, LD chunks, LE, RT) move forward by putting the next device commands into configurationQueue
 * and signaling eventQueueAdded. Each pass ends by raising the prepared event, setting the
 * matching finished handle, checking the queue and signaling eventCommandExecuted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Management;
using System.ServiceProcess;
using DLib;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region Private Methods

        /// <summary>
        /// Processes the Command Executed event writes the appropriate logs
        /// </summary>
        /// <param name="e">Event Arguments</param>
        private void ProcessCommandExecutedEvent(CommandCompletedEventArgs e)
        {
            // objLock makes this handler take turns with any other code that locks the same
            // object. Shared fields such as deviceState, cashUnits, the upload state and the
            // queue-related flags are therefore never changed partway through a completion.
            lock (objLock)
            {
                try
                {
                    #region Command Executed Log

                    if (e.Command != null && !e.Command.IsIgnorable)
                    {
                        // Each response parameter is logged as its ASCII name, then its payload
                        // length as a 4-byte BitConverter integer, then the payload bytes, all
                        // joined into one array. For example, a parameter "G0" with 3 payload
                        // bytes becomes 2 name bytes, 4 length bytes and 3 data bytes, 9 in all.
                        // Any exception from logging is swallowed, so processing below still runs.
                        logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Cmd, e.Command.Name,
                            e.Response.SelectMany(r => Encoding.ASCII.GetBytes(r.Value.Name).Concat(BitConverter.GetBytes(r.Value.ToBytes().Length)).Concat(r.Value.ToBytes())).ToArray()));
                    }

                    #endregion //Command Executed Log
                }
                catch { }//logger probably not initialized

                // kCommand is declared outside the try block because the catch block passes it to
                // VerifyQueue. If an exception happens before parsing, VerifyQueue receives None.
                KnownCommands kCommand = KnownCommands.None;

                try
                {
                    #region Initialize variables

                    // When blForceExitRequired is set, VerifyQueue is skipped at the end of the
                    // pass. SY, RS, a deferred AcceptCash failure and a failed HT set it.
                    // eventFinished and procEvent hold the handle to set and the event to raise.
                    // Both stay null when a completion only moves a sequence forward.
                    bool blForceExitRequired = false;
                    AutoResetEvent eventFinished = null;
                    CommandExecutedEventArgs procEvent = null;
                    if (e.Command != null && !string.IsNullOrEmpty(e.Command.Name))
                    {
                        // Enum.TryParse maps the command name onto KnownCommands. If the name does
                        // not parse, kCommand gets the enum's default value. A null or empty name
                        // leaves it at None. In the failure switch, a name that matches no case
                        // falls through to the default branch.
                        Enum.TryParse(e.Command.Name, out kCommand);
                    }

                    #endregion //Initialize variables

                    //Extract device state (ST extracts it on its own)
                    if (kCommand != KnownCommands.ST)
                        ExtractDeviceState(e.Response, e.Error, ref deviceState);

                    #region Successful commands processing
                    // The outcome is chosen from the shared usErrorCode field, which is read after
                    // the state extraction above has run. A nonzero value sends processing to the
                    // failure switch. The field is reset to 0 near the end of the try block, so
                    // each completion is judged on its own.
                    if (usErrorCode == 0)
                    {
                        #region Commands processing

                        // In most success cases the code picks a higher-level CommandType, builds
                        // procEvent for it and fetches its finished handle. The repeated syncFlags
                        // lookup passes the flag stored for that CommandType, or false when none
                        // is stored. finishedEvents.TryGetValue leaves eventFinished null when no
                        // handle is registered, and then nothing is signaled.
                        switch (kCommand)
                        {
                            #region None and descendants

                            case KnownCommands.None:

                                #region None Present

                                // Connect or Reconnect starts from a blank slate. Device state,
                                // the currency lists and the cash units are recreated, the error
                                // code is cleared, and blFirstConnect is raised, which later
                                // allows the automatic firmware check in the ID case. The control
                                // thread is started before the first command is queued.
                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    #region Connect to DLevel

                                    deviceState = new DeviceState();
                                    supportedNotes = new List<Currency>();
                                    availableNotes = new List<Currency>();
                                    cashUnits = new List<CashUnit>();
                                    usErrorCode = 0;
                                    blFirstConnect = true;

                                    StartMainControlThread();
                                    eventExecutingCommand.Set();

                                    DCommand cmdRT = null;
                                    List<CommandQueueEntry> cmdQueueRT = new List<CommandQueueEntry>();

                                    // RT is the first device command of the connect sequence. Its
                                    // I2 parameter is taken out, filled by FillParameterI2 and
                                    // written back into requestParams, so the filled value is the
                                    // one sent.
                                    cmdRT = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);
                                    DParameter parameterRTI2 = cmdRT.requestParams["I2"];
                                    FillParameterI2(ref parameterRTI2);
                                    cmdRT.requestParams["I2"] = parameterRTI2;
                                    cmdQueueRT.Add(new CommandQueueEntry(KnownCommands.RT, cmdRT, false));
                                    // The entry is appended under the queue lock and tagged with
                                    // the running operation. Signaling eventQueueAdded wakes
                                    // whatever consumes the queue. The RT completion later comes
                                    // back here through the RT case, which queues ID and SI.
                                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, cmdQueueRT));

                                    eventQueueAdded.Set();

                                    #endregion //Connect to DLevel
                                    break;
                                }
                                else if ((executingCommand & CommandType.Disconnect) > 0)
                                {
                                    #region Disconnect from DLevel

                                    // A disconnect at this point only reports completion with the
                                    // current error code. No device command is queued.
                                    procEvent = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false);
                                    finishedEvents.TryGetValue(CommandType.Disconnect, out eventFinished);
                                    break;

                                    #endregion //Disconnect from DLevel
                                }
                                break;

                                #endregion //None Present

                            #endregion //None and descendants

                            #region ID

                            case KnownCommands.ID:

                                #region ID

                                #region Update Device State

                                // Identity is stored on every ID completion, before any branch
                                // below. GetFirmwareFilesToUpdate therefore sees the versions just
                                // read.
                                ExtractIdentity(e.Response, ref deviceState);

                                #endregion //Update Device State

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // During a firmware upload the RT case can request an ID read
                                    // between steps. blIDCallRequired is cleared first, so the
                                    // next ID completion takes the normal path, and then the
                                    // upload resumes.
                                    if (blIDCallRequired)
                                    {
                                        blIDCallRequired = false;
                                        ContinueFWUpload();
                                    }
                                    else if ((bool)unitSettings.UpdateFirmware && blFirstConnect &&
                                        GetFirmwareFilesToUpdate(deviceState))
                                    {
                                        // An automatic update runs only when UpdateFirmware is
                                        // enabled in the unit settings, blFirstConnect is still
                                        // raised and GetFirmwareFilesToUpdate reports files for
                                        // the current state. The state watch timer is stopped
                                        // while uploading, listeners get FWUploadStart, and
                                        // eventErrorExecuting is signaled once the upload has
                                        // started.
                                        StopStateWatchTimer();
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));
                                        StartFWUpload();
                                        eventErrorExecuting.Set();
                                    }
                                }
                                else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                {
                                    // An explicit UpdateFirmware operation starts the upload
                                    // without the settings check or the first-connect check.
                                    StartFWUpload();
                                    eventErrorExecuting.Set();
                                }
                                break;

                                #endregion //ID

                            #endregion //ID

                            #region SI

                            case KnownCommands.SI:

                                #region SI

                                #region Extract Sensor Level data for maintenance
                                // Element 1 of J0 is kept as the list of sensor level values. The
                                // ST case compares these against SensorMaintenanceThreshold when
                                // that setting is nonzero.
                                if (e.Response.ContainsKey("J0")) { sensorlLevelValue = ((byte[])e.Response["J0"].Elements[1].Value).ToList(); }
                                #endregion

                                #region Extract K1 Motor + Solenoid Data for maintenance if available
                                if (e.Response.ContainsKey("JH"))
                                {
                                    // Motor and solenoid data is optional and is only extracted
                                    // when JH is present. The near-life checks in the ST case read
                                    // the result.
                                    ExtractMotorAndSolenoidData(e.Response["JH"], ref deviceState);
                                }
                                #endregion

                                // Cash units are extracted on every SI completion, whatever
                                // operation is running. The branches below report or reuse this
                                // cashUnits list.
                                ExtractDeviceCashUnits(e.Response, ref cashUnits);

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // When a session key is held, the connect flow continues with
                                    // EK, which carries the key in A8, and the EK completion
                                    // finishes connecting. Without a session key, connecting
                                    // counts as done here and configuration is applied straight
                                    // away.
                                    if (encryptionKeySession != null)
                                    {
                                        #region Encrypt session key

                                        List<CommandQueueEntry> cmdQueueSetEncryptionKey = new List<CommandQueueEntry>();
                                        DCommand cmdSetEncryptionKey = dLevel.CreateCommand(KnownCommands.EK.ToString(), false);
                                        DParameter parameterA8 = cmdSetEncryptionKey.requestParams["A8"];
                                        parameterA8.Elements[1].Value = encryptionKeySession;
                                        cmdSetEncryptionKey.requestParams["A8"] = parameterA8;
                                        cmdQueueSetEncryptionKey.Add(new CommandQueueEntry(KnownCommands.EK, cmdSetEncryptionKey, false));
                                        // The queued entry is tagged Connect or Reconnect from
                                        // whichever flag is set, with Connect taking precedence
                                        // when both are set.
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect, cmdQueueSetEncryptionKey));

                                        eventQueueAdded.Set();

                                        #endregion //Encrypt session key
                                    }
                                    else
                                    {
                                        blConnectedOK = true;
                                        CommandType eventCommand = (executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect;
                                        ExecuteSetConfiguration(eventCommand, cashUnits.ToArray());
                                    }
                                    break;
                                }
                                else if ((executingCommand & CommandType.GetDeviceCashUnits) > 0)
                                {
                                    // A query can queue several commands. Only the completion of
                                    // the last one reports the result. Earlier SI completions just
                                    // refresh cashUnits.
                                    if (IsLastCommandInQueue())
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.GetDeviceCashUnits) ? syncFlags[CommandType.GetDeviceCashUnits] : false);
                                        finishedEvents.TryGetValue(CommandType.GetDeviceCashUnits, out eventFinished);
                                    }
                                    break;
                                }
                                else if ((executingCommand & CommandType.GetState) > 0)
                                {
                                    if (IsLastCommandInQueue())
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.GetState) ? syncFlags[CommandType.GetState] : false);
                                        finishedEvents.TryGetValue(CommandType.GetState, out eventFinished);
                                    }
                                    break;
                                }
                                else if (executingCommand == 0)
                                {
                                    // With no operation running, an SI completion raises nothing.
                                    // For example, a command not issued by an operation only
                                    // updates state.
                                    break;
                                }
                                // Any other running operation gets a plain completion event under
                                // its own CommandType.
                                procEvent = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                break;

                                #endregion //SI

                            #endregion //SI

                            #region Configuration

                            #region EK

                            case KnownCommands.EK:

                                #region EK

                                // The EK completion ends the encrypted connect path. The
                                // connection is marked as established, state polling restarts, and
                                // configuration is applied with the cash units read by SI.
                                blConnectedOK = true;
                                StartStateWatchTimer();
                                ExecuteSetConfiguration(executingCommand, cashUnits.ToArray());

                                #endregion //EK

                                break;

                            case KnownCommands.FK:
                                // The fixed key is taken from encryptionKeyFixedTemp only after FK
                                // succeeded. Both keys are then passed to dLevel, so later traffic
                                // uses them.
                                encryptionKeyFixed = encryptionKeyFixedTemp;
                                dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
                                procEvent = new CommandExecutedEventArgs(CommandType.SetEncryptionKey, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.SetEncryptionKey) ? syncFlags[CommandType.SetEncryptionKey] : false);
                                finishedEvents.TryGetValue(CommandType.SetEncryptionKey, out eventFinished);
                                break;

                            #endregion //EK

                            #region MJ

                            case KnownCommands.MR:
                            case KnownCommands.JR:
                            case KnownCommands.RJ:
                            case KnownCommands.MJ:

                                #region MJ

                                // All four commands refresh the cash units and report as
                                // ResetUnit. During a connect, blFirstConnect is cleared, so later
                                // ID completions on the same connection skip the automatic
                                // firmware check.
                                RefreshDeviceCashUnits(e.Response, ref cashUnits);

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    blFirstConnect = false;
                                }

                                procEvent = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false);
                                finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                break;

                                #endregion //MJ

                            #endregion //MJ

                            #endregion //Configuration

                            #region S0

                            case KnownCommands.ST:

                                #region S0

                                // ST skipped the state extraction at the top. It extracts here,
                                // and only when GetState or GetIOPort is running.
                                if ((executingCommand & CommandType.GetState) > 0 || (executingCommand & CommandType.GetIOPort) > 0)
                                {
                                    ExtractDeviceState(e.Response, e.Error, ref deviceState);
                                    DeviceState devStateLocal;
                                    CommandType eventCommand;

                                    #region S0 F0
                                    deviceState.AvailableCurrencies = availableNotes.ToArray();
                                    #endregion

                                    // The event gets a clone whose supported currencies exclude
                                    // zero-denomination entries, while the shared deviceState
                                    // keeps its full list. For example, supported denominations 0,
                                    // 5 and 10 appear in the event as 5 and 10.
                                    devStateLocal = (DeviceState)deviceState.Clone();
                                    devStateLocal.SupportedCurrencies = devStateLocal.SupportedCurrencies.Except(
                                        devStateLocal.SupportedCurrencies.Where(s => s.Denomination.Equals(0))).ToArray();
                                    // GetState wins when both flags are set. A GetIOPort operation
                                    // reports ioPortReading instead of a state.
                                    eventCommand = (executingCommand & CommandType.GetState) > 0 ? CommandType.GetState : CommandType.GetIOPort;
                                    if ((executingCommand & CommandType.GetState) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(eventCommand, devStateLocal, (uint)usErrorCode, syncFlags.ContainsKey(eventCommand) ? syncFlags[eventCommand] : false);
                                    }
                                    else
                                    {
                                        procEvent = new CommandExecutedEventArgs(eventCommand, ioPortReading, (uint)usErrorCode, syncFlags.ContainsKey(eventCommand) ? syncFlags[eventCommand] : false);
                                    }
                                    finishedEvents.TryGetValue(eventCommand, out eventFinished);
                                }

                                // When a thread is waiting for the unit state and F0 is present,
                                // F0 is stored in f0UnitState and eventUnitStateAvailable is
                                // released. The sensor check below and the failure path also read
                                // f0UnitState.
                                if (eventUnitStateAvailable != null && e.Response.ContainsKey("F0"))
                                {
                                    f0UnitState = e.Response["F0"];
                                    eventUnitStateAvailable.Set();
                                }

                                // The service list is rebuilt on every ST completion. It holds
                                // motors and solenoids marked NearLife, plus sensors picked by one
                                // of two rules chosen by SensorMaintenanceThreshold.
                                List<PartInfo> requireService = new List<PartInfo>();
                                if (deviceState.Status.Motors != null)
                                {
                                    requireService.AddRange(deviceState.Status.Motors.Where(m => m.NearLife).Select(m => m.PartInfo).ToList());
                                }
                                if (deviceState.Status.Solenoids != null)
                                {
                                    requireService.AddRange(deviceState.Status.Solenoids.Where(s => s.NearLife).Select(s => s.PartInfo).ToList());
                                }
                                // With a threshold of 0, element 17 of the stored F0 state is
                                // decoded only when its bytes differ from maintRequired, the copy
                                // decoded last time. Any sensor whose maintenance level is not
                                // None is then listed. Unchanged bytes add no sensors.
                                if (unitSettings.SensorMaintenanceThreshold == 0 && f0UnitState != null && maintRequired.SequenceEqual((byte[])f0UnitState.Elements[17].Value) == false)
                                {
                                    requireService.AddRange(unitMaintenance.DecodeSensorData(null, (byte[])f0UnitState.Elements[17].Value, null, null, null).SensorInfos
                                        .Where(s => s.MaintenanceLevel != SensorMaintenanceLevel.None).Select(s => s.PartInfo).ToList());
                                    maintRequired = (byte[])f0UnitState.Elements[17].Value;
                                }
                                else if (unitSettings.SensorMaintenanceThreshold != 0 && sensorlLevelValue != null && sensorlLevelValue.Count > 0)
                                {
                                    // With a nonzero threshold, the SI level values are used
                                    // instead, and a sensor is listed when its level is at or
                                    // above the threshold. For example, with a threshold of 50,
                                    // levels 60 and 40 list only the first sensor.
                                    requireService.AddRange(unitMaintenance.DecodeSensorData(null, null, sensorlLevelValue.ToArray(), null, null).SensorInfos
                                        .Where(s => s.MaintenanceLevelValue >= (ushort)unitSettings.SensorMaintenanceThreshold).Select(s => s.PartInfo).ToList());
                                }

                                //Check, if body is the same as previously send event.
                                if (requireService.Count > 0 && partsRequiringService.Select(p => p.Code).OrderBy(p => p).SequenceEqual(requireService.Select(p => p.Code).OrderBy(p => p).ToList()) == false)
                                {
                                    // Codes are sorted before comparison, so order does not
                                    // matter: a list A,B after a sent list B,A fires nothing. A
                                    // new set is stored sorted by code and sent once. An empty
                                    // result fires nothing and keeps the previous list.
                                    partsRequiringService = requireService.OrderBy(p => p.Code).ToList();
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.MaintenanceRequired, requireService.ToArray()));
                                }

                                #endregion S0

                                break;

                            #endregion //S0

                            #region FP

                            case KnownCommands.FP:

                                #region FP

                                // FP reports only when it is the last command in the queue.
                                // blConnectFinished below is set in every case.
                                if (IsLastCommandInQueue())
                                {
                                    if (appliedCashUnits != null)
                                    {
                                        // Each device cash unit takes Status, Count, Currency and
                                        // Mode from the applied unit with the same Position, and
                                        // the updated value is stored back at the same index.
                                        for (int cu = 0; cu < cashUnits.Count; cu++)
                                        {
                                            CashUnit entryCU = cashUnits[cu];
                                            CashUnit appliedCU = appliedCashUnits.FirstOrDefault((a => a.Position.Equals(cashUnits[cu].Position)));
                                            entryCU.Status = appliedCU.Status;
                                            entryCU.Count = appliedCU.Count;
                                            entryCU.Currency = appliedCU.Currency;
                                            entryCU.Mode = appliedCU.Mode;
                                            cashUnits[cu] = entryCU;
                                        }
                                    }
                                    // Polling restarts before the event is raised. The event
                                    // payload depends on the operation: RefillUnit gets device
                                    // state, DispenseCash gets the dispensed units and notes, and
                                    // anything else gets the cash units.
                                    StartStateWatchTimer();
                                    if ((executingCommand & CommandType.RefillUnit) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.RefillUnit, deviceState, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false);
                                    }
                                    else if ((executingCommand & CommandType.DispenseCash) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnitsDispensed.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false);
                                    }
                                    else
                                    {
                                        procEvent = new CommandExecutedEventArgs(executingCommand, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                    }
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                }

                                blConnectFinished = true;

                                break;

                            #endregion //FP

                            #endregion //FP
                            #region CR

                            case KnownCommands.CR:

                                #region CR

                                // CR completions before the last queued command only advance the
                                // queue.
                                if (!IsLastCommandInQueue())
                                {
                                    break;
                                }

                                // The first flag found, checked in the order Connect, Reconnect,
                                // SetAcceptedNotes, SetDeviceCashUnits, decides the event. For
                                // example, Connect|SetDeviceCashUnits reports Connect. When no
                                // flag matches, no event is raised.
                                CommandType procCommand = CommandType.None;
                                if ((executingCommand & CommandType.Connect) > 0)
                                {
                                    procCommand = CommandType.Connect;
                                }
                                else if ((executingCommand & CommandType.Reconnect) > 0)
                                {
                                    procCommand = CommandType.Reconnect;
                                }
                                else if ((executingCommand & CommandType.SetAcceptedNotes) > 0)
                                {
                                    procCommand = CommandType.SetAcceptedNotes;
                                }
                                else if ((executingCommand & CommandType.SetDeviceCashUnits) > 0)
                                {
                                    procCommand = CommandType.SetDeviceCashUnits;
                                }

                                if (procCommand == CommandType.None)
                                {
                                    break;
                                }
                                procEvent = new CommandExecutedEventArgs(procCommand, (uint)usErrorCode, syncFlags.ContainsKey(procCommand) ? syncFlags[procCommand] : false);
                                finishedEvents.TryGetValue(procCommand, out eventFinished);

                                #endregion //CR

                                break;

                            #endregion //CR

                            #region IV + DD

                            case KnownCommands.IV:
                            case KnownCommands.DD:

                                #region IV + DD

                                // G0 is optional. Any invalid signatures extracted from it are
                                // raised together as one InputP6 service event.
                                List<P6SignatureData> invalidSignatures = new List<P6SignatureData>();
                                List<NoteIDCount> invalidNotes = new List<NoteIDCount>();
                                DParameter parameterG0 = null;
                                if (e.Response.TryGetValue("G0", out parameterG0))
                                {
                                    ExtractInvalidNotes(parameterG0, ref invalidSignatures, ref invalidNotes);
                                }

                                //Fire events
                                if (invalidSignatures.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputP6, invalidSignatures.ToArray()));
                                }

                                // Notes sent to the cash pocket while the FLCS sensor reads On
                                // raise InputRefuse. An FLCS entry is then added to sensorsToWatch
                                // once, with state On and maintenance level NA. An existing entry
                                // is left as it is.
                                ProcessedNote[] noteLocationCashPocket = processedNotes.Where(n => n.Destination == NoteLocation.CashPocket).ToArray();
                                if (noteLocationCashPocket != null && noteLocationCashPocket.Length > 0)
                                {
                                    if (deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code.Equals("FLCS")).CurrentState == SensorState.On)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputRefuse));
                                        //Add pseudo sensor
                                        if (!sensorsToWatch.ContainsKey("FLCS"))
                                        {
                                            sensorsToWatch.Add("FLCS", new SensorInfo()
                                            {
                                                PartInfo = new PartInfo()
                                                {
                                                    Code = "FLCS"
                                                },
                                                CurrentState = SensorState.On
                                                ,
                                                MaintenanceLevel = SensorMaintenanceLevel.NA
                                            });
                                        }
                                    }
                                }

                                List<NoteDenominationAmount> notesDenomination = new List<NoteDenominationAmount>();
                                // Notes whose destination is in acceptedDestinations, other than
                                // the cash pocket, are grouped by currency and denomination and
                                // counted. For example, two 10s and one 20 of one currency give
                                // two bill entries with amounts 2 and 1.
                                foreach (var noteGroup in from s in processedNotes
                                                  where acceptedDestinations.Contains(s.Destination) && s.Destination != NoteLocation.CashPocket
                                                  group s by new
                                                  {
                                                      Currency = s.Currency,
                                                      Denomination = s.Denomination
                                                  } into g
                                                  select new { k = g.Key, c = g.Count() })
                                {
                                    notesDenomination.Add(new NoteDenominationAmount()
                                    {
                                        CashType = ControllerDeviceType.Bill,
                                        Currency = noteGroup.k.Currency,
                                        Denomination = (uint)noteGroup.k.Denomination,
                                        Amount = (uint)noteGroup.c
                                    });
                                }
                                // The rejected count covers every note not in the cash pocket
                                // whose category is neither Genuine nor Test. For example, 5 notes
                                // with 1 in the pocket, 1 Genuine, 1 Test and 2 of other
                                // categories give 2.
                                uint uiRejected = (uint)processedNotes.Count(n => n.Destination != NoteLocation.CashPocket && n.Category != ProcessedNoteCategory.Genuine && n.Category != ProcessedNoteCategory.Test);
                                // cashedInNotes grows with each accept completion, while
                                // uiRejectedNotes is replaced by this completion's count.
                                cashedInNotes.AddRange(notesDenomination);
                                uiRejectedNotes = uiRejected;

                                procEvent = new CommandExecutedEventArgs(CommandType.AcceptCash, notesDenomination.ToArray(), uiRejected, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false);
                                finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                break;

                                #endregion //IV + DD

                            #endregion //IV + DD

                            #region DP

                            case KnownCommands.DP:

                                #region DP

                                // DP closes AcceptCash with the error code only, carrying no note
                                // data.
                                procEvent = new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false);
                                finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                break;

                                #endregion //DP

                            #endregion //DP

                            #region BK

                            case KnownCommands.BK:

                                #region BK

                                // Rolled-back notes come from the optional G1 parameter, and the
                                // rejected count in the event is always 0. On success, the FLCS
                                // entry is added to sensorsToWatch unconditionally when absent.
                                List<NoteDenominationAmount> notesRolledBack = new List<NoteDenominationAmount>();
                                DParameter bkG1 = null;
                                if(e.Response != null && e.Response.TryGetValue("G1", out bkG1))
                                {
                                    ExtractNotesFromGXParameters(bkG1, ref notesRolledBack);
                                }

                                procEvent = new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, notesRolledBack.ToArray(), 0, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RollbackAcceptCash) ? syncFlags[CommandType.RollbackAcceptCash] : false);
                                finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out eventFinished);
                                //Add pseudo sensor
                                if (!sensorsToWatch.ContainsKey("FLCS")) {
                                    sensorsToWatch.Add("FLCS", new SensorInfo() {
                                        PartInfo = new PartInfo() {
                                            Code = "FLCS"
                                        },
                                        CurrentState = SensorState.On
                                        , MaintenanceLevel = SensorMaintenanceLevel.NA
                                    });
                                }
                                break;

                                #endregion //BK

                            #endregion //BK

                            #region WC

                            case KnownCommands.WC:

                                #region WC

                                //Extract acknowledged cash units and notes
                                DParameter parameterWCG1 = null;
                                // G0 fills cashUnitsDispensed and G1 fills dispensedNotes. Both
                                // fields are passed by reference to the extract helpers and then
                                // sent in the event. ItemsPresented and the FLCS entry follow only
                                // when notes were reported.
                                if (e.Response != null && e.Response.ContainsKey("G0"))
                                {
                                    ExtractDispensedNotes(e.Response["G0"], ref cashUnitsDispensed);
                                }
                                if (e.Response != null && e.Response.TryGetValue("G1", out parameterWCG1))
                                {
                                    ExtractNotesFromGXParameters(parameterWCG1, ref dispensedNotes);
                                }
                                procEvent = new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnitsDispensed.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false);
                                finishedEvents.TryGetValue(CommandType.DispenseCash, out eventFinished);
                                if (dispensedNotes.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));
                                    //Add pseudo sensor
                                    if (!sensorsToWatch.ContainsKey("FLCS"))
                                    {
                                        sensorsToWatch.Add("FLCS", new SensorInfo()
                                        {
                                            PartInfo = new PartInfo()
                                            {
                                                Code = "FLCS"
                                            },
                                            CurrentState = SensorState.On
                                            ,
                                            MaintenanceLevel = SensorMaintenanceLevel.NA
                                        });
                                    }
                                }
                                break;

                                #endregion //WC

                            #endregion //WC

                            #region WP

                            case KnownCommands.TC:
                                // TC and S1 jump to the WP and S3 handling only on the last queued
                                // command. Earlier completions do nothing. WP passes 0 as the
                                // error code, which matches usErrorCode in this branch.
                                if (!IsLastCommandInQueue()) break;
                                goto case KnownCommands.WP;
                            case KnownCommands.WP:

                                #region WP

                                procEvent = new CommandExecutedEventArgs(CommandType.EmptyUnit, deviceState, 0, syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false);
                                finishedEvents.TryGetValue(CommandType.EmptyUnit, out eventFinished);
                                break;

                                #endregion //WP

                            #endregion //WP

                            #region S3

                            case KnownCommands.S1:
                                if (!IsLastCommandInQueue()) break;
                                goto case KnownCommands.S3;
                            case KnownCommands.S3:

                                #region S3

                                procEvent = new CommandExecutedEventArgs(CommandType.RefillUnit, deviceState, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false);
                                finishedEvents.TryGetValue(CommandType.RefillUnit, out eventFinished);
                                break;

                                #endregion //S3

                            #endregion //S3

                            case KnownCommands.SO:
                            case KnownCommands.SC:
                                // SO and SC report under whichever operation is running, using
                                // that operation's own sync flag and handle.
                                procEvent = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                break;

                            #region SB

                            case KnownCommands.SB:

                                #region SB

                                // Collected data is saved with the block number and device info,
                                // and the resulting path goes in the event. The event is skipped
                                // while eventExtractingMaintenanceLogs is signaled; WaitOne(0)
                                // checks without blocking. With no data, an empty path is
                                // reported. The handle is reset afterward, so the next SB reports
                                // again.
                                if (bvInfo != null && bvInfo.Count > 0)
                                {
                                    string savedPath = SaveDailyMaintBVInfo("G960", i3DevInfo, uiBVBlockNumber, ref bvInfo);
                                    if (eventExtractingMaintenanceLogs == null || !eventExtractingMaintenanceLogs.WaitOne(0))
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.ExtractTransactions, savedPath, 0, syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false, true);
                                    }
                                }

                                else if (eventExtractingMaintenanceLogs == null || !eventExtractingMaintenanceLogs.WaitOne(0))
                                {
                                    procEvent = new CommandExecutedEventArgs(CommandType.ExtractTransactions, string.Empty, 0, syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false, true);
                                }

                                if (eventExtractingMaintenanceLogs != null)
                                    eventExtractingMaintenanceLogs.Reset();

                                break;

                                #endregion //SB

                            #endregion //SB
                            #region SG

                            case KnownCommands.SG:

                                #region SG

                                // The list is recreated on each SG completion and holds only the
                                // processedSignature field. When bvInfo is empty, that object is
                                // added as it stands.
                                signatures = new List<NoteSignature>();

                                if (bvInfo != null && bvInfo.Count > 0)
                                {
                                    // The chunks in bvInfo are joined and mapped onto the header
                                    // structure. The serial number is read as ASCII.
                                    NoteSignatureHeader signatureHeader = Utilities.BytesToStructure<NoteSignatureHeader>(bvInfo.SelectMany(b => b).ToArray());
                                    processedSignature.SerialNumber = Encoding.ASCII.GetString(signatureHeader.SerialNumber);
                                    // DataLength is passed through ReverseNumber before it is
                                    // compared. Only data longer than 1688 goes on to build an
                                    // image.
                                    if (Utilities.ReverseNumber(signatureHeader.DataLength) > 1688)
                                    {
                                        NoteSignatureData signatureData = Utilities.BytesToStructure<NoteSignatureData>(bvInfo.SelectMany(b => b).ToArray());
                                        byte[] widthBytes = new byte[2];
                                        // Width and height are two-byte big-endian values at
                                        // offsets 696 and 698 of Various. Reversing them gives the
                                        // order BitConverter reads on little-endian machines. For
                                        // example, bytes 0x01 0x40 give 320.
                                        Buffer.BlockCopy(signatureHeader.Various, 696, widthBytes, 0, 2);
                                        Array.Reverse(widthBytes);  //Big Endian..
                                        processedSignature.Width = BitConverter.ToUInt16(widthBytes, 0);
                                        byte[] heightBytes = new byte[2];
                                        Buffer.BlockCopy(signatureHeader.Various, 698, heightBytes, 0, 2);
                                        Array.Reverse(heightBytes);  //Big Endian..
                                        processedSignature.Height = BitConverter.ToUInt16(heightBytes, 0);

                                        if (processedSignature.Width != 0 && processedSignature.Height != 0)
                                        {
                                            // The image is one byte per pixel, width times height
                                            // bytes copied from ImageSerial. For example, 320 by
                                            // 120 copies 38400 bytes.
                                            byte[] imgData = new byte[processedSignature.Width * processedSignature.Height];
                                            Buffer.BlockCopy(signatureData.ImageSerial, 0, imgData, 0, imgData.Length);

                                            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap((int)processedSignature.Width, (int)processedSignature.Height,
                                                System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                                            var bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0,
                                                (int)processedSignature.Width, (int)processedSignature.Height),
                                                System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                                            // Rows are copied one at a time because the bitmap
                                            // stride is padded to a multiple of 4 bytes. Row r
                                            // reads from offset r times width and writes to Scan0
                                            // plus r times Stride. For example, a width of 321
                                            // gives a stride of 324.
                                            for (int row = 0; row < (int)processedSignature.Height; row++)
                                            {
                                                System.Runtime.InteropServices.Marshal.Copy(imgData, row * (int)processedSignature.Width,
                                                    new IntPtr(bmpData.Scan0.ToInt64() + (long)row * bmpData.Stride), (int)processedSignature.Width);
                                            }
                                            bitmap.UnlockBits(bmpData);

                                            //Recreate the palette as a grayscale ramp
                                            System.Drawing.Imaging.ColorPalette cp = bitmap.Palette;
                                            // An indexed 8-bit bitmap needs an explicit palette.
                                            // Setting entry i to (i,i,i) makes each byte value
                                            // show as that gray level.
                                            for (int i = 0; i < 256; i++)
                                            {
                                                cp.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                                            }
                                            bitmap.Palette = cp;

                                            using (MemoryStream ms = new MemoryStream())
                                            {
                                                // The bitmap is encoded as BMP bytes and stored on
                                                // the signature before it is added to the list
                                                // below.
                                                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                                                processedSignature.ImageSerial = ms.ToArray();
                                            }
                                        }
                                    }
                                }

                                signatures.Add(processedSignature);

                                procEvent = new CommandExecutedEventArgs(CommandType.GetNoteSignature, signatures.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.GetNoteSignature) ? syncFlags[CommandType.GetNoteSignature] : false);
                                finishedEvents.TryGetValue(CommandType.GetNoteSignature, out eventFinished);
                                break;

                                #endregion //SG
                            #endregion //SG

                            #region RT

                            case KnownCommands.RT:

                                #region RT

                                if ((executingCommand & CommandType.ResetUnit) > 0)
                                {
                                    // A reset reported through RT always passes true for the sync
                                    // flag and does not consult syncFlags.
                                    procEvent = new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usErrorCode, true);
                                    finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                    break;
                                }

                                // While upload entries remain, RT either puts an ID command at the
                                // head of the queue, so it runs before anything already waiting,
                                // or continues the upload directly. That ID completion then clears
                                // blIDCallRequired and resumes the upload.
                                if (fwUpload != null && fwUpload.Count > 0)
                                {
                                    if (blIDCallRequired)
                                    {
                                        DCommand cmdID = null;
                                        List<CommandQueueEntry> cmdQueue = new List<CommandQueueEntry>();

                                        cmdID = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                        DParameter parameterI2 = cmdID.requestParams["I2"];
                                        FillParameterI2(ref parameterI2);
                                        cmdID.requestParams["I2"] = parameterI2;
                                        cmdQueue.Add(new CommandQueueEntry(KnownCommands.ID, cmdID, false));
                                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(executingCommand, cmdQueue));
                                        eventQueueAdded.Set();
                                    }
                                    else
                                    {
                                        ContinueFWUpload();
                                    }
                                    break;
                                }

                                // The first RT after the upload entries are gone clears
                                // blUploadingFW and sends FWUploadEnd once.
                                if (blUploadingFW)
                                {
                                    blUploadingFW = false;
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadEnd));
                                }

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    #region Connect/Reconnect

                                    // A connect after RT resets state and kcIssued without
                                    // touching blFirstConnect. It then queues ID followed by SI as
                                    // one entry tagged Connect or Reconnect.
                                    kcIssued = KnownCommands.None;
                                    deviceState = new DeviceState();
                                    supportedNotes = new List<Currency>();
                                    availableNotes = new List<Currency>();
                                    cashUnits = new List<CashUnit>();
                                    usErrorCode = 0;

                                    DCommand cmd = null;
                                    List<CommandQueueEntry> cmdQueue = new List<CommandQueueEntry>();

                                    #region ID Command
                                    cmd = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                    DParameter parameterI2 = cmd.requestParams["I2"];
                                    FillParameterI2(ref parameterI2);
                                    cmd.requestParams["I2"] = parameterI2;
                                    cmdQueue.Add(new CommandQueueEntry(KnownCommands.ID, cmd, false));
                                    #endregion

                                    cmdQueue.Add(new CommandQueueEntry(KnownCommands.SI, dLevel.CreateCommand(KnownCommands.SI.ToString(), false), true));

                                    //Add command into queue.
                                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect, cmdQueue));

                                    eventQueueAdded.Set();

                                    #endregion //Connect/Reconnect
                                }
                                else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                {
                                    #region UpdateFirmware

                                    // When a firmware update ends on RT, polling restarts and the
                                    // UpdateFirmware event always passes true for the sync flag.
                                    StartStateWatchTimer();
                                    procEvent = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usErrorCode, true);
                                    finishedEvents.TryGetValue(CommandType.UpdateFirmware, out eventFinished);

                                    #endregion //UpdateFirmware
                                }
                                break;

                                #endregion //RT

                            #endregion //RT

                            #region LD

                            case KnownCommands.LD:

                                #region LD

                                // ElementAt(0) takes the first upload entry in enumeration order.
                                // A ChunkNumber of 0 on it finishes the upload; any other value
                                // sends the next chunk.
                                if (fwUpload.ElementAt(0).Value.ChunkNumber == 0)
                                {
                                    FinishFWUpload();
                                }
                                else
                                {
                                    ContinueFWUpload();
                                }
                                break;

                                #endregion //LD

                            #endregion //LD

                            #region LE

                            case KnownCommands.LE:

                                #region LE

                                // LE is followed by RT, whose completion is handled in the RT case
                                // above.
                                SendRTCommand();
                                break;

                                #endregion //LE

                            #endregion //LE

                            #region HT

                            case KnownCommands.HT:

                                #region HT
                                // If the eventRASRunning handle is signaled, it is dropped and its
                                // timer is disposed, with any dispose exception ignored. The
                                // cancel result is reported only on the last queued command.
                                if (eventRASRunning != null && eventRASRunning.WaitOne(0))
                                {
                                    eventRASRunning = null;
                                    if (timerRASControl != null)
                                    {
                                        try { timerRASControl.Dispose(); }
                                        catch { }
                                        timerRASControl = null;
                                    }
                                }

                                if (!IsLastCommandInQueue())
                                {
                                    break;
                                }

                                procEvent = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false);
                                finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                #endregion //HT

                                break;

                            #endregion //HT

                            #region SY

                            case KnownCommands.SY:

                                #region SY

                                // SY clears kcIssued, stops the control thread and skips
                                // VerifyQueue. The link is then closed or reopened, with
                                // Disconnect checked before Reconnect.
                                kcIssued = KnownCommands.None;

                                StopMainControlThread();
                                blForceExitRequired = true;

                                if ((executingCommand & CommandType.Disconnect) > 0)
                                {
                                    dLevel.Disconnect();
                                    break;
                                }
                                if ((executingCommand & CommandType.Reconnect) > 0)
                                {
                                    dLevel.Reconnect();
                                    break;
                                }
                                break;

                                #endregion //SY

                            #endregion //SY

                            #region RS

                            case KnownCommands.RS:

                                #region RS

                                // RS reports under UpdateFirmware and skips the queue check at the
                                // end.
                                CommandType resSecCmd = (executingCommand & CommandType.UpdateFirmware) > 0 ? CommandType.UpdateFirmware : CommandType.UpdateFirmware;
                                procEvent = new CommandExecutedEventArgs(resSecCmd, (uint)usErrorCode, syncFlags.ContainsKey(resSecCmd) ? syncFlags[resSecCmd] : false);
                                finishedEvents.TryGetValue(resSecCmd, out eventFinished);
                                blForceExitRequired = true;
                                break;

                                #endregion //RS

                            #endregion RS

                            #region LG

                            case KnownCommands.LG:

                                #region LG

                                // Collected log chunks are passed with the device info to
                                // FillDailyMaintFWLog. A null list is replaced by an empty one so
                                // that flattening below still works.
                                if(logInfo != null && logInfo.Count > 0)
                                {
                                    FillDailyMaintFWLog(i3DevInfo, ref logInfo);
                                }
                                else if(logInfo == null)
                                {
                                    logInfo = new List<byte[]>();
                                }

                                // The log is saved and FWLogAvailable raised only when error text
                                // was captured for the extraction and no explicit ExtractDeviceLog
                                // is running. Save failures are swallowed.
                                if(logInfo != null && logInfo.Count > 0 && !string.IsNullOrWhiteSpace(strLogError) && (executingCommand & CommandType.ExtractDeviceLog) == 0)
                                {
                                    try
                                    {
                                        string savedPath = SaveDailyMaintFWLog(strLogError, ref logInfo);
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.FWLogAvailable, savedPath));
                                    }
                                    catch { }
                                }

                                if(!IsLastCommandInQueue())
                                {
                                    break;
                                }
                                CommandType lgCommand = executingCommand;
                                // All chunks become one byte array inside a one-element jagged
                                // array. For example, chunks of 3 and 2 bytes give a single 5-byte
                                // array.
                                byte[][] logBytewise = { logInfo.SelectMany(b => b).ToArray() };
                                procEvent = new CommandExecutedEventArgs(lgCommand, logBytewise, (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                break;

                                #endregion //LG

                            #endregion //LG

                        }
                        #endregion //Commands processing
                    }
                    #endregion //Successful commands processing

                    #region Failed commands processing
                    else
                    {
                        #region Commands processing

                        // Failures are only handled while an operation is running.
                        if (executingCommand != CommandType.None)
                        {
                            #region Remove Failed Command
                            // The head queue entry is dropped when its CommandType shares a flag
                            // with the running operation, so the rest of that entry's commands are
                            // not sent.
                            lock (configurationQueue)
                            if (configurationQueue.Count > 0 && (configurationQueue.ElementAt(0).CommandType & executingCommand) > 0)
                            {
                                configurationQueue.RemoveAt(0);
                            }
                            #endregion

                            // Error code 32000 raises no ErrorOccurred event. The AcceptCash cases
                            // below treat it specially.
                            if (usErrorCode != 32000)
                            {
                                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
                            }

                            switch (kCommand)
                            {
                                #region WC

                                case KnownCommands.WC:

                                    #region WC

                                    //Extract acknowledged cash units and notes
                                    DParameter parameterWCG1 = null;
                                    if (e.Response != null && e.Response.ContainsKey("G0"))
                                    {
                                        ExtractDispensedNotes(e.Response["G0"], ref cashUnitsDispensed);
                                    }
                                    if (e.Response != null && e.Response.TryGetValue("G1", out parameterWCG1))
                                    {
                                        ExtractNotesFromGXParameters(parameterWCG1, ref dispensedNotes);
                                    }
                                    procEvent = new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnitsDispensed.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false);
                                    finishedEvents.TryGetValue(CommandType.DispenseCash, out eventFinished);
                                    // When a failed dispense still reported notes, PartialDispense
                                    // and ItemsPresented are raised and the FLCS entry is added.
                                    // When it reported none, IncompleteDispense is raised.
                                    if (dispensedNotes.Count > 0)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.PartialDispense));
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));
                                        //Add pseudo sensor
                                        if (!sensorsToWatch.ContainsKey("FLCS"))
                                        {
                                            sensorsToWatch.Add("FLCS", new SensorInfo()
                                            {
                                                PartInfo = new PartInfo()
                                                {
                                                    Code = "FLCS"
                                                },
                                                CurrentState = SensorState.On
                                                ,
                                                MaintenanceLevel = SensorMaintenanceLevel.NA
                                            });
                                        }
                                    }
                                    else
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteDispense));
                                    }
                                    break;

                                #endregion //WC

                                #endregion //WC

                                #region IV + DD

                                case KnownCommands.IV:
                                case KnownCommands.DD:

                                    #region IV + DD

                                    bool eventFinishedAc = syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false;
                                    // For a synchronous AcceptCash that ends with 32000, or after
                                    // blCashInAbortFinish, the result is deferred. The response
                                    // and error are stored, VerifyQueue is skipped and no event is
                                    // raised. A later failed HT completion reports it. With
                                    // ContinuousCashIn, 32000 is stored as 0.
                                    if((eventFinishedAc && usErrorCode == 32000) || blCashInAbortFinish)
                                    {
                                        blForceExitRequired = true;
                                        responseAcceptCash = e.Response;
                                        usAcceptCashError = (usErrorCode == 32000 && (bool)unitSettings.ContinuousCashIn) ? (ushort)0 : usErrorCode;
                                    }
                                    else
                                    {
                                        Dictionary<CashUnitPosition, List<NoteDenominationAmount>> notesPIPosition = new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                        // Otherwise the result is reported now, excluding notes at
                                        // INOUT. cashedInNotes grows, uiRejectedNotes is updated
                                        // by reference, and any deferred response is cleared.
                                        ExtractAcceptedNotes(e.Response, ref notesPIPosition, ref uiRejectedNotes);

                                        cashedInNotes.AddRange(notesPIPosition.Where(a => a.Key != CashUnitPosition.INOUT).SelectMany(v => v.Value));
                                        responseAcceptCash = null;
                                        procEvent = new CommandExecutedEventArgs(
                                            CommandType.AcceptCash,
                                            notesPIPosition.Where(a => a.Key != CashUnitPosition.INOUT).SelectMany(v => v.Value).ToArray(),
                                            uiRejectedNotes,
                                            (uint)((usErrorCode == 32000 && (bool)unitSettings.ContinuousCashIn) ? 0 : usErrorCode),
                                            eventFinishedAc);
                                    }
                                    finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                    break;
                                    #endregion //IV + DD

                                #endregion //IV + DD

                                #region BK

                                case KnownCommands.BK:

                                    #region BK

                                    List<NoteDenominationAmount> notesRolledBackErr = new List<NoteDenominationAmount>();
                                    DParameter bkG1 = null;
                                    if (e.Response != null && e.Response.TryGetValue("G1", out bkG1))
                                    {
                                        // A failed rollback reports the notes from G1 like the
                                        // success path, but adds no FLCS entry.
                                        ExtractNotesFromGXParameters(bkG1, ref notesRolledBackErr);
                                    }

                                    procEvent = new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, notesRolledBackErr.ToArray(), 0, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RollbackAcceptCash) ? syncFlags[CommandType.RollbackAcceptCash] : false);
                                    finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out eventFinished);

                                    break;

                                    #endregion //BK

                                #endregion //BK

                                #region S3

                                case KnownCommands.S3:

                                    #region S3

                                    // ExtractReplenishedNotes runs with no arguments. Any notes it
                                    // leaves in replenishedNotes raise IncompleteReplenish before
                                    // the RefillUnit result is reported.
                                    ExtractReplenishedNotes();
                                    if (replenishedNotes.Count > 0)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteReplenish));
                                    }

                                    procEvent = new CommandExecutedEventArgs(CommandType.RefillUnit, deviceState, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false);
                                    finishedEvents.TryGetValue(CommandType.RefillUnit, out eventFinished);
                                    break;

                                #endregion //S3

                                #endregion //S3

                                #region WP

                                case KnownCommands.WP:

                                    #region WP

                                    procEvent = new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false);
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                    break;

                                    #endregion //WP

                                #endregion //WP

                                #region MJ

                                case KnownCommands.MR:
                                case KnownCommands.JR:
                                case KnownCommands.RJ:
                                case KnownCommands.MJ:

                                    #region MJ

                                    // A failed reset reports the cash units as last read, without
                                    // refreshing them.
                                    procEvent = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false);
                                    finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                    break;

                                    #endregion //MJ

                                #endregion //MJ

                                #region SY

                                case KnownCommands.SY:
                                    // On failure, SY still stops the thread and closes or reopens
                                    // the link, exactly as on success.
                                    kcIssued = KnownCommands.None;

                                    StopMainControlThread();
                                    blForceExitRequired = true;

                                    if ((executingCommand & CommandType.Disconnect) > 0)
                                    {
                                        dLevel.Disconnect();
                                    }
                                    else if ((executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        dLevel.Reconnect();
                                    }

                                    break;

                                #endregion //SY

                                #region HT

                                case KnownCommands.HT:

                                    #region HT

                                    // A failed HT skips VerifyQueue. A deferred AcceptCash is
                                    // decoded from the stored response and raised directly with
                                    // the stored error and true. This is skipped only when
                                    // abort-finish is set and HT is not last. The stored response
                                    // is cleared in both cases.
                                    blForceExitRequired = true;
                                    if ((executingCommand & CommandType.AcceptCash) > 0)
                                    {
                                        if (responseAcceptCash != null)
                                        {
                                            Dictionary<CashUnitPosition, List<NoteDenominationAmount>> notesPIPosition = new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                            uint rejectedNotes = 0;
                                            ExtractAcceptedNotes(responseAcceptCash, ref notesPIPosition, ref rejectedNotes);

                                            if (!blCashInAbortFinish || IsLastCommandInQueue())
                                            {
                                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(
                                                    CommandType.AcceptCash,
                                                    notesPIPosition.Where(a => a.Key != CashUnitPosition.INOUT).SelectMany(v => v.Value).ToArray(),
                                                    rejectedNotes,
                                                    (uint)usAcceptCashError,
                                                    true));
                                            }
                                            responseAcceptCash = null;
                                        }

                                        // After any deferred AcceptCash result, CancelLastCommand
                                        // is reported if that flag is also set on the running
                                        // operation.
                                        if ((executingCommand & CommandType.CancelLastCommand) > 0)
                                        {
                                            procEvent = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false);
                                            finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                        }
                                    }
                                    else if ((executingCommand & CommandType.Disconnect) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false);
                                        finishedEvents.TryGetValue(CommandType.Disconnect, out eventFinished);
                                    }
                                    else
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false);
                                        finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                    }
                                    break;
                                #endregion //HT

                                #endregion HT

                                #region LD

                                case KnownCommands.LD:
                                case KnownCommands.LE:

                                    #region LD

                                    // A failed LD or LE abandons the upload: pending chunks are
                                    // cleared and polling restarts. The failure is reported as
                                    // Connect when connecting, otherwise as UpdateFirmware.
                                    fwUpload.Clear();
                                    StartStateWatchTimer();

                                    CommandType eventFW = (executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.UpdateFirmware;
                                    procEvent = new CommandExecutedEventArgs(eventFW, (uint)usErrorCode, syncFlags.ContainsKey(eventFW) ? syncFlags[eventFW] : false);
                                    finishedEvents.TryGetValue(eventFW, out eventFinished);
                                    break;

                                #endregion //LD

                                #endregion //LD

                                #region RS

                                case KnownCommands.RS:

                                    #region RS

                                    CommandType resSecCmd = (executingCommand & CommandType.UpdateFirmware) > 0 ? CommandType.UpdateFirmware : CommandType.UpdateFirmware;
                                    procEvent = new CommandExecutedEventArgs(resSecCmd, (uint)usErrorCode, syncFlags.ContainsKey(resSecCmd) ? syncFlags[resSecCmd] : false);
                                    finishedEvents.TryGetValue(resSecCmd, out eventFinished);
                                    blForceExitRequired = true;
                                    break;

                                #endregion //RS

                                #endregion RS

                                #region RT

                                case KnownCommands.RT:

                                    #region RT

                                    // Flags are checked in the order Connect, Reconnect,
                                    // ResetUnit, UpdateFirmware. Only the UpdateFirmware branch
                                    // also clears the upload and restarts polling.
                                    if ((executingCommand & CommandType.Connect) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.Connect, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.Connect) ? syncFlags[CommandType.Connect] : false);
                                        finishedEvents.TryGetValue(CommandType.Connect, out eventFinished);
                                    }

                                    else if ((executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.Reconnect, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.Reconnect) ? syncFlags[CommandType.Reconnect] : false);
                                        finishedEvents.TryGetValue(CommandType.Reconnect, out eventFinished);
                                    }

                                    else if ((executingCommand & CommandType.ResetUnit) > 0)
                                    {
                                        procEvent = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false);
                                        finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                    {
                                        fwUpload.Clear();
                                        StartStateWatchTimer();

                                        procEvent = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usErrorCode, syncFlags.ContainsKey(CommandType.UpdateFirmware) ? syncFlags[CommandType.UpdateFirmware] : false);
                                        finishedEvents.TryGetValue(CommandType.UpdateFirmware, out eventFinished);
                                    }
                                    break;

                                #endregion //RT

                                #endregion RT

                                #region Default

                                default:

                                    #region Default
                                    if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        #region Error during connection
                                        CommandType runCMD = (executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect;
                                        // If the connection was already marked established, the
                                        // connect is reported with error 0 and finished normally.
                                        // Otherwise it is torn down: the thread is stopped,
                                        // executingCommand is cleared, and an open link is closed.
                                        procEvent = new CommandExecutedEventArgs(runCMD, blConnectedOK ? 0 : (uint)usErrorCode, syncFlags.ContainsKey(runCMD) ? syncFlags[runCMD] : false);
                                        finishedEvents.TryGetValue(runCMD, out eventFinished);

                                        if (!blConnectedOK)
                                        {
                                            StopMainControlThread();
                                            executingCommand = CommandType.None;

                                            if (dLevel.IsConnected)
                                            {
                                                dLevel.Disconnect();
                                            }
                                        }
                                        else
                                        {
                                            StartStateWatchTimer();
                                            blConnectFinished = true;
                                        }
                                        #endregion //Error during connection
                                    }
                                    else if (e.Command != null && !e.Command.IsIgnorable)
                                    {
                                        #region Error during command
                                        // Other failures report only for non-ignorable commands
                                        // and only on the last queued command.
                                        if (IsLastCommandInQueue())
                                        {
                                            procEvent = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                            finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                        }
                                        #endregion //Error during command
                                    }
                                    break;

                                #endregion //Default

                                    #endregion //Default
                            }

                            #region Recover F0 Unit State if available and call UnitEvents
                            // After any handled failure, a stored F0 state is checked for
                            // remaining media. Parts found there are raised in one MediaDetected
                            // service event.
                            if (f0UnitState != null)
                            {
                                List<SensorInfo> LMD = new List<SensorInfo>();
                                ExtractMediaRemaining(f0UnitState, ref LMD);
                                if (LMD != null && LMD.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.MediaDetected, LMD.Select(s => s.PartInfo).ToArray()));
                                }
                            }
                            #endregion
                        }
                        #endregion //Commands processing
                    }
                    #endregion //Failed commands processing

                    usErrorCode = 0;

                    //Transaction number increments
                    if (e.Command != null && !transactionlessCommands.Any(c => e.Command.Name.Equals(c)))
                    {
                        // Commands not listed in transactionlessCommands advance the counter. On
                        // reaching 0x8FFF it restarts at 1. For example, 0x8FFE becomes 0x8FFF,
                        // which is then replaced by 1.
                        usTransactionNumber++;
                        if (usTransactionNumber == 0x8FFF)  //Loops back at 0x8FFF
                        {
                            usTransactionNumber = 1;
                        };
                    }

                    if (kCommand != KnownCommands.ST && (executingCommand & CommandType.GetDeviceCashUnits) == 0 && (executingCommand & CommandType.GetState) == 0)
                    {
                        // blUnitsChanded is raised for every completion except ST, and except
                        // during GetDeviceCashUnits or GetState operations.
                        blUnitsChanded = true;
                    }

                    #region Extract Error Log if applicable
                    if (blExtractLog && !blLogExtracted)
                    {
                        #region Force ExtractDeviceLog OK
                        // When a log extraction is requested and not yet done, logInfo is reset
                        // and HWError is captured as strLogError. An LG command tagged None and
                        // carrying this pass's finished handle goes to the head of the queue. The
                        // LG case later uses strLogError to save the log.
                        logInfo = new List<byte[]>();

                        strLogError = string.IsNullOrWhiteSpace(deviceState.Status.HWError) ? string.Empty : deviceState.Status.HWError;
                        List<CommandQueueEntry> cmdQueueLD = new List<CommandQueueEntry>();
                        cmdQueueLD.Add(new CommandQueueEntry(KnownCommands.LG, dLevel.CreateCommand(KnownCommands.LG.ToString(), false), false));
                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(CommandType.None, cmdQueueLD, eventFinished));
                        #endregion
                    }
                    #endregion

                    if (procEvent != null)
                    {
                        // The prepared event is raised before the finished handle is set, so the
                        // event has been raised by the time a waiting caller resumes.
                        InvokeCommandExecutedEvent(procEvent);
                    }

                    //Fire event finished first to avoid missing at sequential commands
                    if (eventFinished != null)
                    {
                        eventFinished.Set();
                    }

                    if (!blForceExitRequired)
                    {
                        // VerifyQueue receives the resource message as its error text.
                        VerifyQueue(kCommand, Properties.Resources.ERROR_CMD_PROCESS);
                    }

                    if (eventCommandExecuted != null)
                    {
                        // eventCommandExecuted is signaled last, after the queue check, for
                        // anything waiting on the end of a completion.
                        eventCommandExecuted.Set();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception passes its message to VerifyQueue, then signals the error and
                    // executed handles so their waiters are released. A procEvent already prepared
                    // is not raised.
                    VerifyQueue(kCommand, ex.Message);
                    if (eventErrorExecuting != null)
                    {
                        eventErrorExecuting.Set();
                    }
                    if (eventCommandExecuted != null)
                    {
                        eventCommandExecuted.Set();
                    }
                }
            }
        }

        #endregion //Private Methods
    }
}
