/*
 * Handles every completion callback from the dLevel command layer. It logs the exchange, maps the
 * command name onto KnownCommands, refreshes the cached device state and cash units, and then
 * either queues the next protocol step or reports the end of the operation held in
 * executingCommand. Follow-up steps are built with dLevel.CreateCommand, wrapped in
 * CommandExecutionEntry objects and added to configurationQueue under its lock, with
 * eventQueueAdded signalled afterwards; the RT firmware path inserts at the front instead of
 * appending. An operation is reported by raising a CommandExecutedEventArgs and then setting the
 * AutoResetEvent that finishedEvents holds for that command type. A nonzero usErrorCode switches
 * to an error path that raises error events and reports partial results, and an exception becomes
 * error 1088 plus a completion for the pending operation.
 */
using DLib;
using Microsoft.PointOfService;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// processes the results of the command executed.
        /// </summary>
        /// <param name="e">Reference to the calback event arguments</param>
        private void ProcessCommandExecutedEvent(CommandCompletedEventArgs e)
        {
            // Ignorable commands are not written to the binary log. The contents of all response
            // parameters are flattened, in dictionary enumeration order, into the single data
            // array of the log entry.
            if (e.Command != null && !e.Command.IsIgnorable)
            {
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Cmd, e.Command.Name, e.Response.SelectMany(p => p.Value).ToArray()));
            }

            // Stays None when the command is null, has no name, or its name does not parse, so a
            // completion without a named command reaches the None case, which drives connect,
            // reconnect and disconnect.
            KnownCommands kcResult = KnownCommands.None;
            
            try
            {
                // Branches that finish an operation fill eventData and syncEvent. Both are used
                // only after usErrorCode has been reset, near the end of the try block.
                AutoResetEvent syncEvent = null;
                CommandExecutedEventArgs eventData = null;

                if (e.Command != null && !string.IsNullOrEmpty(e.Command.Name))
                {
                    // The return value is not checked; on a failed parse the out value is the
                    // enum's default (zero) value.
                    Enum.TryParse<KnownCommands>(e.Command.Name, out kcResult);
                }

                // Every response except ST refreshes deviceState and cashUnits here. The ST case
                // calls ExtractDeviceState itself, and only when a state or IO-port request is
                // pending, so other ST responses leave the cached state as it was.
                if (kcResult != KnownCommands.ST)
                {
                    ExtractDeviceState(e.Response, e.Error, ref deviceState);
                    ExtractCapacities(e.Response, ref cashUnits);
                }

                // usErrorCode is a field that holds the result of the step just completed. Zero
                // selects the per-command handling below; any other value goes to the error
                // branch, which acts only while an operation is pending.
                if (usErrorCode == 0)
                {
                    // Each case either queues the next command for the same operation or builds
                    // the completion report. A case that leaves eventData and syncEvent null
                    // reports nothing for this step.
                    switch (kcResult)
                    {
                        // Completion without a command. With Connect or Reconnect pending, all
                        // cached state is rebuilt empty and blFirstConnect is raised, which later
                        // allows the automatic firmware check in the ID case.
                        case KnownCommands.None:

                            if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                deviceState = new DeviceState();
                                supportedNotes = new List<Currency>();
                                availableNotes = new List<Currency>();
                                cashUnits = new List<CashUnit>();
                                usErrorCode = 0;
                                blFirstConnect = true;

                                // The control thread is started and eventExecutingCommand is set
                                // before anything is queued. eventQueueAdded is signalled only
                                // after the entry has been added to configurationQueue.
                                StartMainControlThread();

                                eventExecutingCommand.Set();

                                DCommand command = null;

                                List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                // The first step is an ID command. Its I2 request parameter is
                                // read, filled by FillParameterI2 through ref, and written back
                                // into requestParams; every request parameter in this method is
                                // filled the same way.
                                command = dLevel.CreateCommand(KnownCommands.ID.ToString());
                                DParameter dpickA2 = command.requestParams["I2"];
                                FillParameterI2(ref dpickA2);
                                command.requestParams["I2"] = dpickA2;
                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.ID, command));
                                // SI follows ID in the same entry, which is tagged with the
                                // current executingCommand.
                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.SI, dLevel.CreateCommand(KnownCommands.SI.ToString()), true));
                                // configurationQueue is locked on the list itself for every add,
                                // insert and clear in this method.
                                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationQueueInstance));
                                eventQueueAdded.Set();
                            }
                            else if ((executingCommand & CommandType.Disconnect) > 0)
                            {
                                // Disconnect is reported as soon as the command-less completion
                                // arrives. The sync flag defaults to false when syncFlags has no
                                // entry for the type, and every report in this method repeats that
                                // lookup.
                                eventData = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode,
                                    syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false);

                                // TryGetValue leaves syncEvent null when finishedEvents has no
                                // handle for the type, and the Set at the end is then skipped.
                                finishedEvents.TryGetValue(CommandType.Disconnect, out syncEvent);
                            }

                            break;

                        case KnownCommands.ID:
                            // The ID response is parsed into deviceState whatever operation is
                            // pending.
                            ExtractIdentity(e.Response, ref deviceState);

                            if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                // The RT case queues an ID command at the front of the queue while
                                // chunks remain in fwUpload and blIDCallRequired is set. This is
                                // where that answer arrives: the flag is cleared and the upload
                                // resumes.
                                if (blIDCallRequired)
                                {
                                    blIDCallRequired = false;
                                    ContinueFWUpload();
                                }
                                else if (unitSettings.UpdateFirmware && blFirstConnect && GetFirmwareFilesToUpdate(deviceState, null))
                                {
                                    // An automatic update starts only on the first ID after a
                                    // fresh connect, only when UpdateFirmware is enabled, and only
                                    // when GetFirmwareFilesToUpdate finds files for the current
                                    // deviceState. State watching is stopped before FWUploadStart
                                    // is raised.
                                    StopStateWatchTimer();
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));

                                    StartFWUpload();
                                    // eventErrorExecuting is set right after an upload starts, in
                                    // both branches that start one.
                                    eventErrorExecuting.Set();
                                }
                            }
                            else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                            {
                                // An explicit UpdateFirmware request starts the upload without the
                                // setting and first-connect checks that apply on connect.
                                StartFWUpload();
                                eventErrorExecuting.Set();
                            }

                            break;

                        case KnownCommands.SI:

                            // SI acts only when IsLastCommandInQueue reports that it ended its
                            // entry; otherwise the remaining queued steps continue the operation.
                            if (IsLastCommandInQueue())
                            {
                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // Without a session key, the connect is marked successful and
                                    // configuration is applied at once. With a key, an EK command
                                    // carrying it is queued first, and the EK case applies
                                    // configuration once that command succeeds.
                                    if (encryptionKeySession == null)
                                    {
                                        blConnectedOK = true;
                                        // Connect wins when both the Connect and the Reconnect
                                        // bits are set; any other bits of executingCommand are
                                        // dropped.
                                        CommandType orgCommand = (executingCommand & CommandType.Connect) > 0 ?
                                            CommandType.Connect : CommandType.Reconnect;

                                        // ExecuteSetConfiguration receives a new array built from
                                        // the cash units read so far.
                                        ExecuteSetConfiguration(
                                            orgCommand,
                                            cashUnits.ToArray(),
                                            null
                                        );
                                    }
                                    else
                                    {
                                        List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                        DCommand command = dLevel.CreateCommand(KnownCommands.EK.ToString());
                                        DParameter requestParameter = command.requestParams["A8"];
                                        // The session key goes into element 1 of the A8 request
                                        // parameter; the other elements keep what CreateCommand
                                        // put there.
                                        requestParameter.Elements[1].Value = encryptionKeySession;
                                        command.requestParams["A8"] = requestParameter;

                                        configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.EK, command));

                                        // The EK entry is tagged with Connect or Reconnect alone,
                                        // not with the full executingCommand.
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(
                                            (executingCommand & CommandType.Connect) > 0 ?
                                                CommandType.Connect : CommandType.Reconnect,
                                            configurationQueueInstance
                                            ));
                                        eventQueueAdded.Set();
                                    }

                                }
                                else if ((executingCommand & CommandType.GetDeviceCashUnits) > 0 && IsLastCommandInQueue())
                                {
                                    // For GetDeviceCashUnits, note data is loaded first and then
                                    // the cash units are reported as a new array.
                                    LoadNoteData();

                                    eventData = new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnits.ToArray(),
                                        (uint)usErrorCode, syncFlags.ContainsKey(CommandType.GetDeviceCashUnits) ? syncFlags[CommandType.GetDeviceCashUnits] : false);

                                    finishedEvents.TryGetValue(CommandType.GetDeviceCashUnits, out syncEvent);
                                }
                                else if ((executingCommand & CommandType.GetState) > 0 && IsLastCommandInQueue())
                                {
                                    // GetState reports deviceState as it is held. Unlike the ST
                                    // case, no clone is made and dump currencies are kept.
                                    eventData = new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usErrorCode,
                                        syncFlags.ContainsKey(CommandType.GetState) ? syncFlags[CommandType.GetState] : false);

                                    finishedEvents.TryGetValue(CommandType.GetState, out syncEvent);
                                }
                                else if (executingCommand != CommandType.None && IsLastCommandInQueue())
                                {
                                    // Any other pending operation gets a plain completion that
                                    // carries only the error code.
                                    eventData = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode,
                                        syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                    
                                    finishedEvents.TryGetValue(executingCommand, out syncEvent);
                                }
                            }
                            break;

                        case KnownCommands.EK:
                            // Reached after an EK that was queued by the SI or RS case. The
                            // connect counts as successful, state watching starts, and
                            // configuration is applied for the full executingCommand.
                            blConnectedOK = true;

                            StartStateWatchTimer();

                            ExecuteSetConfiguration(
                                executingCommand,
                                cashUnits.ToArray(),
                                null
                            );
                            break;

                        case KnownCommands.FK:
                            // The candidate key in encryptionKeyFixedTemp is committed, and passed
                            // to dLevel together with the session key, only once FK has succeeded.
                            // A failed FK leaves both unchanged here.
                            encryptionKeyFixed = encryptionKeyFixedTemp;
                            dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
                            eventData = new CommandExecutedEventArgs(CommandType.SetEncryptionKey, (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.SetEncryptionKey) ? syncFlags[CommandType.SetEncryptionKey] : false);
                            finishedEvents.TryGetValue(CommandType.SetEncryptionKey, out syncEvent);
                            break;

                        case KnownCommands.MR:
                        case KnownCommands.JR:
                            
                            // MR and JR both start by reading note counts from the response.
                            ExtractNoteCounts(e.Response);

                            // Picks the operation to report: Connect first, then Reconnect,
                            // otherwise ResetUnit, even when no bit matches. For example,
                            // Reconnect | ResetUnit yields Reconnect.
                            CommandType tmp = (executingCommand & CommandType.Connect) > 0 ? CommandType.Connect :
                                (executingCommand & CommandType.Reconnect) > 0 ? CommandType.Reconnect : CommandType.ResetUnit;

                            if (tmp == CommandType.Connect || tmp == CommandType.Reconnect)
                            {
                                // Clearing blFirstConnect keeps later ID responses in this session
                                // from starting an automatic firmware update.
                                blFirstConnect = false;
                                StartStateWatchTimer();
                            }

                            // When PresentOnReset is set and HasNotesInReservoir is true, a TO
                            // command with A5 filled by FillParameterA5ForTO is appended for the
                            // same operation.
                            if (unitSettings.PresentOnReset && HasNotesInReservoir)
                            {
                                List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                DCommand command = dLevel.CreateCommand(KnownCommands.TO.ToString());
                                DParameter requestParameter = command.requestParams["A5"];
                                FillParameterA5ForTO(ref requestParameter);
                                command.requestParams["A5"] = requestParameter;

                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.TO, command));

                                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationQueueInstance));
                                eventQueueAdded.Set();
                            }

                            // The operation is reported here only when IsLastCommandInQueue
                            // reports that nothing else remains in the entry; otherwise a later
                            // step reports it.
                            if (IsLastCommandInQueue())
                            {
                                eventData = new CommandExecutedEventArgs(tmp, cashUnits.ToArray(),
                                    (uint)usErrorCode, syncFlags.ContainsKey(tmp) ? syncFlags[tmp] : false);

                                finishedEvents.TryGetValue(tmp, out syncEvent);
                            }

                            break;

                        case KnownCommands.ST:

                            // ST answers a state or IO-port request. deviceState is refreshed here
                            // because the refresh before the switch skips ST.
                            if ((executingCommand & CommandType.GetState) > 0 || (executingCommand & CommandType.GetIOPort) > 0)
                            {
                                ExtractDeviceState(e.Response, e.Error, ref deviceState);

                                // availableNotes is copied into deviceState before cloning, so the
                                // clone carries it. Replacing SupportedCurrencies on the clone
                                // leaves the cached deviceState with its full list.
                                deviceState.AvailableCurrencies = availableNotes.ToArray();
                                DeviceState deviceStateInstance = (DeviceState)deviceState.Clone();
                                // Except keeps only currencies that are not of type Dump. Because
                                // Except uses set semantics, repeated entries also collapse to
                                // one.
                                deviceStateInstance.SupportedCurrencies = deviceStateInstance.SupportedCurrencies.Except(deviceStateInstance.SupportedCurrencies.Where(c => c.Type == CurrencyType.Dump))
                                    .ToArray();
                                // GetState takes priority when both bits are set. The IO-port
                                // report carries ioPortReading instead of the state.
                                CommandType tmpCommand = ((executingCommand & CommandType.GetState) > 0 ? CommandType.GetState : CommandType.GetIOPort);

                                if ((executingCommand & CommandType.GetState) > 0)
                                {
                                    eventData = new CommandExecutedEventArgs(tmpCommand, deviceStateInstance, (uint)usErrorCode,
                                        syncFlags.ContainsKey(tmpCommand) ? syncFlags[tmpCommand] : false);
                                }
                                else
                                {
                                    eventData = new CommandExecutedEventArgs(tmpCommand, ioPortReading, (uint)usErrorCode,
                                        syncFlags.ContainsKey(tmpCommand) ? syncFlags[tmpCommand] : false);
                                }

                                finishedEvents.TryGetValue(tmpCommand, out syncEvent);
                            }

                            // The raw F0 parameter is kept in f0UnitState for whoever waits on
                            // eventUnitStateAvailable. This happens for every ST response that has
                            // F0, requested or not.
                            if (eventUnitStateAvailable != null && e.Response.ContainsKey("F0"))
                            {
                                f0UnitState = e.Response["F0"];
                                eventUnitStateAvailable.Set();
                            }

                            // The maintenance list is rebuilt on every ST. It holds motors and
                            // solenoids flagged NearLife, plus sensors at WearOutAlert decoded by
                            // unitMaintenance from either F0 element 0x11 or sensorlLevelValue,
                            // depending on SensorMaintenanceThreshold.
                            List<PartInfo> maintenanceList = new List<PartInfo>();

                            if (deviceState.Status.Motors != null)
                            {
                                maintenanceList.AddRange(deviceState.Status.Motors.Where(m => m.NearLife)
                                    .Select(m => m.PartInfo)
                                    .ToList());
                            }

                            if (deviceState.Status.Solenoids != null)
                            {
                                maintenanceList.AddRange(deviceState.Status.Solenoids.Where(m => m.NearLife)
                                    .Select(m => m.PartInfo)
                                    .ToList());
                            }

                            // With a zero threshold, the sensor bytes in F0 element 0x11 are
                            // decoded only when they differ from maintRequired, which then takes
                            // the new bytes. Unchanged bytes therefore add no sensor parts this
                            // round.
                            if (unitSettings.SensorMaintenanceThreshold == 0 && f0UnitState != null && maintRequired != null &&
                                    !maintRequired.SequenceEqual((byte[])f0UnitState.Elements[0x11].Value))
                            {
                                maintenanceList.AddRange(unitMaintenance.DecodeSensorData(null, f0UnitState.Elements[0x11].Value as byte[], null, null, null)
                                    .SensorInfos.Where(s => s.MaintenanceLevel == SensorMaintenanceLevel.WearOutAlert)
                                    .Select(s => s.PartInfo)
                                    .ToList());
                                maintRequired = f0UnitState.Elements[0x11].Value as byte[];
                            }
                            else if (unitSettings.SensorMaintenanceThreshold != 0 && sensorlLevelValue != null &&
                                    sensorlLevelValue.Count > 0)
                            {
                                // With a nonzero threshold, the collected sensorlLevelValue
                                // entries are decoded on every ST.
                                maintenanceList.AddRange(unitMaintenance.DecodeSensorData(null, null, sensorlLevelValue.ToArray(), null, null)
                                .SensorInfos.Where(s => s.MaintenanceLevel == SensorMaintenanceLevel.WearOutAlert)
                                .Select(s => s.PartInfo)
                                .ToList());
                            }

                            // MaintenanceRequired is raised only for a non-empty list whose sorted
                            // codes differ from partsRequiringService. For example, stored [A, B]
                            // against new [B, A] match, so nothing is raised; new [A, C] replaces
                            // the store and is raised. An empty list never clears the store.
                            if (maintenanceList.Count > 0 && Enumerable.SequenceEqual(partsRequiringService.Select(p => p.Code).OrderBy(sv => sv).ToList(),
                                maintenanceList.Select(p => p.Code).OrderBy(sv => sv).ToList()) == false)
                            {
                                partsRequiringService = maintenanceList.OrderBy(p => p.Code).ToList();
                                InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.MaintenanceRequired, maintenanceList.ToArray()));
                            }

                            break;

                        case KnownCommands.FP:
                            
                            // On connect, FP is followed by MR tagged Connect or Reconnect. The MR
                            // case then starts state watching and reports the connect.
                            if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                DCommand command = dLevel.CreateCommand(KnownCommands.MR.ToString());

                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.MR, command));

                                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(
                                    (executingCommand & CommandType.Connect) > 0 ?
                                    CommandType.Connect : CommandType.Reconnect,
                                    configurationQueueInstance
                                    ));
                                eventQueueAdded.Set();
                            }
                            else
                            {
                                // Outside connect, when FP ends the queue, each cash unit's Status
                                // is taken from the appliedCashUnits entry with the same Position
                                // before the units are reported.
                                if (IsLastCommandInQueue())
                                {
                                    if (appliedCashUnits != null)
                                    {
                                        for (int i = 0; i < cashUnits.Count; i++)
                                        {
                                            // The element is read, changed and written back into
                                            // cashUnits at the same index.
                                            CashUnit cuTemp = cashUnits[i];
                                            cuTemp.Status = appliedCashUnits.FirstOrDefault(cu => cu.Position == cuTemp.Position).Status;
                                            cashUnits[i] = cuTemp;
                                        }
                                    }
                                
                                    eventData = new CommandExecutedEventArgs(executingCommand, cashUnits.ToArray(), (uint)usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                    finishedEvents.TryGetValue(executingCommand, out syncEvent);
                                }
                            }

                            // blConnectFinished is raised after every successful FP, whatever the
                            // operation.
                            blConnectFinished = true;

                            break;

                        case KnownCommands.CR:
                        case KnownCommands.MW:

                            // CR and MW report one operation when they end the queue. It is picked
                            // by the first bit set, in this order: Connect, Reconnect,
                            // SetAcceptedNotes, SetDeviceCashUnits, RefillUnit, DispenseCash. Any
                            // other operation gets no report from here.
                            if (IsLastCommandInQueue())
                            {
                                CommandType cmdType = CommandType.None;

                                if ((executingCommand & CommandType.Connect) > 0)
                                {
                                    cmdType = CommandType.Connect;
                                }
                                else if ((executingCommand & CommandType.Reconnect) > 0)
                                {
                                    cmdType = CommandType.Reconnect;
                                }
                                else if ((executingCommand & CommandType.SetAcceptedNotes) > 0)
                                {
                                    cmdType = CommandType.SetAcceptedNotes;
                                }
                                else if ((executingCommand & CommandType.SetDeviceCashUnits) > 0)
                                {
                                    cmdType = CommandType.SetDeviceCashUnits;
                                }
                                else if ((executingCommand & CommandType.RefillUnit) > 0)
                                {
                                    cmdType = CommandType.RefillUnit;
                                }
                                else if ((executingCommand & CommandType.DispenseCash) > 0)
                                {
                                    cmdType = CommandType.DispenseCash;
                                }

                                if (cmdType != CommandType.None)
                                {
                                    eventData = new CommandExecutedEventArgs(cmdType, (uint)usErrorCode,
                                        syncFlags.ContainsKey(cmdType) ? syncFlags[cmdType] : false);

                                    finishedEvents.TryGetValue(cmdType, out syncEvent);
                                }
                            }

                            break;

                        case KnownCommands.IV:
                        case KnownCommands.S1:
                            // IV and S1 fill processedNotes. G0 element 1 is then read as a ushort
                            // array for Category2 and Category3 counts, which are raised as
                            // InputP6 signature levels.
                            ExtractProcessedNotes(e.Response, ref processedNotes);

                            List<P6SignatureData> p6signatures = new List<P6SignatureData>();
                            List<NoteIDCount> noteIDcounts = new List<NoteIDCount>();

                            DParameter responseParameter = null;
                            
                            if (e.Response.TryGetValue("G0", out responseParameter))
                            {
                                // The indices read depend on ECB6mode: 36 and 35 in that mode, 45
                                // and 47 otherwise. Indices 68 and 67 set SignatureAvailable in
                                // both modes.
                                ushort[] uiOriginal = (responseParameter.Elements[1].Value as ushort[]);

                                if (unitSettings.ECB6mode)
                                {
                                    // The nonzero test uses the raw value, while the stored Count
                                    // goes through Utilities.ReverseNumber, as other device
                                    // numbers in this method do.
                                    if (uiOriginal[36] > 0)
                                    {
                                        noteIDcounts.Add(new NoteIDCount()
                                        {
                                            NoteID = 0,
                                            Category = BelvaNia.NoteCategory.Category2,
                                            Count = Utilities.ReverseNumber(uiOriginal[36])
                                        });

                                        p6signatures.Add(new P6SignatureData()
                                        {
                                            Level = P6SignatureLevel.Level2,
                                            SignatureAvailable = uiOriginal[68] > 0,
                                            Notes = noteIDcounts.ToArray()
                                        });
                                    }

                                    if (uiOriginal[35] > 0)
                                    {
                                        // A new list is made so that the Level3 entry carries only
                                        // its own count. The Level2 entry already holds its own
                                        // array from ToArray.
                                        noteIDcounts = new List<NoteIDCount>();

                                        noteIDcounts.Add(new NoteIDCount()
                                        {
                                            NoteID = 0,
                                            Category = BelvaNia.NoteCategory.Category3,
                                            Count = Utilities.ReverseNumber(uiOriginal[35])
                                        });

                                        p6signatures.Add(new P6SignatureData()
                                        {
                                            Level = P6SignatureLevel.Level3,
                                            SignatureAvailable = uiOriginal[67] > 0,
                                            Notes = noteIDcounts.ToArray()
                                        });
                                    }
                                }
                                else
                                {
                                    if (uiOriginal[45] > 0)
                                    {
                                        noteIDcounts.Add(new NoteIDCount()
                                        {
                                            NoteID = 0,
                                            Category = BelvaNia.NoteCategory.Category2,
                                            Count = Utilities.ReverseNumber(uiOriginal[45])
                                        });

                                        p6signatures.Add(new P6SignatureData()
                                        {
                                            Level = P6SignatureLevel.Level2,
                                            SignatureAvailable = uiOriginal[68] > 0,
                                            Notes = noteIDcounts.ToArray()
                                        });
                                    }

                                    if (uiOriginal[47] > 0)
                                    {
                                        noteIDcounts = new List<NoteIDCount>();

                                        noteIDcounts.Add(new NoteIDCount()
                                        {
                                            NoteID = 0,
                                            Category = BelvaNia.NoteCategory.Category3,
                                            Count = Utilities.ReverseNumber(uiOriginal[47])
                                        });

                                        p6signatures.Add(new P6SignatureData()
                                        {
                                            Level = P6SignatureLevel.Level3,
                                            SignatureAvailable = uiOriginal[67] > 0,
                                            Notes = noteIDcounts.ToArray()
                                        });
                                    }
                                }
                            }

                            // InputP6 is raised only if at least one level had a nonzero count.
                            if (p6signatures.Count > 0)
                            {
                                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputP6, p6signatures.ToArray()));
                            }

                            // Notes sent to ExitSlot count as refused. If there are any,
                            // InputRefuse is raised and a TO command is appended as an entry
                            // tagged CommandType.None.
                            ProcessedNote[] refusedNotes = processedNotes.Where(p => p.Destination == NoteLocation.ExitSlot).ToArray();

                            if (refusedNotes != null && refusedNotes.Length > 0)
                            {
                                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputRefuse));
                                List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                DCommand command = dLevel.CreateCommand(KnownCommands.TO.ToString());
                                DParameter dpickA5 = command.requestParams["A5"];
                                FillParameterA5ForTO(ref dpickA5);
                                command.requestParams["A5"] = dpickA5;

                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.TO, command));
                                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.None, configurationQueueInstance));
                                eventQueueAdded.Set();
                            }

                            List<NoteDenominationAmount> validatedNotes = new List<NoteDenominationAmount>();

                            // Validated notes are the genuine ones that ended in neither slot,
                            // counted per currency and denomination. For example, three genuine
                            // notes of one denomination sent to cash units give a single entry
                            // with Amount 3.
                            foreach (var result in processedNotes.Where(p => p.Destination != NoteLocation.ExitSlot && p.Destination != NoteLocation.EntrySlot
                                      && p.Category == ProcessedNoteCategory.Genuine)
                                    .GroupBy(p => new { p.Currency, p.Denomination })
                                    .Select(g => new { Note = g.Key, Count = g.Count() })
                                    )
                            {
                                validatedNotes.Add(new NoteDenominationAmount()
                                {
                                    CashType = ControllerDeviceType.Bill,
                                    Currency = result.Note.Currency,
                                    Denomination = (uint)result.Note.Denomination,
                                    Amount = (uint)result.Count
                                });
                            }

                            // cashedInNotes grows with every IV or S1 success; nothing in this
                            // method clears it.
                            cashedInNotes.AddRange(validatedNotes);
                            uint rejectedNotesCount = (uint)refusedNotes.Length;

                            // The report goes to AcceptCash when that bit is set, and to
                            // RefillUnit otherwise. Unlike most cases, it is sent on every
                            // response, without the IsLastCommandInQueue check.
                            CommandType accType = ((executingCommand & CommandType.AcceptCash) > 0 ?
                                CommandType.AcceptCash : CommandType.RefillUnit);
                            
                            eventData = new CommandExecutedEventArgs(accType, validatedNotes.ToArray(),
                                rejectedNotesCount, (uint)usErrorCode,
                                syncFlags.ContainsKey(accType) ? syncFlags[accType] : false);

                            finishedEvents.TryGetValue(accType, out syncEvent);

                            break;

                        case KnownCommands.DP:
                            // DP reports AcceptCash completion only when it ends the queue.
                            if (IsLastCommandInQueue())
                            {
                                eventData = new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usErrorCode,
                                    syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false);

                                finishedEvents.TryGetValue(CommandType.AcceptCash, out syncEvent);
                            }

                            break;

                        case KnownCommands.BK:

                            // A BK that ends its entry is followed by a TO for the same operation,
                            // and that TO's completion then reports the operation.
                            if (IsLastCommandInQueue())
                            {
                                List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                DCommand command = dLevel.CreateCommand(KnownCommands.TO.ToString());
                                DParameter requestParameter = command.requestParams["A5"];
                                FillParameterA5ForTO(ref requestParameter);
                                command.requestParams["A5"] = requestParameter;

                                configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.TO, command));

                                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationQueueInstance));
                                eventQueueAdded.Set();
                            }

                            break;
                        
                        case KnownCommands.WC:

                            // Dispensed notes from G0 are added to cashUnitsDispensed, which the
                            // TO case reports for DispenseCash.
                            if (e.Response != null && e.Response.ContainsKey("G0"))
                            {
                                ExtractDispensedNotes(e.Response["G0"], ref cashUnitsDispensed);
                            }

                            // A TO for the same operation is always queued after WC, whether or
                            // not G0 was present.
                            List<CommandQueueEntry> configurationQueueInstance2 = new List<CommandQueueEntry>();
                            DCommand command2 = dLevel.CreateCommand(KnownCommands.TO.ToString());
                            DParameter dpickWcA5 = command2.requestParams["A5"];
                            FillParameterA5ForTO(ref dpickWcA5);
                            command2.requestParams["A5"] = dpickWcA5;

                            configurationQueueInstance2.Add(new CommandQueueEntry(KnownCommands.TO, command2));

                            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationQueueInstance2));
                            eventQueueAdded.Set();
                            
                            break;

                        case KnownCommands.TO:
                            
                            // ItemsPresented is raised on every successful TO, before anything is
                            // reported.
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));

                            if (IsLastCommandInQueue() && executingCommand != CommandType.None)
                            {
                                eventData = new CommandExecutedEventArgs(executingCommand,
                                    (executingCommand & CommandType.DispenseCash) > 0 ?
                                        cashUnitsDispensed.ToArray() : cashUnits.ToArray(),
                                    (uint)usErrorCode,
                                    syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);

                                // When DispenseCash is set, the waiter is looked up under
                                // DispenseCash alone, and the report carries cashUnitsDispensed
                                // instead of cashUnits. Otherwise the full executingCommand is
                                // used.
                                finishedEvents.TryGetValue(
                                    (executingCommand & CommandType.DispenseCash) > 0 ?
                                        CommandType.DispenseCash : executingCommand,
                                    out syncEvent);
                            }
                            else if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                // A TO that does not end the queue during connect or reconnect
                                // applies configuration instead of reporting.
                                ExecuteSetConfiguration(executingCommand, cashUnits.ToArray(), null);
                            }

                            // PH_A6 is added to sensorsToWatch in state On unless it is already
                            // there. The same entry is added after CL and after a dispense failure
                            // with lost notes.
                            if (!sensorsToWatch.ContainsKey("PH_A6"))
                            {
                                sensorsToWatch.Add("PH_A6", new SensorInfo()
                                {
                                    PartInfo = new PartInfo()
                                    {
                                        Code = "PH_A6"
                                    },
                                    CurrentState = SensorState.On,
                                    MaintenanceLevel = SensorMaintenanceLevel.NA
                                });
                            }

                            break;

                        case KnownCommands.W1:

                            if (IsLastCommandInQueue())
                            {
                                // W1 reports EmptyUnit together with deviceState and an error code
                                // of 0.
                                eventData = new CommandExecutedEventArgs(CommandType.EmptyUnit, deviceState, 0,
                                    syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false);

                                finishedEvents.TryGetValue(CommandType.EmptyUnit, out syncEvent);
                            }

                            break;

                        case KnownCommands.SB:

                            // Collected bvInfo is saved through SaveDailyMaintBVInfo and the
                            // returned path is reported; with no data, an empty path is reported.
                            // No waiter is released for this report.
                            if (bvInfo != null && bvInfo.Count > 0)
                            {
                                string strPath = SaveDailyMaintBVInfo("GSR", i3DevInfo, uiBVBlockNumber, ref bvInfo);

                                if (eventExtractingMaintenanceLogs == null || !eventExtractingMaintenanceLogs.WaitOne(0))
                                {
                                    eventData = new CommandExecutedEventArgs(CommandType.ExtractTransactions,
                                        strPath, 0, syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false, true);

                                }
                            }
                            else if (eventExtractingMaintenanceLogs == null || !eventExtractingMaintenanceLogs.WaitOne(0))
                            {
                                eventData = new CommandExecutedEventArgs(CommandType.ExtractTransactions, string.Empty, 0,
                                    syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false, true);
                            }

                            // A report is skipped while eventExtractingMaintenanceLogs is
                            // signalled; WaitOne(0) tests it without blocking. The reset here then
                            // clears it after each SB.
                            if (eventExtractingMaintenanceLogs != null)
                            {
                                eventExtractingMaintenanceLogs.Reset();
                            }

                            break;
                        
                        case KnownCommands.SG:
                            // processedSignature is appended as it stands whether or not bvInfo
                            // held data, so the report always carries exactly one signature.
                            signatures = new List<NoteSignature>();

                            if (bvInfo != null && bvInfo.Count > 0)
                            {
                                // All bvInfo blocks are joined into one buffer and read as a
                                // NoteSignatureHeader, whose serial number bytes are decoded as
                                // ASCII.
                                NoteSignatureHeader nshInfo = Utilities.BytesToStructure<NoteSignatureHeader>(bvInfo.SelectMany(b => b).ToArray());
                                processedSignature.SerialNumber = ASCIIEncoding.ASCII.GetString(nshInfo.SerialNumber);

                                // Only when the reversed DataLength is greater than 1688 is the
                                // same buffer read again as NoteSignatureData to obtain image
                                // pixels.
                                if (Utilities.ReverseNumber(nshInfo.DataLength) > 1688)
                                {
                                    NoteSignatureData nsdInfo = Utilities.BytesToStructure<NoteSignatureData>(bvInfo.SelectMany(b => b).ToArray());

                                    byte[] uiTemp = new byte[2];

                                    // Width and height are two-byte fields at offsets 696 and 698
                                    // of Various. The bytes are reversed before BitConverter,
                                    // which reads in machine order; for example, bytes 0x01 0x40
                                    // reversed give 0x0140 = 320 on a little-endian machine.
                                    Buffer.BlockCopy(nshInfo.Various, 696, uiTemp, 0, 2);
                                    Array.Reverse(uiTemp);
                                    processedSignature.Width = BitConverter.ToUInt16(uiTemp, 0);

                                    Buffer.BlockCopy(nshInfo.Various, 698, uiTemp, 0, 2);
                                    Array.Reverse(uiTemp);
                                    processedSignature.Height = BitConverter.ToUInt16(uiTemp, 0);

                                    // A zero width or height skips the image, leaving ImageSerial
                                    // as it was.
                                    if (processedSignature.Width != 0 && processedSignature.Height != 0)
                                    {
                                        // The image has one byte per pixel, so 320 × 120 needs
                                        // 38400 bytes, copied from the start of ImageSerial.
                                        byte[] imageBytes = new byte[processedSignature.Width * processedSignature.Height];
                                        
                                        Buffer.BlockCopy(nsdInfo.ImageSerial, 0, imageBytes, 0, imageBytes.Length);

                                        // Rows are copied one at a time because the bitmap Stride
                                        // is padded to a multiple of four bytes. For example, a
                                        // width of 322 gives a stride of 324, so a single block
                                        // copy would shift every row.
                                        System.Drawing.Bitmap bm = new System.Drawing.Bitmap((int)processedSignature.Width, (int)processedSignature.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

                                        var bd = bm.LockBits(new System.Drawing.Rectangle(0, 0, (int)processedSignature.Width, (int)processedSignature.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bm.PixelFormat);
                                        for (int row = 0; row < (int)processedSignature.Height; row++)
                                        {
                                            Marshal.Copy(imageBytes, row * (int)processedSignature.Width, new IntPtr(bd.Scan0.ToInt64() + (long)row * bd.Stride), (int)processedSignature.Width);
                                        }
                                        bm.UnlockBits(bd);

                                        // The Palette getter returns a copy, so each index i is
                                        // set to gray (i, i, i) and the palette is assigned back
                                        // for the change to apply.
                                        System.Drawing.Imaging.ColorPalette pal = bm.Palette;

                                        for (int i = 0; i < 256; i++)
                                        {
                                            pal.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                                        }

                                        bm.Palette = pal;

                                        // The bitmap is encoded as BMP, and those bytes replace
                                        // ImageSerial.
                                        using (var stream = new MemoryStream())
                                        {
                                            bm.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                                            processedSignature.ImageSerial = stream.ToArray();
                                        }
                                    }
                                }
                            }

                            signatures.Add(processedSignature);

                            eventData = new CommandExecutedEventArgs(CommandType.GetNoteSignature, signatures.ToArray(), (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.GetNoteSignature) ? syncFlags[CommandType.GetNoteSignature] : false);

                            finishedEvents.TryGetValue(CommandType.GetNoteSignature, out syncEvent);
                            
                            break;

                        case KnownCommands.RT:

                            // RT during ResetUnit reports the reset with sync true. Otherwise RT
                            // drives the firmware upload.
                            if ((executingCommand & CommandType.ResetUnit) > 0)
                            {
                                eventData = new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usErrorCode, true);
                                finishedEvents.TryGetValue(CommandType.ResetUnit, out syncEvent);
                            }
                            else
                            {
                                // While fwUpload has entries, RT either requests ID first, when
                                // blIDCallRequired is set, or sends the next chunk directly.
                                if (fwUpload != null && fwUpload.Count != 0)
                                {
                                    if (blIDCallRequired)
                                    {
                                        DCommand command = null;

                                        List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                        command = dLevel.CreateCommand(KnownCommands.ID.ToString());
                                        DParameter dpickA2 = command.requestParams["I2"];
                                        FillParameterI2(ref dpickA2);
                                        command.requestParams["I2"] = dpickA2;
                                        configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.ID, command));
                                        // Insert(0) places this ID ahead of every entry already
                                        // queued.
                                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(executingCommand, configurationQueueInstance));
                                        eventQueueAdded.Set();
                                    }
                                    else
                                    {
                                        ContinueFWUpload();
                                    }
                                }
                                else
                                {
                                    // An empty fwUpload means the upload is over. A connect then
                                    // restarts with cleared state and a new ID and SI entry;
                                    // blFirstConnect is false, so the following ID does not start
                                    // another automatic update.
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadEnd));

                                    if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        blFirstConnect = false;
                                        kcIssued = KnownCommands.None;
                                        deviceState = new DeviceState();
                                        supportedNotes = new List<Currency>();
                                        availableNotes = new List<Currency>();
                                        cashUnits = new List<CashUnit>();
                                        usErrorCode = 0;

                                        DCommand command = null;

                                        List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                        command = dLevel.CreateCommand(KnownCommands.ID.ToString());
                                        DParameter dpickA2 = command.requestParams["I2"];
                                        FillParameterI2(ref dpickA2);
                                        command.requestParams["I2"] = dpickA2;
                                        configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.ID, command));
                                        configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.SI, dLevel.CreateCommand(KnownCommands.SI.ToString()), true));
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationQueueInstance));
                                        eventQueueAdded.Set();
                                    }
                                    else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                    {
                                        // A standalone UpdateFirmware resumes state watching and
                                        // reports completion with sync true.
                                        StartStateWatchTimer();
                                        eventData = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usErrorCode, true);
                                        finishedEvents.TryGetValue(CommandType.UpdateFirmware, out syncEvent);
                                    }
                                }
                            }
                            break;

                        case KnownCommands.LD:

                            // The ChunkNumber of the first fwUpload entry decides the next step:
                            // zero finishes the upload, any other value sends the next chunk.
                            if (fwUpload.ElementAt(0).Value.ChunkNumber == 0)
                            {
                                FinishFWUpload();
                            }                            
                            else
                            {
                                ContinueFWUpload();
                            }
                            
                            break;

                        case KnownCommands.LE:
                            // LE is followed directly by SendRTCommand, and the RT completion is
                            // handled in the RT case.
                            SendRTCommand();
                            break;

                        case KnownCommands.CL:
                            if (!sensorsToWatch.ContainsKey("PH_A6"))
                            {
                                sensorsToWatch.Add("PH_A6", new SensorInfo()
                                {
                                    PartInfo = new PartInfo()
                                    {
                                        Code = "PH_A6"
                                    },
                                    CurrentState = SensorState.On,
                                    MaintenanceLevel = SensorMaintenanceLevel.NA
                                });
                            }
                            break;

                        case KnownCommands.HT:
                            // When eventRASRunning is signalled, both it and timerRASControl are
                            // dropped; any exception from Dispose is swallowed.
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

                            // HT then reports the full executingCommand if it ends the queue.
                            if (IsLastCommandInQueue())
                            {
                                eventData = new CommandExecutedEventArgs(executingCommand,
                                    (uint)usErrorCode,
                                    syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);

                                finishedEvents.TryGetValue(executingCommand, out syncEvent);
                            }

                            break;
                            
                        case KnownCommands.PI:
                            
                            List<byte[]> imagesInProcessedOrder = new List<byte[]>();
                            // Images are extracted from bvInfo in processed order, and bvInfo is
                            // then set to null. An empty image array is reported when there was no
                            // data.
                            if (bvInfo != null && bvInfo.Count > 0)
                            {
                                ExtractScannedImage(bvInfo, ref imagesInProcessedOrder);
                                bvInfo = null;
                            }
                            
                            eventData = new CommandExecutedEventArgs(CommandType.ScanMedia, imagesInProcessedOrder.ToArray(), (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.ScanMedia) ? syncFlags[CommandType.ScanMedia] : false);

                            finishedEvents.TryGetValue(CommandType.ScanMedia, out syncEvent);
                            
                            break;

                        case KnownCommands.SY:

                            // SY stops the main control thread and reports no event data.
                            kcIssued = KnownCommands.None;

                            StopMainControlThread();

                            // The comparisons use ==, so Disconnect or Reconnect combined with
                            // other bits triggers neither the dLevel call nor the waiter release.
                            if (executingCommand == CommandType.Disconnect)
                            {
                                dLevel.Disconnect();
                                finishedEvents.TryGetValue(CommandType.Disconnect, out syncEvent);
                            }
                            else if (executingCommand == CommandType.Reconnect)
                            {
                                dLevel.Reconnect();
                                finishedEvents.TryGetValue(CommandType.Reconnect, out syncEvent);
                            }

                            break;

                        case KnownCommands.RS:
                            
                            // Note counts are read, then the operation is chosen by the first bit
                            // set among ExerciseMotor, ExerciseSolenoid, Connect and Reconnect;
                            // otherwise the full executingCommand is kept.
                            ExtractNoteCounts(e.Response);

                            CommandType tmp2 = executingCommand;

                            if ((executingCommand & CommandType.ExerciseMotor) > 0)
                            {
                                tmp2 = CommandType.ExerciseMotor;
                            }
                            else if ((executingCommand & CommandType.ExerciseSolenoid) > 0)
                            {
                                tmp2 = CommandType.ExerciseSolenoid;
                            }
                            else if ((executingCommand & CommandType.Connect) > 0)
                            {
                                tmp2 = CommandType.Connect;
                            }
                            else if ((executingCommand & CommandType.Reconnect) > 0)
                            {
                                tmp2 = CommandType.Reconnect;
                            }

                            if (tmp2 == CommandType.Connect || tmp2 == CommandType.Reconnect)
                            {
                                // Connect and Reconnect then continue as after SI: with no session
                                // key, configuration is applied at once, otherwise EK is queued
                                // first. Unlike SI, this path starts state watching before it
                                // applies configuration.
                                if (encryptionKeySession == null)
                                {
                                    blConnectedOK = true;
                                    StartStateWatchTimer();
                                    ExecuteSetConfiguration(
                                        tmp2,
                                        cashUnits.ToArray(),
                                        null
                                    );
                                }
                                else
                                {
                                    List<CommandQueueEntry> configurationQueueInstance = new List<CommandQueueEntry>();
                                    DCommand command = dLevel.CreateCommand(KnownCommands.EK.ToString());
                                    DParameter requestParameter = command.requestParams["A8"];
                                    requestParameter.Elements[1].Value = encryptionKeySession;
                                    command.requestParams["A8"] = requestParameter;

                                    configurationQueueInstance.Add(new CommandQueueEntry(KnownCommands.EK, command));

                                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(tmp2, configurationQueueInstance));
                                    eventQueueAdded.Set();
                                }
                            }
                            else
                            {
                                // Every other operation is reported directly, without the
                                // IsLastCommandInQueue check.
                                eventData = new CommandExecutedEventArgs(tmp2, (uint)usErrorCode,
                                        syncFlags.ContainsKey(tmp2) ? syncFlags[tmp2] : false);

                                finishedEvents.TryGetValue(tmp2, out syncEvent);
                            }

                            break;

                        case KnownCommands.LG:
                            
                            // Collected log blocks are passed to FillDailyMaintFWLog. A null
                            // logInfo becomes an empty list, so the flattening below never sees
                            // null.
                            if (logInfo != null && logInfo.Count > 0)
                            {
                                FillDailyMaintFWLog(i3DevInfo, ref logInfo);
                            }
                            else if (logInfo == null)
                            {
                                logInfo = new List<byte[]>();
                            }

                            // With an operation pending, all log blocks are joined and reported as
                            // a one-element array under ExtractDeviceLog. The LG entry queued at
                            // the end of this method is tagged CommandType.None.
                            if (executingCommand != CommandType.None)
                            {
                                eventData = new CommandExecutedEventArgs(CommandType.ExtractDeviceLog,
                                    new List<byte[]>() { logInfo.SelectMany(l => l).ToArray() }.ToArray(),
                                    (uint)usErrorCode,
                                    syncFlags.ContainsKey(CommandType.ExtractDeviceLog) ? syncFlags[CommandType.ExtractDeviceLog] : false);

                                finishedEvents.TryGetValue(CommandType.ExtractDeviceLog, out syncEvent);
                            }
                            else if (logInfo != null && logInfo.Count > 0 && !String.IsNullOrWhiteSpace(strLogError))
                            {
                                // Otherwise the log is saved to a file when strLogError has text,
                                // and FWLogAvailable carries the path; any exception from saving
                                // or raising is swallowed.
                                try
                                {
                                    string strPath = SaveDailyMaintFWLog(strLogError, ref logInfo);
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.FWLogAvailable, strPath));
                                }
                                catch { }
                            }
                            break;

                        case KnownCommands.SO:
                            // SO and SC each report their shutter operation directly, without
                            // checking the queue.
                            eventData = new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.OpenShutter) ? syncFlags[CommandType.OpenShutter] : false);
                            finishedEvents.TryGetValue(CommandType.OpenShutter, out syncEvent);
                            break;

                        case KnownCommands.SC:
                            eventData = new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.CloseShutter) ? syncFlags[CommandType.CloseShutter] : false);
                            finishedEvents.TryGetValue(CommandType.CloseShutter, out syncEvent);
                            break;
                    }
                }
                else if (executingCommand != CommandType.None)
                {
                    // Error path, entered only while an operation is pending; with none pending,
                    // nothing is reported apart from the code reset below. eventErrorExecuting is
                    // set first.
                    if (eventErrorExecuting != null)
                    {
                        eventErrorExecuting.Set();
                    }

                    // Error 32000 raises no ErrorOccurred event. The XOR removes CancelLastCommand
                    // only because the condition checks that bit first, so it cannot switch the
                    // bit on.
                    if (usErrorCode != 32000)
                    {
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
                    }
                    else if (usErrorCode == 32000 && (executingCommand & CommandType.CancelLastCommand) > 0)
                    {
                        executingCommand ^= CommandType.CancelLastCommand;
                    }

                    // The connect report carries 0 instead of the error once blConnectedOK has
                    // been set by the SI, EK or RS path.
                    if ((executingCommand & CommandType.Connect) > 0)
                    {
                        eventData = new CommandExecutedEventArgs(CommandType.Connect, (uint)((blConnectedOK) ? 0 : usErrorCode),
                            syncFlags.ContainsKey(CommandType.Connect) ? syncFlags[CommandType.Connect] : false);

                        finishedEvents.TryGetValue(CommandType.Connect, out syncEvent);

                        // A connect that never got that far stops the control thread, clears
                        // executingCommand and disconnects dLevel if it is still connected.
                        // Otherwise state watching starts and the connect counts as finished.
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
                    }
                    else if ((executingCommand & CommandType.Disconnect) > 0)
                    {
                        // A failed disconnect is reported only when it ends the queue.
                        if (IsLastCommandInQueue())
                        {
                            eventData = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode,
                                syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false);

                            finishedEvents.TryGetValue(CommandType.Disconnect, out syncEvent);
                        }
                    }
                    else if ((executingCommand & CommandType.DispenseCash) > 0)
                    {
                        // On a dispense failure, presented notes come from G0 and lostNotes from
                        // G1, and both lists are reported.
                        List<NoteDenominationAmount> lostNotes = new List<NoteDenominationAmount>();
                        List<CashUnit> itemsPresented = new List<CashUnit>();

                        if (e.Response != null && e.Response.ContainsKey("G0"))
                        {
                            ExtractDispensedNotes(e.Response["G0"], ref itemsPresented);
                        }
                        
                        if (e.Response != null && e.Response.ContainsKey("G1"))
                        {
                            ExtractNotesFromGXParameters(e.Response["G1"], ref lostNotes);
                        }
                        
                        eventData = new CommandExecutedEventArgs(CommandType.DispenseCash, itemsPresented.ToArray(), lostNotes.ToArray(),
                            (uint)usErrorCode, syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false);
                        
                        // A non-empty lostNotes raises PartialDispense and ItemsPresented and adds
                        // PH_A6 to the watch list; otherwise IncompleteDispense is raised.
                        if (lostNotes.Count > 0)
                        {
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.PartialDispense));
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));

                            if (!sensorsToWatch.ContainsKey("PH_A6"))
                            {
                                sensorsToWatch.Add("PH_A6", new SensorInfo()
                                {
                                    PartInfo = new PartInfo()
                                    {
                                        Code = "PH_A6"
                                    },
                                    CurrentState = SensorState.On,
                                    MaintenanceLevel = SensorMaintenanceLevel.NA
                                });
                            }
                        }
                        else
                        {
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteDispense));
                        }

                        finishedEvents.TryGetValue(CommandType.DispenseCash, out syncEvent);
                    }
                    else if ((executingCommand & CommandType.RefillUnit) > 0)
                    {
                        // A refill failure is handled only when the failing response was S1;
                        // RefillUnit is reported with the error code.
                        if (kcResult == KnownCommands.S1)
                        {
                            ProcessedNote[] refusedNotes = processedNotes.Where(p => p.Destination == NoteLocation.ExitSlot).ToArray();

                            if (refusedNotes != null && refusedNotes.Length > 0)
                            {
                                List<NoteDenominationAmount> validatedNotes = new List<NoteDenominationAmount>();

                                // Refused notes are counted per currency and denomination before
                                // IncompleteReplenish is raised.
                                foreach (var result in refusedNotes
                                    .GroupBy(p => new { p.Currency, p.Denomination })
                                    .Select(g => new { Note = g.Key, Count = g.Count() }))
                                {
                                    validatedNotes.Add(new NoteDenominationAmount()
                                    {
                                        CashType = ControllerDeviceType.Bill,
                                        Currency = result.Note.Currency,
                                        Denomination = (uint)result.Note.Denomination,
                                        Amount = (uint)result.Count
                                    });
                                }

                                eventData = new CommandExecutedEventArgs(executingCommand, validatedNotes.ToArray(), 0,
                                    (uint)usErrorCode, true);

                                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteReplenish));
                            }

                            eventData = new CommandExecutedEventArgs(CommandType.RefillUnit,
                                (uint)usErrorCode, syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false);

                            finishedEvents.TryGetValue(CommandType.RefillUnit, out syncEvent);
                        }
                    }
                    else if ((executingCommand & CommandType.AcceptCash) > 0 || (executingCommand & CommandType.StopAcceptCash) > 0)
                    {
                        // AcceptCash takes precedence over StopAcceptCash when both are set.
                        CommandType cmdType = ((executingCommand & CommandType.AcceptCash) > 0 ?
                            CommandType.AcceptCash : CommandType.StopAcceptCash);

                        if (cmdType == CommandType.AcceptCash)
                        {
                            // Only an IV failure during AcceptCash produces a note report; any
                            // other failing step reports CancelLastCommand instead.
                            if (kcResult == KnownCommands.IV)
                            {
                                Dictionary<CashUnitPosition, List<NoteDenominationAmount>> notesPerCash = new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                uint rejectSlot = 0;

                                try
                                {
                                    // Every G parameter other than G0 is decoded into note amounts
                                    // for the position that AssignPosition derives from its name.
                                    // A repeated position makes Dictionary.Add throw, which the
                                    // empty catch below absorbs, skipping the rest of the block.
                                    foreach (DParameter param in e.Response.Values)
                                    {
                                        if (param.Name.StartsWith("G") && !param.Name.Equals("G0"))
                                        {
                                            List<NoteDenominationAmount> values = new List<NoteDenominationAmount>();

                                            ExtractNotesFromGXParameters(param, ref values);

                                            notesPerCash.Add(AssignPosition(param.Name), values);
                                        }
                                    }

                                    DParameter requestParam = null;

                                    if (e.Response.TryGetValue("G0", out requestParam))
                                    {
                                        // G0 is read as a G0 structure. Its exit-slot count,
                                        // byte-reversed, becomes rejectSlot, which is later stored
                                        // in uiRejectedNotes.
                                        G0 g0Info = Utilities.BytesToStructure<G0>(requestParam.ToBytes());
                                        rejectSlot = Utilities.ReverseNumber(g0Info.StoreCountExitSlot);

                                        var tmpDict = processedNotes.Where(p => p.Destination != NoteLocation.ExitSlot)
                                            .GroupBy(p => new { p.Currency, p.Denomination })
                                            .Select(g => new { Note = g.Key, Count = g.Count() });

                                        // Retracted count: the count of the first non-exit
                                        // currency and denomination group minus rejectSlot, or
                                        // rejectSlot when there is no group. For example, 5 − 2
                                        // sends three empty NoteProcessed events; a larger
                                        // rejectSlot yields a negative int, so no events are sent.
                                        int extraNotesInRetract = (int)(tmpDict != null && tmpDict.Count() > 0 ? (uint)(tmpDict.ElementAt(0).Count - rejectSlot) : rejectSlot);

                                        for (int i = 0; i < extraNotesInRetract; i++)
                                        {
                                            // Send to the UI the notes being retracted due to failure during cash in

                                            InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note()
                                            {
                                                Currency = string.Empty,
                                                Denomination = 0,
                                                Category = BelvaNia.NoteCategory.None
                                            }));
                                        }
                                    }

                                    // When the stacked total outside INOUT differs from
                                    // processedNotes.Count, one Genuine NoteProcessed event is
                                    // sent per stacked note, less that pair's ExitSlot count. For
                                    // example, 4 stacked with 1 of the same pair at ExitSlot gives
                                    // 3 events for that position.
                                    var tmpNotesPerCashSum = notesPerCash.Where(kv => kv.Key != CashUnitPosition.INOUT)
                                                             .SelectMany(kv => kv.Value)
                                                             .Sum(nda => nda.Amount);

                                    if (tmpNotesPerCashSum != processedNotes.Count)
                                    {
                                        var tmpDict = processedNotes.Where(p => p.Destination == NoteLocation.ExitSlot
                                              ).GroupBy(p => new { p.Currency, p.Denomination })
                                               .Select(g => new { Note = g.Key, Count = g.Count() });

                                        foreach (var notesPerCashPositions in notesPerCash.Where(kv => kv.Key != CashUnitPosition.INOUT))
                                        {
                                            foreach (var nda in notesPerCashPositions.Value)
                                            {
                                                int stackedNotes = (int)nda.Amount;

                                                if (tmpDict != null && tmpDict.Where(t => t.Note.Currency == nda.Currency &&
                                                    t.Note.Denomination == nda.Denomination).Count() > 0)
                                                {
                                                    stackedNotes = (int)(nda.Amount - tmpDict.First(t => t.Note.Currency == nda.Currency &&
                                                    t.Note.Denomination == nda.Denomination).Count);
                                                }

                                                for (int i = 0; i < stackedNotes; i++)
                                                {
                                                    InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note()
                                                    {
                                                        Currency = nda.Currency,
                                                        Denomination = (float)nda.Denomination,
                                                        Destination = notesPerCashPositions.Key,
                                                        Category = BelvaNia.NoteCategory.Genuine,
                                                        CurrencyType = ControllerDeviceType.Bill
                                                    }));
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }

                                // Whatever was decoded before any exception is still added to
                                // cashedInNotes and reported.
                                cashedInNotes.AddRange(notesPerCash.Where(kv => kv.Key != CashUnitPosition.INOUT)
                                    .SelectMany(kv => kv.Value));

                                uiRejectedNotes = rejectSlot;

                                CommandType cmdType2 = ((executingCommand & CommandType.AcceptCash) > 0 ?
                                    CommandType.AcceptCash : CommandType.AcceptCash);

                                // The report carries notes outside INOUT and the reject count. The
                                // error code is reported as 0 when it is 32000 and
                                // ContinuousCashIn is set.
                                eventData = new CommandExecutedEventArgs(cmdType2, notesPerCash.Where(kv => kv.Key != CashUnitPosition.INOUT)
                                    .SelectMany(kv => kv.Value).ToArray(),
                                    (uint)uiRejectedNotes, (uint)((usErrorCode == 32000 && unitSettings.ContinuousCashIn) ? 0 : usErrorCode),
                                    syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false);
                            }
                            else
                            {
                                eventData = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode,
                                    syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false);
                            }
                        }
                        else
                        {
                            eventData = new CommandExecutedEventArgs(cmdType, (uint)usErrorCode,
                                    syncFlags.ContainsKey(cmdType) ? syncFlags[cmdType] : false);
                        }

                        // The waiter is looked up under AcceptCash or StopAcceptCash, whichever
                        // was chosen above.
                        finishedEvents.TryGetValue(cmdType, out syncEvent);
                    }
                    else if ((executingCommand & CommandType.EmptyUnit) > 0)
                    {                        
                        // An EmptyUnit failure clears every queued entry; a report is made only
                        // when the failing response was W1.
                        lock (configurationQueue) configurationQueue.Clear();

                        if (kcResult == KnownCommands.W1)
                        {
                            eventData = new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode,
                                    syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false);

                            finishedEvents.TryGetValue(executingCommand, out syncEvent);
                        }
                    }
                    else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                    {
                        // A firmware update failure empties fwUpload and resumes state watching
                        // before it reports the error.
                        fwUpload.Clear();
                        StartStateWatchTimer();
                        eventData = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode,
                                    syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);

                        finishedEvents.TryGetValue(executingCommand, out syncEvent);
                    }
                    else if (e.Command != null && !e.Command.IsIgnorable)
                    {
                        // Fallback report for any other pending operation, unless the failing
                        // command was null or ignorable.
                        eventData = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode,
                                syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);

                        finishedEvents.TryGetValue(executingCommand, out syncEvent);
                    }

                    // After any failure with an operation pending, media still listed in the last
                    // F0 state raise MediaDetected with the affected parts.
                    if (f0UnitState != null)
                    {
                        List<SensorInfo> mediaRemaining = new List<SensorInfo>();
                        ExtractMediaRemaining(f0UnitState, ref mediaRemaining);

                        if (mediaRemaining != null && mediaRemaining.Count > 0)
                        {
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.MediaDetected, mediaRemaining.Select(m => m.PartInfo).ToArray()));
                        }
                    }
                }

                // Always reset the code to make sure the next command does not get this error flag
                usErrorCode = 0;

                // Commands named in transactionlessCommands do not advance the counter.
                if (e.Command != null && !transactionlessCommands.Contains(e.Command.Name))
                {
                    usTransactionNumber++;
                    // Wraps to 1: after 0x8FFE the next increment gives 0x8FFF, which is replaced
                    // at once, so this code never leaves 0x8FFF in the field.
                    if (usTransactionNumber == 0x8FFF)
                    {
                        usTransactionNumber = 1;
                    }
                }

                // blUnitsChanded is raised after any response other than ST, unless a cash-unit or
                // state query is pending; nothing here clears it.
                if (kcResult != KnownCommands.ST && (executingCommand & CommandType.GetDeviceCashUnits) == 0 && (executingCommand & CommandType.GetState) == 0)
                {
                    blUnitsChanded = true;
                }
                
                // When log extraction is requested and not yet done, logInfo is emptied,
                // strLogError takes the current HWError text, and an LG entry tagged None is
                // queued carrying this call's syncEvent. eventQueueAdded is not set for this
                // entry.
                if (blExtractLog && !blLogExtracted)
                {
                    logInfo = new List<byte[]>();
                    strLogError = string.IsNullOrWhiteSpace(deviceState.Status.HWError) ? string.Empty : deviceState.Status.HWError;

                    List<CommandQueueEntry> ccQueueInstance = new List<CommandQueueEntry>();
                    ccQueueInstance.Add(new CommandQueueEntry(KnownCommands.LG, dLevel.CreateCommand(KnownCommands.LG.ToString())));
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.None, ccQueueInstance, syncEvent));
                }

                // The completion event is raised first, so a caller blocked on syncEvent resumes
                // only after InvokeCommandExecutedEvent has returned.
                if (eventData != null)
                {
                    InvokeCommandExecutedEvent(eventData);
                }

                // This sync has to indicate the command has ended before any extra commands are executed
                if (syncEvent != null)
                {
                    syncEvent.Set();
                }

                if (eventCommandExecuted != null)
                {
                    // eventCommandExecuted is set after every handled response, success or error,
                    // and also in the catch block.
                    eventCommandExecuted.Set();
                }
            }
            catch (Exception ex)
            {
                // On an exception, both general events are set first. A pending operation then
                // gets error 1088 with the command name and the exception message, its waiter is
                // released, and a completion with sync true is raised after the release.
                if (eventErrorExecuting != null)
                {
                    eventErrorExecuting.Set();
                }

                if (eventCommandExecuted != null)
                {
                    eventCommandExecuted.Set();
                }
                
                if (executingCommand != CommandType.None)
                {
                    usErrorCode = 1088;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Format("{0}: {1}", kcResult, ex.Message), 0));
                    // A new local is needed because the syncEvent declared in the try block is out
                    // of scope here.
                    AutoResetEvent syncEvent = null;

                    finishedEvents.TryGetValue(executingCommand, out syncEvent);
                    if (syncEvent != null)
                    {
                        syncEvent.Set();
                    }

                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, true));
                }
            }
        }
    }
}
