/*
 * Processes one completed device command. Under objLock it logs the command with its response and
 * maps the command name onto KnownCommands. It then runs either a success switch or an error
 * switch, depending on the pending usErrorCode. Each branch updates shared controller state:
 * device state, cash units, note lists and flags. A branch may build the CommandExecutedEventArgs
 * to report, pick a wait handle from finishedEvents, queue follow-up command groups in
 * configurationQueue, or drive the firmware-upload and state-watch steps. Afterwards the error
 * code is cleared and the transaction counter advanced; the report is raised before the wait
 * handle is set; VerifyQueue runs unless the transaction was marked finished.
 */
using DLib;
using BelvaNia.ModelEnums.GSR50;
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Soap;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Entry point for every completed command: e.Command may be null (handled as
        /// KnownCommands.None), e.Response holds the named response parameters and e.Error is
        /// handed to ExtractDeviceState; the whole body runs under objLock, so two completions
        /// cannot interleave their updates of the shared controller fields.
        /// </summary>
        private void ProcessCommandExecutedEvent(CommandCompletedEventArgs e)
        {
            lock (objLock)
            {
                // Logging sits in its own try with an empty catch, so a failure while building or
                // writing the log entry never stops the state processing that follows.
                try
                {
                    // Ignorable commands are left out of the log; for the rest, every response
                    // entry's value is concatenated with SelectMany into one array, in the order
                    // the response dictionary enumerates its entries.
                    if (null != e.Command && !e.Command.IsIgnorable)
                    {
                        logger.LogData(
                            new DLevelLogEntry
                            (BinaryLogPacketType.Out, BinaryLogDataType.Cmd,
                                e.Command.Name,
                                e.Response.SelectMany(a => a.Value).ToArray()));
                    }
                }
                catch { }

                // Stays KnownCommands.None only when no parse is attempted (null command or empty
                // name); a failed Enum.TryParse writes default(KnownCommands) instead, and
                // TryParse also accepts numeric strings, so a name made of digits parses to that
                // numeric value.
                KnownCommands kcReceived = KnownCommands.None;

                try
                {
                    // When set by a case, the VerifyQueue call at the end is skipped, so no
                    // further queued work is checked after this completion.
                    bool blTransactionFinish = false;
                    // Set by the reset and FP cases; together with blExtractLog it makes the end
                    // of this method insert an LG log group at the head of configurationQueue.
                    bool blWaitingEndOfRESET = false;

                    // eventFinished and cee stay null unless a case completes a public command;
                    // null means nothing is reported and no waiter is woken by this pass.
                    AutoResetEvent eventFinished = null;
                    CommandExecutedEventArgs cee = null;
                    if (null != e.Command && !string.IsNullOrEmpty(e.Command.Name))
                    {
                        Enum.TryParse<KnownCommands>(e.Command.Name, out kcReceived);
                    }
                    // ST is left out here because the ST case calls ExtractDeviceState itself, and
                    // only for GetState or GetIOPort, so a routine ST poll does not re-extract the
                    // state.
                    if (kcReceived != KnownCommands.ST)
                    {
                        ExtractDeviceState(e.Response, e.Error, kcReceived, ref deviceState);
                    }
                    // Read after ExtractDeviceState, so whatever that call leaves in usErrorCode
                    // decides between the success switch and the error handling; inside the
                    // success switch usErrorCode is therefore 0, which is why some reports pass a
                    // literal 0.
                    if (0 == usErrorCode)
                    {
                        switch (kcReceived)
                        {
                            #region "No Command Issued"
                            // A completion with no parseable command starts a Connect or Reconnect
                            // sequence, or ends a Disconnect; executingCommand is tested bit by
                            // bit, so Connect wins when both connection bits are set.
                            case KnownCommands.None:

                                // Lanzar la operación inicial de Connect o Reconnect
                                if ((executingCommand & CommandType.Connect) > 0 ||
                                    (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // FIXED THE BUG #29123
                                    deviceState = new DeviceState();
                                    // Supported notes, available notes and cash units start empty
                                    // so the ID, SI and NS replies of the new connection rebuild
                                    // them from scratch.
                                    supportedNotes = new List<Currency>();
                                    availableNotes = new List<Currency>();
                                    cashUnits = new List<CashUnit>();
                                    usErrorCode = 0;
                                    // blFirstConnect lets the ID case below start an automatic
                                    // firmware update; the reset cases and the end of a firmware
                                    // upload clear it again.
                                    blFirstConnect = true;

                                    // Realizar la conexión y sacar los estados de estar vivo
                                    StartMainControlThread();

                                    // Signalled only after StartMainControlThread has returned.
                                    eventExecutingCommand.Set();

                                    // El resto de comandos encolados en esta lista, se lanzarán todos
                                    // sin control de respuesta entre ellos, pero con una sola espera
                                    // del evento eventQueueAdded
                                    // COMO ÚLTIMO COMANDO, LAS SOLICITUDES DE REFRESCO DE INFORMACIÓN
                                    // DEL DISPOSITIVO (PARA CASH UNITS)

                                    DCommand dCommand = null;
                                    // The connection group is ID, SI, NS in that order: ID fills
                                    // identity, SI ends the connection only if it is the last
                                    // entry of its group, and NS either sends the session key (EK)
                                    // or finishes through ExecuteSetConfiguration.
                                    List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                    dCommand = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                    // The I2 parameter is read out, filled by reference and stored
                                    // back under the same key, so the command holds the filled
                                    // value even if the indexer hands out a copy.
                                    DParameter dParam = dCommand.requestParams["I2"];

                                    FillParameterI2(ref dParam);
                                    dCommand.requestParams["I2"] = dParam;
                                    commandQueues.Add(new CommandQueueEntry(KnownCommands.ID, dCommand, false));
                                    commandQueues.Add(new CommandQueueEntry(KnownCommands.SI, dLevel.CreateCommand(KnownCommands.SI.ToString(), false), true));
                                    commandQueues.Add(new CommandQueueEntry(KnownCommands.NS, dLevel.CreateCommand(KnownCommands.NS.ToString(), false), false));
                                    // The group is tagged with the full executingCommand flags and
                                    // added under the configurationQueue lock; eventQueueAdded is
                                    // set only after the add, so a waiter woken by it finds the
                                    // new entry.
                                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, commandQueues));
                                    eventQueueAdded.Set();
                                }
                                // Lanzar la operación de desconexión
                                else if ((executingCommand & CommandType.Disconnect) > 0)
                                {
                                    // Disconnect completes here; like every syncFlags lookup in
                                    // this method, a command type with no key in syncFlags is
                                    // reported with false.
                                    cee = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false));
                                    // TryGetValue leaves eventFinished null when no handle is
                                    // registered for Disconnect, and then nothing is signalled at
                                    // the end.
                                    finishedEvents.TryGetValue(CommandType.Disconnect, out eventFinished);
                                }
                                break;
                            #endregion

                            #region "ID Received"
                            // An ID reply carries identity data while a command other than
                            // GetDeviceCashUnits runs; when idle or during GetDeviceCashUnits it
                            // is read as module IDs instead.
                            case KnownCommands.ID:
                                if (executingCommand != CommandType.None && (executingCommand & CommandType.GetDeviceCashUnits) == 0)
                                {
                                    ExtractIdentity(e.Response, ref deviceState);
                                }
                                else
                                {
                                    ExtractModuleIDs(e.Response);
                                }

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // blIDCallRequired marks an ID sent to resume an interrupted
                                    // firmware upload; clearing it before ContinueFWUpload keeps
                                    // the next ID reply from resuming a second time.
                                    if (blIDCallRequired)
                                    {
                                        // Continuación del Connect, después de un upload de firmware interrumpido
                                        blIDCallRequired = false;
                                        ContinueFWUpload();
                                    }
                                    else
                                    {
                                        // The automatic update needs three things: the dynamic
                                        // UpdateFirmware setting, the first connection since the
                                        // state reset, and GetFirmwareFilesToUpdate returning
                                        // true. A setting missing at runtime throws through the
                                        // dynamic binder and ends in the outer catch.
                                        if (((dynamic)unitSettings).UpdateFirmware && blFirstConnect && GetFirmwareFilesToUpdate(deviceState, null))
                                        {
                                            // Comando automático de actualización de firmware
                                            StopStateWatchTimer();
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));
                                            // The watch timer is stopped and the remaining SI and
                                            // NS of the connection group are dropped, so the
                                            // firmware upload runs alone; the Connect itself is
                                            // not reported here.
                                            lock (configurationQueue) configurationQueue.Clear();
                                            StartFWUpload();
                                        }
                                    }
                                }
                                else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                {
                                    // Final de la descarga de firmware o continuación del mismo
                                    if (fwUpload != null && fwUpload.Count > 0)
                                    {
                                        // fwUpload still holding entries means the upload is
                                        // unfinished: resume it when this ID was requested for
                                        // that purpose, otherwise restart it with a cleared queue.
                                        if (blIDCallRequired)
                                        {
                                            blIDCallRequired = false;
                                            ContinueFWUpload();
                                        }
                                        else
                                        {
                                            lock (configurationQueue) configurationQueue.Clear();
                                            StartFWUpload();
                                        }
                                    }
                                    else
                                    {
                                        // An empty or null fwUpload ends UpdateFirmware; the
                                        // synchronous flag is passed as true here without
                                        // consulting syncFlags.
                                        cee = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usErrorCode, true);
                                        finishedEvents.TryGetValue(CommandType.UpdateFirmware, out eventFinished);
                                    }
                                }
                                break;
                            #endregion

                            #region Send Information (SI)
                            // SI completes whichever operation queued it, but the report is built
                            // only when SI is the last entry of its group; otherwise the case
                            // breaks and the VerifyQueue call at the end goes on with the queue.
                            case KnownCommands.SI:
                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // Recibida la información
                                    if (!IsLastCommandInQueue()) { break; }

                                    // Connect is chosen over Reconnect when both bits are set, and
                                    // the same type picks the report and the wait handle.
                                    CommandType ctConnecting = ((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect);
                                    cee = new CommandExecutedEventArgs(ctConnecting, (uint)usErrorCode, (syncFlags.ContainsKey(ctConnecting) ? syncFlags[ctConnecting] : false));
                                    finishedEvents.TryGetValue(ctConnecting, out eventFinished);
                                }
                                else if ((executingCommand & CommandType.GetDeviceCashUnits) > 0)
                                {
                                    // Element 8 of the F0 parameter stored by the ST case holds
                                    // the capacity bytes; the casts throw if f0UnitState is null
                                    // (the SY case nulls it) or the key is missing, which lands in
                                    // the outer catch.
                                    byte[] cuByte = (byte[])(((Dictionary<uint, Element>)f0UnitState.Elements)[8].Value);
                                    // Capacities are extracted before the last-in-queue check, so
                                    // every SI of a GetDeviceCashUnits group updates them, not
                                    // only the final one.
                                    ExtractCashUnitCapacity(cuByte);

                                    if (!IsLastCommandInQueue()) { break; }

                                    cee = new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.GetDeviceCashUnits) ? syncFlags[CommandType.GetDeviceCashUnits] : false));
                                    finishedEvents.TryGetValue(CommandType.GetDeviceCashUnits, out eventFinished);
                                }
                                else if ((executingCommand & CommandType.GetState) > 0)
                                {
                                    if (!IsLastCommandInQueue()) { break; }

                                    // Recibida la información de estado
                                    cee = new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.GetState) ? syncFlags[CommandType.GetState] : false));
                                    finishedEvents.TryGetValue(CommandType.GetState, out eventFinished);
                                }
                                else if (executingCommand != CommandType.None)
                                {
                                    // Any other running command completes on its final SI with
                                    // just the error code and its sync flag.
                                    if (IsLastCommandInQueue())
                                    {
                                        cee = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, (syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false));
                                        finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                    }
                                }
                                else
                                {
                                    // Comprobaciones relativas al estado del unit
                                    if (null != eventRefreshingCashUnitInfo && eventRefreshingCashUnitInfo.WaitOne(0))
                                    {
                                        // Una baja o alta de Cash Unit, denominación o estado
                                        eventRefreshingCashUnitInfo.Reset();
                                        // Reached after eventRefreshingCashUnitInfo tested
                                        // signalled without blocking (WaitOne(0)) and was reset;
                                        // refreshingPositions holds the positions whose units
                                        // changed.
                                        if (null != refreshingPositions && refreshingPositions.Count > 0)
                                        {
                                            // Only units at refreshed positions whose status is
                                            // not Inoperational are reported; for refreshed
                                            // positions {2, 3} with unit 3 Inoperational, the
                                            // CashUnitInserted event carries unit 2 alone.
                                            InvokeUnitEvent(
                                                new UnitEventArgs(
                                                    EventClass.System,
                                                    EventType.CashUnitInserted,
                                                    cashUnits.Where(c => refreshingPositions.Contains(c.Position) && CashUnitStatus.Inoperational != c.Status).ToArray()));
                                            // Cleared so the next refresh does not report the same
                                            // positions again.
                                            refreshingPositions.Clear();
                                        }
                                    }
                                    // The same non-blocking test decides whether maintenance
                                    // statistics are due; eventExtractingMaintenanceLogs is not
                                    // reset here, the SB case does that.
                                    if (null != eventExtractingMaintenanceLogs && eventExtractingMaintenanceLogs.WaitOne(0))
                                    {
                                        // Grabación de los logs de mantenimiento
                                        eventStatsReceived.WaitOne(5000);
                                        // Waits at most 5000 ms for the statistics and goes on
                                        // after a timeout; the reset makes the next extraction
                                        // wait for fresh data.
                                        eventStatsReceived.Reset();
                                        SaveDailyMaintStatistics("GSR", i3DevInfo, ref logInfo);
                                    }
                                }
                                break;
                            #endregion

                            #region NS Info
                            case KnownCommands.NS:
                                #region "Comprobación de las CashUnits"
                                // NS always refreshes cashUnits from the response first, so every
                                // branch below works with the current unit list.
                                RefreshDeviceCashUnits(e.Response, ref cashUnits);
                                #endregion

                                /**********************************************"
                                 * ENVÍO DE LA KEY:
                                 ***********************************************/

                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // Without a session key the connection completes in one step:
                                    // blConnectedOK is set before ExecuteSetConfiguration, which
                                    // the error default case reads to report a failed connection
                                    // as 0.
                                    if (null == this.encryptionKeySession)
                                    {
                                        blConnectedOK = true;
                                        // Conexión y finalización del proceso de conexión en un solo paso
                                        CommandType ctConnecting = ((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect);
                                        ExecuteSetConfiguration(ctConnecting, cashUnits.ToArray(), null);
                                    }
                                    else
                                    {
                                        // With a session key an EK group is queued instead; its A8
                                        // parameter element 1 carries encryptionKeySession, and
                                        // the EK case completes the connection.
                                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                        DCommand dCommand = dLevel.CreateCommand(KnownCommands.EK.ToString(), false);
                                        DParameter dParam = dCommand.requestParams["A8"];

                                        ((Dictionary<uint, Element>)dParam.Elements)[1].Value = encryptionKeySession;
                                        dCommand.requestParams["A8"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.EK, dCommand, false));
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect), commandQueues));
                                        eventQueueAdded.Set();
                                    }
                                }
                                else if ((executingCommand & CommandType.RefillUnit) > 0 || (executingCommand & CommandType.DispenseCash) > 0)
                                {
                                    // RefillUnit is chosen over DispenseCash when both bits are
                                    // set; the list from RefreshDeviceCashUnitNotes, not the full
                                    // cashUnits, goes to ExecuteSetConfiguration.
                                    List<CashUnit> positionsFor1023 = RefreshDeviceCashUnitNotes(cashUnits);
                                    ExecuteSetConfiguration(((executingCommand & CommandType.RefillUnit) > 0 ? CommandType.RefillUnit : CommandType.DispenseCash), positionsFor1023.ToArray(), null);
                                }
                                else
                                {
                                    // Other commands that end with NS report the refreshed units
                                    // once NS is the last entry of the group.
                                    if (!IsLastCommandInQueue()) { break; }

                                    cee = new CommandExecutedEventArgs(executingCommand, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false));
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                }
                                break;
                            #endregion

                            #region "Enviar la key"
                            case KnownCommands.EK:
                                // Reaching EK means the key exchange succeeded, so the connection
                                // counts as established before the watch timer starts.
                                blConnectedOK = true;

                                // Comienzan los procesos normales de "watchstate"
                                StartStateWatchTimer();
                                // Unlike the NS branch, the full executingCommand flags value is
                                // passed here, not a narrowed Connect or Reconnect.
                                ExecuteSetConfiguration(executingCommand, cashUnits.ToArray(), null);
                                break;
                            #endregion
                            #region "Envío de FK"
                            case KnownCommands.FK:
                                // The pending fixed key is committed only when FK has completed,
                                // then both keys are handed to dLevel together with the current
                                // session key.
                                encryptionKeyFixed = encryptionKeyFixedTemp;
                                dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
                                cee = new CommandExecutedEventArgs(CommandType.SetEncryptionKey, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.SetEncryptionKey) ? syncFlags[CommandType.SetEncryptionKey] : false));
                                finishedEvents.TryGetValue(CommandType.SetEncryptionKey, out eventFinished);
                                break;
                            #endregion

                            #region "Resets"
                            // MR, JR and RJ share one path and report ResetUnit whatever
                            // executingCommand holds.
                            case KnownCommands.MR:
                            case KnownCommands.JR:
                            case KnownCommands.RJ:
                                blResetRequired = false;
                                // previousNearEndState becomes an empty array, not null, so later
                                // comparisons against it start from no recorded near-end state.
                                previousNearEndState = new List<byte>().ToArray();
                                blWaitingEndOfRESET = true;
                                // The reset reply updates the unit list, which is also the payload
                                // of the ResetUnit report below.
                                RefreshDeviceCashUnits(e.Response, ref cashUnits);

                                // During a connection a reset clears blFirstConnect, so a later ID
                                // reply does not start the automatic firmware update.
                                if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                {
                                    // FIXED THE BUG #29123
                                    blFirstConnect = false;
                                }

                                cee = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false));
                                finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                break;
                            #endregion

                            #region Estado "Near Full/Near Empty"
                            case KnownCommands.ST:
                                // Only GetState and GetIOPort produce a report from ST; the F0,
                                // part and sensor checks below run on every ST reply.
                                if ((executingCommand & CommandType.GetState) > 0 || (executingCommand & CommandType.GetIOPort) > 0)
                                {
                                    ExtractDeviceState(e.Response, e.Error, kcReceived, ref deviceState);

                                    deviceState.AvailableCurrencies = availableNotes.ToArray();
                                    // Cloning keeps deviceState intact while the reported copy
                                    // drops Dump currencies; Except also removes duplicate
                                    // entries, because it returns a distinct set.
                                    DeviceState newDeviceState = (DeviceState)deviceState.Clone();
                                    newDeviceState.SupportedCurrencies = newDeviceState.SupportedCurrencies.Except(newDeviceState.SupportedCurrencies.Where(c => c.Type == CurrencyType.Dump)).ToArray();

                                    // GetState wins when both bits are set; GetIOPort reports
                                    // ioPortReading, which this case does not refresh.
                                    CommandType ctAll = ((executingCommand & CommandType.GetState) > 0 ? CommandType.GetState : CommandType.GetIOPort);
                                    if ((executingCommand & CommandType.GetState) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(ctAll, newDeviceState, (uint)usErrorCode, (syncFlags.ContainsKey(ctAll) ? syncFlags[ctAll] : false));
                                    }
                                    else
                                    {
                                        cee = new CommandExecutedEventArgs(ctAll, ioPortReading, (uint)usErrorCode, (syncFlags.ContainsKey(ctAll) ? syncFlags[ctAll] : false));
                                    }
                                    finishedEvents.TryGetValue(ctAll, out eventFinished);
                                }

                                // An F0 parameter in any ST reply replaces f0UnitState and signals
                                // eventUnitStateAvailable, which the SI capacity path and the
                                // error media check depend on.
                                if (null != eventUnitStateAvailable && e.Response.ContainsKey("F0"))
                                {
                                    f0UnitState = e.Response["F0"];
                                    eventUnitStateAvailable.Set();
                                }

                                // Collects parts to service: motors and solenoids flagged
                                // NearLife, each skipped when its list is null.
                                List<PartInfo> partsRequiringServicing = new List<PartInfo>();
                                if (null != deviceState.Status.Motors)
                                {
                                    partsRequiringServicing.AddRange(
                                        deviceState.Status.Motors
                                            .Where(p => p.NearLife)
                                            .Select(p => p.PartInfo)
                                            .ToList());
                                }
                                if (null != deviceState.Status.Solenoids)
                                {
                                    partsRequiringServicing.AddRange(
                                        deviceState.Status.Solenoids
                                            .Where(p => p.NearLife)
                                            .Select(p => p.PartInfo)
                                            .ToList());
                                }

                                // With a zero SensorMaintenanceThreshold the sensor bytes in F0
                                // element 19 are decoded only when they differ from maintRequired,
                                // so identical readings are decoded once; maintRequired must
                                // already be non-null for this path to run.
                                if (((dynamic)unitSettings).SensorMaintenanceThreshold == 0
                                    && f0UnitState != null
                                    && maintRequired != null
                                    && !maintRequired.SequenceEqual((byte[])((Dictionary<uint, Element>)f0UnitState.Elements)[19].Value))
                                {
                                    // Only the second argument of DecodeSensorData is supplied;
                                    // sensors at ReplacementNeeded contribute their PartInfo.
                                    partsRequiringServicing.AddRange(
                                        unitMaintenance.DecodeSensorData(
                                            null,
                                            (byte[])((Dictionary<uint, Element>)f0UnitState.Elements)[19].Value,
                                            null,
                                            null,
                                            null).SensorInfos
                                                .Where(s => s.MaintenanceLevel == SensorMaintenanceLevel.ReplacementNeeded)
                                                .Select(s => s.PartInfo).ToList());
                                    // Storing the latest bytes makes the next ST with the same
                                    // element 19 skip decoding.
                                    maintRequired = (byte[])((Dictionary<uint, Element>)f0UnitState.Elements)[19].Value;
                                }
                                else if (((dynamic)unitSettings).SensorMaintenanceThreshold != 0
                                    && null != sensorlLevelValue
                                    && sensorlLevelValue.Count > 0)
                                {
                                    // A nonzero threshold decodes sensorlLevelValue on every ST,
                                    // with one MaximumCount per cash unit in cashUnits order as
                                    // the fifth argument.
                                    partsRequiringServicing.AddRange(
                                        unitMaintenance.DecodeSensorData(
                                            null,
                                            null,
                                            sensorlLevelValue.ToArray(),
                                            null,
                                            cashUnits.Select(c => (long)c.MaximumCount).ToArray()).SensorInfos
                                                .Where(so => so.MaintenanceLevel == SensorMaintenanceLevel.ReplacementNeeded)
                                                .Select(s => s.PartInfo).ToList());
                                }

                                // The event fires only when the list is non-empty and its sorted
                                // codes differ from the last reported set: {A,B} then {B,A} raises
                                // nothing, {A,B} then {A,B,C} raises it, {A} against {A,A} raises
                                // it. An empty list leaves partsRequiringService unchanged.
                                if (partsRequiringServicing.Count > 0 && !(partsRequiringServicing.Select(p => p.Code).OrderBy(s => s).ToList().SequenceEqual(partsRequiringService.Select(p => p.Code).ToList().OrderBy(s => s).ToList())))
                                {
                                    partsRequiringService = partsRequiringServicing.OrderBy(s => s.Code).ToList();
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.MaintenanceRequired, partsRequiringServicing.ToArray()));
                                }

                                break;
                            #endregion

                            #region FP Info
                            case KnownCommands.FP:
                                // FP success clears the flag the error branch sets for code
                                // 0x1700, marks the end of a reset for the log insertion below,
                                // and drops the remembered remaining-note state.
                                blFPError = false;
                                blWaitingEndOfRESET = true;
                                previousRemainingState = null;

                                if (IsLastCommandInQueue())
                                {
                                    // Una vez que ha acabado el comando FP, es en ese instante que el dispositivo recalcula los disponibles
                                    if (null != appliedCashUnits)
                                    {
                                        // Each unit in cashUnits takes status, count, currency and
                                        // mode from the appliedCashUnits entry at the same
                                        // Position, so every current position needs a match there;
                                        // the element is written back in case CashUnit is a value
                                        // type.
                                        for (int cu = 0; cu < cashUnits.Count; cu++)
                                        {
                                            CashUnit cuSource = cashUnits[cu];
                                            CashUnit cuTarget = appliedCashUnits.FirstOrDefault(a => a.Position == cuSource.Position);
                                            cuSource.Status = cuTarget.Status;
                                            cuSource.Count = cuTarget.Count;
                                            cuSource.Currency = cuTarget.Currency;
                                            cuSource.Mode = cuTarget.Mode;
                                            cashUnits[cu] = cuSource;
                                        }
                                    }

                                    // The watch timer restarts only when FP is the last entry of
                                    // its group.
                                    StartStateWatchTimer();
                                    // RefillUnit reports deviceState, DispenseCash reports
                                    // dispensed units and notes, any other command reports the
                                    // unit list.
                                    if ((executingCommand & CommandType.RefillUnit) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.RefillUnit, deviceState, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false));
                                    }
                                    else if ((executingCommand & CommandType.DispenseCash) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnitsDispensed.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false));
                                    }
                                    else
                                    {
                                        cee = new CommandExecutedEventArgs(executingCommand, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false));
                                    }
                                    // Looked up with the full executingCommand flags value, so a
                                    // handle is found only if that exact combination is a key of
                                    // finishedEvents.
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                }
                                // Set on every FP reply, also when FP is not the last entry of its
                                // group.
                                blConnectFinished = true;
                                break;
                            #endregion

                            #region "ModeSet Finish"
                            case KnownCommands.CR:
                            case KnownCommands.SS:
                            case KnownCommands.MW:
                                if (!IsLastCommandInQueue()) { break; }

                                // Precedence is Connect, Reconnect, SetAcceptedNotes,
                                // SetDeviceCashUnits, RefillUnit, DispenseCash; when none of these
                                // bits is set, ctModeSet stays None and nothing is reported.
                                CommandType ctModeSet = CommandType.None;
                                if ((executingCommand & CommandType.Connect) > 0)
                                {
                                    ctModeSet = CommandType.Connect;
                                }
                                else if ((executingCommand & CommandType.Reconnect) > 0)
                                {
                                    ctModeSet = CommandType.Reconnect;
                                }
                                else if ((executingCommand & CommandType.SetAcceptedNotes) > 0)
                                {
                                    ctModeSet = CommandType.SetAcceptedNotes;
                                }
                                else if ((executingCommand & CommandType.SetDeviceCashUnits) > 0)
                                {
                                    ctModeSet = CommandType.SetDeviceCashUnits;
                                }
                                else if ((executingCommand & CommandType.RefillUnit) > 0)
                                {
                                    ctModeSet = CommandType.RefillUnit;
                                }
                                else if ((executingCommand & CommandType.DispenseCash) > 0)
                                {
                                    ctModeSet = CommandType.DispenseCash;
                                }

                                if (ctModeSet == CommandType.DispenseCash)
                                {
                                    cee = new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnitsDispensed.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.DispenseCash) ? syncFlags[CommandType.DispenseCash] : false));
                                    finishedEvents.TryGetValue(CommandType.DispenseCash, out eventFinished);
                                }
                                else if (ctModeSet == CommandType.RefillUnit)
                                {
                                    // The literal 0 equals usErrorCode, which is 0 throughout the
                                    // success branch.
                                    cee = new CommandExecutedEventArgs(CommandType.RefillUnit, deviceState, 0, (syncFlags.ContainsKey(CommandType.RefillUnit) ? syncFlags[CommandType.RefillUnit] : false));
                                    finishedEvents.TryGetValue(CommandType.RefillUnit, out eventFinished);
                                }
                                else if (ctModeSet != CommandType.None)
                                {
                                    cee = new CommandExecutedEventArgs(ctModeSet, (uint)usErrorCode, (syncFlags.ContainsKey(ctModeSet) ? syncFlags[ctModeSet] : false));
                                    finishedEvents.TryGetValue(ctModeSet, out eventFinished);
                                }
                                break;
                            #endregion

                            #region "CashIn request (IV)"
                            // IV ends a cash-in step: invalid notes are reported first, then
                            // refused notes, then the accepted notes are reported or kept for
                            // later.
                            case KnownCommands.IV:
                                #region Extracción de los billetes inválidos y su reporte de evento
                                List<P6SignatureData> invalidNotes = new List<P6SignatureData>();
                                List<NoteIDCount> invalidNotesFailureReason = new List<NoteIDCount>();
                                DParameter G0 = null;
                                if (e.Response.TryGetValue("G0", out G0))
                                {
                                    // Invalid notes and their failure reasons come from the G0
                                    // parameter; without G0 both lists stay empty and no InputP6
                                    // event is raised.
                                    ExtractInvalidNotes(G0, ref invalidNotes, ref invalidNotesFailureReason);
                                }

                                if (invalidNotes.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputP6, invalidNotes.ToArray()));
                                }
                                #endregion
                                #region Comprobación de los Refuse y Présent
                                // Notes whose destination is the exit slot count as refused and
                                // also as presented to the customer.
                                ProcessedNote[] refuseProcessedNotes = processedNotes.Where(n => n.Destination == NoteLocation.ExitSlot).ToArray();
                                if (null != refuseProcessedNotes && refuseProcessedNotes.Length > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InputRefuse));
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));
                                    // If sensor TOUT2 is not On the items count as taken at once;
                                    // otherwise TOUT2 is added to sensorsToWatch in state On, once
                                    // only, so the watcher can report the removal later. Sensors
                                    // must contain a TOUT2 entry.
                                    if ((deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code == "TOUT2")).CurrentState != SensorState.On)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ItemsTaken, "Bottom"));
                                    }
                                    else
                                    {
                                        if (!sensorsToWatch.ContainsKey("TOUT2"))
                                        {
                                            sensorsToWatch.Add("TOUT2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOUT2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                        }
                                    }
                                }
                                #endregion

                                #region Reporting the accepted Notes

                                // A normal IV completion is not a delayed cancel; the HT case sets
                                // this flag when it asks for pictures before cancelling.
                                blDelayedCancel = false;
                                Dictionary<CashUnitPosition, List<NoteDenominationAmount>> acceptedNotes2 =
                                    new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                ExtractAcceptedNotes(e.Response, ref acceptedNotes2, ref uiRejectedNotes);
                                // Non-null lists are flattened in dictionary order: {Pos1: [a, b],
                                // Pos2: null, Pos3: [c]} gives [a, b, c].
                                cashedInNotes = acceptedNotes2.Where(a => a.Value != null).SelectMany(b => b.Value).ToList();
                                // The rejected count is also kept for a later DP or HT report.
                                uiRejectedNotReportedNotes = uiRejectedNotes;
                                // Pictures are requested only when the RetrieveNotePicture setting
                                // is not None and at least one note was accepted.
                                if ((RetrieveNotePicture)((dynamic)unitSettings).RetrieveNotePicture != RetrieveNotePicture.None && cashedInNotes.Count > 0)
                                {
                                    // Se piden las imágenes de los billetes aceptados con el comando PN
                                    if (!(bool)((dynamic)unitSettings).ContinuousCashIn && (executingCommand & CommandType.CancelLastCommand) == 0)
                                    {
                                        // Only outside continuous cash-in and outside a cancel is
                                        // a PN group queued under AcceptCash; bvInfo starts empty
                                        // and is read by the PN case, which delivers the report
                                        // with the images.
                                        bvInfo = new List<byte[]>();

                                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                        DCommand dCommand = dLevel.CreateCommand(KnownCommands.PN.ToString(), false);
                                        DParameter dParam = dCommand.requestParams["A5"];
                                        FillParameterA5ForPN(ref dParam);
                                        dCommand.requestParams["A5"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.PN, dCommand));
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueues));
                                    }
                                    else
                                    {
                                        // Continuous cash-in or a running cancel finishes the
                                        // transaction here, with no AcceptCash report from this
                                        // case.
                                        blTransactionFinish = true;
                                    }
                                }
                                else
                                {
                                    // Without pictures, the notes are reported at once unless a
                                    // cash-in abort is finishing or IV is not the last entry; the
                                    // not-reported holders are then emptied.
                                    if (blCashInAbortFinish == false && IsLastCommandInQueue())
                                    {
                                        cashedInNotReportedNotes = new List<NoteDenominationAmount>();
                                        uiRejectedNotReportedNotes = 0;
                                        cee = new CommandExecutedEventArgs(CommandType.AcceptCash, cashedInNotes.ToArray(), uiRejectedNotes, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false));

                                        finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                    }
                                    else
                                    {
                                        // Otherwise the accepted notes are kept so DP or HT can
                                        // report them later; the list is replaced only when the
                                        // reply accepted something.
                                        if (acceptedNotes2.Count > 0)
                                        {
                                            cashedInNotReportedNotes = cashedInNotes.ToList();
                                        }
                                    }
                                    // A finishing cash-in abort ends the transaction here,
                                    // skipping VerifyQueue.
                                    blTransactionFinish = blCashInAbortFinish;
                                }
                                #endregion

                                break;
                            #endregion

                            #region (FIN) DP
                            case KnownCommands.DP:
                                // DP reports the notes and rejected count that the IV case held
                                // back.
                                cee = new CommandExecutedEventArgs(CommandType.AcceptCash, cashedInNotReportedNotes.ToArray(), uiRejectedNotReportedNotes, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false)); finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                break;
                            #endregion

                            #region Rebote / PN
                            case KnownCommands.BK:
                                // During a finishing cash-in abort the AcceptCash bit is known to
                                // be set, so the XOR clears exactly that bit.
                                if (blCashInAbortFinish && (executingCommand & CommandType.AcceptCash) > 0)
                                {
                                    // QUITO EL VALOR CUANDO ME LLEGA UN BK, YA QUE SI NO NO QUEDA OTRA QUE PONERLO EN UN FINALLY
                                    executingCommand ^= CommandType.AcceptCash;
                                }
                                // Rolled-back notes come from G1; without it the
                                // RollbackAcceptCash report carries an empty array and 0 as its
                                // second value.
                                List<NoteDenominationAmount> rejected = new List<NoteDenominationAmount>();
                                DParameter G1 = null;
                                if (null != e.Response && e.Response.TryGetValue("G1", out G1))
                                {
                                    ExtractNotesFromGXParameters(G1, ref rejected);
                                }

                                cee = new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, rejected.ToArray(), 0, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.RollbackAcceptCash) ? syncFlags[CommandType.RollbackAcceptCash] : false));
                                finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out eventFinished);
                                // Returned notes sit in the output slot, so TOUT2 is watched for
                                // their removal.
                                if (!sensorsToWatch.ContainsKey("TOUT2"))
                                {
                                    sensorsToWatch.Add("TOUT2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOUT2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                }
                                break;
                            #endregion

                            #region WC info
                            case KnownCommands.WC:
                                // Presented notes are read from G1 into dispensedNotes.
                                if (null != e.Response && e.Response.ContainsKey("G1"))
                                {
                                    ExtractNotesFromGXParameters(e.Response["G1"], ref dispensedNotes);
                                }

                                // Same presentation handling as in the IV case: taken at once if
                                // TOUT2 is not On, otherwise watched.
                                if (dispensedNotes.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));
                                    if ((deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code == "TOUT2")).CurrentState != SensorState.On)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ItemsTaken, "Bottom"));
                                    }
                                    else
                                    {
                                        if (!sensorsToWatch.ContainsKey("TOUT2"))
                                        {
                                            sensorsToWatch.Add("TOUT2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOUT2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                        }
                                    }
                                }

                                if ((executingCommand & CommandType.DispenseCash) > 0)
                                {
                                    if (null != e.Response && e.Response.ContainsKey("G0"))
                                    {
                                        // Per-unit dispense counts come from G0.
                                        ExtractDispensedNotes(e.Response["G0"], ref cashUnitsDispensed);
                                    }
                                    // Continuar el proceso de cierre active
                                    if ((executingCommand & CommandType.CancelLastCommand) == 0)
                                    {
                                        // Outside a cancel, CheckForReValidation decides by
                                        // reference whether a report and a wait handle are set;
                                        // inside a cancel the transaction simply finishes.
                                        CheckForReValidation(CommandType.DispenseCash, ref cee, ref eventFinished);
                                    }
                                    else
                                    {
                                        blTransactionFinish = true;
                                    }
                                }
                                else if ((executingCommand & CommandType.SelfAudit) > 0)
                                {
                                    // A self-audit ends here with no report; its report comes from
                                    // the error branch for WC.
                                    blTransactionFinish = true;
                                }
                                break;
                            #endregion

                            #region W1: Éxito en el vaciado de unidades
                            case KnownCommands.W1:
                                // This overload checks the queue against EmptyUnit; the EmptyUnit
                                // report carries deviceState with a literal 0 error code.
                                if (!IsLastCommandInQueue(CommandType.EmptyUnit)) { break; }

                                cee = new CommandExecutedEventArgs(CommandType.EmptyUnit, deviceState, 0, (syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false));
                                finishedEvents.TryGetValue(CommandType.EmptyUnit, out eventFinished);
                                break;
                            #endregion

                            #region S1: Éxito en la replenish
                            case KnownCommands.S1:
                                // Continuar el proceso de cierre active
                                if ((executingCommand & CommandType.CancelLastCommand) == 0)
                                {
                                    // Same cancel rule as WC: revalidate outside a cancel, finish
                                    // the transaction inside one.
                                    CheckForReValidation(CommandType.RefillUnit, ref cee, ref eventFinished);
                                }
                                else
                                {
                                    blTransactionFinish = true;
                                }
                                break;
                            #endregion

                            #region Reception of Image's notes
                            case KnownCommands.SB:
                                // Waits at most 5000 ms for the image blocks, then resets the
                                // handle for the next transfer.
                                eventBVReceived.WaitOne(5000);
                                eventBVReceived.Reset();

                                // With image data the blocks are saved and the file name reported;
                                // without data an empty string is reported. In both cases the
                                // report is withheld while maintenance-log extraction is
                                // signalled, and no wait handle is set.
                                if (null != bvInfo && bvInfo.Count > 0)
                                {
                                    string strBillFilename = SaveDailyMaintBVInfo("GSR", i3DevInfo, uiBVBlockNumber, ref bvInfo);
                                    if (null == eventExtractingMaintenanceLogs || !eventExtractingMaintenanceLogs.WaitOne(0))
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.ExtractTransactions, strBillFilename, 0, (syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false), true);
                                    }
                                }
                                else
                                {
                                    if (null == eventExtractingMaintenanceLogs || !eventExtractingMaintenanceLogs.WaitOne(0))
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.ExtractTransactions, string.Empty, 0, (syncFlags.ContainsKey(CommandType.ExtractTransactions) ? syncFlags[CommandType.ExtractTransactions] : false), true);
                                    }
                                }

                                // Resetting here ends the maintenance-log extraction, so the next
                                // idle SI no longer saves statistics.
                                if (null != eventExtractingMaintenanceLogs)
                                {
                                    eventExtractingMaintenanceLogs.Reset();
                                }
                                break;
                            #endregion

                            #region Get the note signature
                            case KnownCommands.SG:
                                // The list is rebuilt per SG reply and receives exactly one
                                // signature.
                                signatures = new List<NoteSignature>();
                                if (null != bvInfo && bvInfo.Count > 0)
                                {
                                    // The image blocks are concatenated and the header structure
                                    // is read from offset 0 of the combined bytes.
                                    NoteSignatureHeader header = Utilities.BytesToStructure<NoteSignatureHeader>(bvInfo.SelectMany(b => b).ToArray(), 0);

                                    #region "Serial Number"
                                    // The serial is read as ASCII with NUL bytes removed: bytes
                                    // "AB12" followed by two NULs give "AB12".
                                    processedSignature.SerialNumber = Encoding.ASCII.GetString(header.SerialNumber).Replace("\0", string.Empty);
                                    #endregion
                                    #region "Imagen CIS"
                                    NoteSignatureData data;
                                    // A picture is decoded only when the value ReverseNumber
                                    // returns for DataLength exceeds 1688; otherwise only the
                                    // serial number is filled in.
                                    if (Utilities.ReverseNumber(header.DataLength) > 1688)
                                    {
                                        data = Utilities.BytesToStructure<NoteSignatureData>(bvInfo.SelectMany(b => b).ToArray(), 0);
                                        // Width sits at Various[696..697] and height at
                                        // [698..699]; each pair is reversed before BitConverter,
                                        // so on a little-endian machine the bytes 0x01, 0x40
                                        // become 0x0140, a width of 320.
                                        byte[] reverse = new byte[2];
                                        Buffer.BlockCopy(header.Various, 696, reverse, 0, 2);
                                        Array.Reverse(reverse);
                                        processedSignature.Width = BitConverter.ToUInt16(reverse, 0);
                                        Buffer.BlockCopy(header.Various, 698, reverse, 0, 2);
                                        Array.Reverse(reverse);
                                        processedSignature.Height = BitConverter.ToUInt16(reverse, 0);

                                        // A zero width or height leaves ImageSerial as it is.
                                        if (processedSignature.Width != 0 && processedSignature.Height != 0)
                                        {
                                            // One byte per pixel: 320 x 120 gives 38400 bytes
                                            // copied from data.ImageSerial; a shorter source
                                            // throws into the outer catch.
                                            byte[] rawImage = new byte[processedSignature.Width * processedSignature.Height];
                                            Buffer.BlockCopy(data.ImageSerial, 0, rawImage, 0, rawImage.Length);

                                            // Rows are copied one by one because a GDI+ bitmap row
                                            // is padded to a multiple of 4 bytes: width 322 has
                                            // stride 324, so each row starts at row * Stride, not
                                            // row * Width.
                                            Bitmap bmp = new Bitmap((int)processedSignature.Width, (int)processedSignature.Height, PixelFormat.Format8bppIndexed);
                                            BitmapData bmd = bmp.LockBits(new Rectangle(0, 0, (int)processedSignature.Width, (int)processedSignature.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                                            for (int row = 0; row < (int)processedSignature.Height; row++)
                                            {
                                                Marshal.Copy(rawImage, row * (int)processedSignature.Width, IntPtr.Add(bmd.Scan0, row * bmd.Stride), (int)processedSignature.Width);
                                            }
                                            bmp.UnlockBits(bmd);
                                            // The Palette getter returns a copy, so the 256 gray
                                            // entries (index i maps to i, i, i) only take effect
                                            // when the palette is assigned back.
                                            ColorPalette gray = bmp.Palette;
                                            for (int i = 0; i < 256; i++)
                                            {
                                                gray.Entries[i] = Color.FromArgb(i, i, i);
                                            }
                                            bmp.Palette = gray;

                                            // The bitmap is encoded as BMP bytes, which become the
                                            // signature's ImageSerial.
                                            using (MemoryStream ms = new MemoryStream())
                                            {
                                                bmp.Save(ms, ImageFormat.Bmp);
                                                processedSignature.ImageSerial = ms.ToArray();
                                            }
                                        }
                                    }
                                    #endregion
                                }

                                // processedSignature is added as it stands, also when bvInfo is
                                // empty and this call set none of its fields.
                                signatures.Add(processedSignature);

                                cee = new CommandExecutedEventArgs(CommandType.GetNoteSignature, signatures.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.GetNoteSignature) ? syncFlags[CommandType.GetNoteSignature] : false));

                                finishedEvents.TryGetValue(CommandType.GetNoteSignature, out eventFinished);
                                break;
                            #endregion

                            #region Event received on RT
                            case KnownCommands.RT:
                                // During ResetUnit an RT reply completes the reset, with the
                                // synchronous flag forced to true.
                                if ((executingCommand & CommandType.ResetUnit) > 0)
                                {
                                    cee = new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usErrorCode, true);
                                    finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                }
                                else if (fwUpload != null && fwUpload.Count > 0)
                                {
                                    // An unfinished upload that needs an ID first gets an ID group
                                    // inserted at the head of the queue, ahead of any waiting
                                    // groups; otherwise the upload simply continues.
                                    if (blIDCallRequired)
                                    {
                                        DCommand dCommand = null;
                                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                        dCommand = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                        DParameter dParam = dCommand.requestParams["I2"];

                                        FillParameterI2(ref dParam);
                                        dCommand.requestParams["I2"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.ID, dCommand, false));
                                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(executingCommand, commandQueues));
                                        eventQueueAdded.Set();
                                    }
                                    else
                                    {
                                        ContinueFWUpload();
                                    }
                                }
                                else
                                {
                                    // No upload is pending any more, so the upload is reported as
                                    // ended before the follow-up depends on the running command.
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadEnd));
                                    // During a connection the whole connection sequence is
                                    // repeated from a clean state; blFirstConnect is cleared so
                                    // the coming ID reply does not start another upload.
                                    if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        // FIXED THE BUG #29123
                                        blFirstConnect = false;
                                        kcIssued = KnownCommands.None;
                                        deviceState = new DeviceState();
                                        supportedNotes = new List<Currency>();
                                        availableNotes = new List<Currency>();
                                        cashUnits = new List<CashUnit>();
                                        usErrorCode = 0;

                                        // Misma secuencia de conexión que en KnownCommands.None:
                                        // el resto de comandos encolados en esta lista, se lanzarán todos
                                        // sin control de respuesta entre ellos, pero con una sola espera
                                        // del evento eventQueueAdded

                                        DCommand dCommand = null;
                                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                        dCommand = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                        DParameter dParam = dCommand.requestParams["I2"];

                                        FillParameterI2(ref dParam);
                                        dCommand.requestParams["I2"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.ID, dCommand, false));
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.SI, dLevel.CreateCommand(KnownCommands.SI.ToString(), false), true));
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.NS, dLevel.CreateCommand(KnownCommands.NS.ToString(), false), false));
                                        // Unlike the group built in the None case, this entry is
                                        // tagged with Connect or Reconnect alone, not the full
                                        // flags.
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect), commandQueues));
                                        eventQueueAdded.Set();
                                    }
                                    else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                    {
                                        // After a stand-alone update the watch timer restarts and
                                        // ID plus SI are queued; eventQueueAdded is not set for
                                        // this group.
                                        StartStateWatchTimer();

                                        // Ejecutar el ID tras la actualización
                                        DCommand dCommand = null;
                                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                        dCommand = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
                                        DParameter dParam = dCommand.requestParams["I2"];

                                        FillParameterI2(ref dParam);
                                        dCommand.requestParams["I2"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.ID, dCommand, false));

                                        // Lanzar el SI para obtener la información del dispositivo
                                        dCommand = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
                                        // A0 is rebuilt with two string elements "JE" and "J7";
                                        // the keys come from Count + 1, so after Clear the first
                                        // gets key 1 and the second key 2.
                                        dParam = dCommand.requestParams["A0"];
                                        ((Dictionary<uint, Element>)dParam.Elements).Clear();
                                        ((Dictionary<uint, Element>)dParam.Elements).Add((uint)(((Dictionary<uint, Element>)dParam.Elements).Count + 1), new Element((uint)(((Dictionary<uint, Element>)dParam.Elements).Count + 1), string.Empty, DataType.String, 2, null, "JE"));
                                        ((Dictionary<uint, Element>)dParam.Elements).Add((uint)(((Dictionary<uint, Element>)dParam.Elements).Count + 1), new Element((uint)(((Dictionary<uint, Element>)dParam.Elements).Count + 1), string.Empty, DataType.String, 2, null, "J7"));
                                        dCommand.requestParams["A0"] = dParam;
                                        commandQueues.Add(new CommandQueueEntry(KnownCommands.SI, dCommand, false));
                                        lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.UpdateFirmware, commandQueues));
                                    }
                                }
                                break;
                            #endregion

                            #region FWEB
                            case KnownCommands.LD:
                                // A first pending entry whose ChunkNumber is 0 ends the upload,
                                // any other value sends the next chunk; an empty fwUpload makes
                                // ElementAt throw into the outer catch.
                                if (fwUpload.ElementAt(0).Value.ChunkNumber == 0)
                                {
                                    FinishFWUpload();
                                }
                                else
                                {
                                    ContinueFWUpload();
                                }
                                break;
                            // LE resumes the upload by sending RT; the RT case then decides
                            // between ID, continuation and the end of the upload.
                            case KnownCommands.LE:
                                // Lanzar el siguiente comando para reanudar la subida de firmware
                                SendRTCommand();
                                break;
                            #endregion

                            #region Empty Command
                            case KnownCommands.CL:
                                // CL only starts watching TOUT2, once.
                                if (!sensorsToWatch.ContainsKey("TOUT2"))
                                {
                                    sensorsToWatch.Add("TOUT2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOUT2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                }
                                break;
                            #endregion

                            #region Halt Unit Finished
                            case KnownCommands.HT:
                                // HT finishes the transaction whether or not it is the last entry,
                                // so VerifyQueue is skipped after every HT.
                                blTransactionFinish = true;
                                // A signalled RAS handle is dropped and its timer disposed; an
                                // exception from Dispose is ignored and the field is nulled either
                                // way.
                                if (null != eventRASRunning && eventRASRunning.WaitOne(0))
                                {
                                    eventRASRunning = null;
                                    if (null != timerRASControl)
                                    {
                                        try
                                        {
                                            timerRASControl.Dispose();
                                        }
                                        catch { }
                                        timerRASControl = null;
                                    }
                                }

                                // Reports below are built only when HT is the last entry of its
                                // group.
                                if (!IsLastCommandInQueue()) { break; }

                                if ((executingCommand & CommandType.AcceptCash) > 0)
                                {
                                    // A cancel with no picture setting or no accepted notes
                                    // reports CancelLastCommand at once; otherwise a PN group is
                                    // queued with blDelayedCancel set, and the PN case reports
                                    // AcceptCash and then the cancel.
                                    if (!blCashInAbortFinish)
                                    {
                                        if ((RetrieveNotePicture)((dynamic)unitSettings).RetrieveNotePicture == RetrieveNotePicture.None || cashedInNotes.Count == 0)
                                        {
                                            cee = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false));
                                            finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                        }
                                        else
                                        {
                                            // Se piden las imágenes antes de finalizar la transacción cortada
                                            blDelayedCancel = true;
                                            bvInfo = new List<byte[]>();

                                            List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                                            DCommand dCommand = dLevel.CreateCommand(KnownCommands.PN.ToString(), false);
                                            DParameter dParam = dCommand.requestParams["A5"];
                                            FillParameterA5ForPN(ref dParam);
                                            dCommand.requestParams["A5"] = dParam;
                                            commandQueues.Add(new CommandQueueEntry(KnownCommands.PN, dCommand));
                                            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.AcceptCash, commandQueues));
                                        }
                                    }
                                    else
                                    {
                                        // Acabar el DP e informar de los billetes aceptados
                                        if ((bool)((dynamic)unitSettings).DirectDeposit)
                                        {
                                            // During a finishing abort the held notes are reported
                                            // as AcceptCash only when the DirectDeposit setting is
                                            // true; otherwise nothing is reported here.
                                            cee = new CommandExecutedEventArgs(CommandType.AcceptCash, cashedInNotReportedNotes.ToArray(), uiRejectedNotReportedNotes, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false));
                                            finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                        }
                                    }
                                }
                                else if ((executingCommand & CommandType.RefillUnit) > 0)
                                {
                                    // Continuar el proceso de cierre active
                                    CheckForReValidation(CommandType.RefillUnit, ref cee, ref eventFinished);
                                    // The cancel is raised directly, before any report
                                    // CheckForReValidation stored in cee, which is raised at the
                                    // end of the method; TryGetValue then overwrites
                                    // eventFinished, leaving null if no CancelLastCommand handle
                                    // exists.
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
                                    finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                }
                                else if ((executingCommand & CommandType.DispenseCash) > 0)
                                {
                                    // Continuar el proceso de cierre active
                                    CheckForReValidation(CommandType.DispenseCash, ref cee, ref eventFinished);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
                                    finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                }
                                else
                                {
                                    // The report names CancelLastCommand when that bit is set,
                                    // else the running command, but the wait handle is the
                                    // CancelLastCommand one in both cases.
                                    CommandType ct = ((executingCommand & CommandType.CancelLastCommand) > 0 ? CommandType.CancelLastCommand : executingCommand);
                                    cee = new CommandExecutedEventArgs(ct, (uint)usErrorCode, (syncFlags.ContainsKey(ct) ? syncFlags[ct] : false));

                                    finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                }
                                break;
                            #endregion

                            #region Get the Scan image
                            case KnownCommands.PI:
                                // The scan image is extracted from bvInfo, which is then nulled so
                                // a later PI or PN does not reuse the data; without data an empty
                                // array is reported.
                                List<byte[]> bvSCANNInfo = new List<byte[]>();
                                if (null != bvInfo && bvInfo.Count > 0)
                                {
                                    ExtractScannedImage(bvInfo, ref bvSCANNInfo);
                                    bvInfo = null;
                                }
                                cee = new CommandExecutedEventArgs(CommandType.ScanMedia, bvSCANNInfo.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.ScanMedia) ? syncFlags[CommandType.ScanMedia] : false));

                                finishedEvents.TryGetValue(CommandType.ScanMedia, out eventFinished);
                                break;
                            #endregion

                            #region Get note image
                            case KnownCommands.PN:
                                // Note images are extracted the same way, and bvInfo is nulled
                                // after use.
                                List<byte[]> bvNoteInfo = new List<byte[]>();
                                if (null != bvInfo && bvInfo.Count > 0)
                                {
                                    ExtractNoteImages(bvInfo, ref bvNoteInfo);
                                    bvInfo = null;
                                }

                                // For a delayed cancel, AcceptCash with the images is raised
                                // immediately, and the cancel report follows through cee at the
                                // end of the method; without it, AcceptCash is the only report.
                                if (blDelayedCancel)
                                {
                                    // Forzar la finalización del aceptar dinero
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, cashedInNotes.ToArray(), uiRejectedNotes, bvNoteInfo.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false)));

                                    // Provocar el evento de cancelación de la transacción
                                    CommandType ct = ((executingCommand & CommandType.CancelLastCommand) > 0 ? CommandType.CancelLastCommand : executingCommand);
                                    cee = new CommandExecutedEventArgs(ct, (uint)usErrorCode, (syncFlags.ContainsKey(ct) ? syncFlags[ct] : false));
                                    finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                }
                                else
                                {
                                    cee = new CommandExecutedEventArgs(CommandType.AcceptCash, cashedInNotes.ToArray(), uiRejectedNotes, bvNoteInfo.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false));

                                    finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);
                                }
                                break;
                            #endregion

                            #region SY: Sync Command
                            case KnownCommands.SY:
                                // SY stops the main control thread and forgets the cached module
                                // and F0 state; the SI capacity path needs a new ST with F0 before
                                // it can run again.
                                kcIssued = KnownCommands.None;
                                StopMainControlThread();
                                previousModuleState = null;
                                f0UnitState = null;

                                blTransactionFinish = true;
                                // Disconnect or Reconnect is carried out on dLevel; SY itself
                                // reports nothing and finishes the transaction.
                                if ((executingCommand & CommandType.Disconnect) > 0)
                                {
                                    dLevel.Disconnect();
                                }
                                else if ((executingCommand & CommandType.Reconnect) > 0)
                                {
                                    dLevel.Reconnect();
                                }

                                break;
                            #endregion

                            #region RS: Event/Log related
                            case KnownCommands.RS:
                                // ExerciseMotor when that bit is set, otherwise ExerciseSolenoid,
                                // also when neither bit is set.
                                CommandType ctEvent = ((executingCommand & CommandType.ExerciseMotor) > 0 ? CommandType.ExerciseMotor : CommandType.ExerciseSolenoid);
                                cee = new CommandExecutedEventArgs(ctEvent, (uint)usErrorCode, (syncFlags.ContainsKey(ctEvent) ? syncFlags[ctEvent] : false));
                                finishedEvents.TryGetValue(ctEvent, out eventFinished);
                                blTransactionFinish = true;
                                break;
                            #endregion

                            #region One Log entry
                            case KnownCommands.LG:
                                // Wait for the rest of the log data
                                eventLogReceived.WaitOne(2000);

                                // The preceding wait on eventLogReceived lasts at most 2000 ms;
                                // collected blocks are put into the daily log, and a null logInfo
                                // is replaced by an empty list so the flattening below does not
                                // fail.
                                if (null != logInfo && logInfo.Count > 0)
                                {
                                    FillDailyMaintFWLog(i3DevInfo, ref logInfo);
                                }
                                else if (null == logInfo)
                                {
                                    logInfo = new List<byte[]>();
                                }
                                List<byte> logRaw = logInfo.SelectMany(b => b).ToList();
                                // The log is saved as a file when there is data, strLogError is
                                // not blank and no ExtractDeviceLog is running, or when a cancel
                                // runs with blPreserveFile set.
                                if ((null != logInfo && logInfo.Count > 0 && !string.IsNullOrWhiteSpace(strLogError) && 0 == (executingCommand & CommandType.ExtractDeviceLog)) || ((executingCommand & CommandType.CancelLastCommand) > 0 && blPreserveFile))
                                {
                                    try
                                    {
                                        // A failed save is ignored and then no FWLogAvailable
                                        // event is raised.
                                        string logFilename = SaveDailyMaintFWLog(strLogError, ref logInfo);
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.FWLogAvailable, logFilename));
                                    }
                                    catch { }
                                }

                                // The whole log is reported as a single byte array inside a
                                // one-element array.
                                if (IsLastCommandInQueue())
                                {
                                    cee = new CommandExecutedEventArgs(executingCommand, new List<byte[]>() { logRaw.ToArray() }.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false));
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                }
                                break;
                                #endregion
                        }
                    }
                    else
                    {
                        #region Error handling
                        // Errors arriving while no command is executing skip all of this; only the
                        // error-code reset, the counter and the queue check below apply.
                        if (CommandType.None != executingCommand)
                        {
                            // Code 0x1700 sets blFPError, which the FP success case clears.
                            if (usErrorCode == 0x1700)
                            {
                                blFPError = true;
                            }
                            // The lock covers only the following if; the head group is dropped
                            // when its tag shares a bit with executingCommand, so the rest of the
                            // failed group is not run.
                            lock (configurationQueue)
                            if (configurationQueue.Count > 0 && ((configurationQueue.ElementAt(0).CommandType & executingCommand) > 0))
                            {
                                configurationQueue.RemoveAt(0);
                            }

                            // Code 0x7D00 is not passed to the error event, and neither is a
                            // self-audit error listed in ignorableSAErrors.
                            if (usErrorCode != 0x7D00)
                            {
                                if (!((executingCommand & CommandType.SelfAudit) > 0 && ignorableSAErrors.Contains(usErrorCode)))
                                {
                                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty));
                                }
                            }
                            switch (kcReceived)
                            {
                                case KnownCommands.WC:
                                    // Partial dispense data: per-unit counts go into a local list,
                                    // used only by the self-audit report, while presented (G1) and
                                    // remaining (GL) notes are added to dispensedNotes.
                                    List<CashUnit> cashUnitsDispensedTry = new List<CashUnit>();
                                    if (null != e.Response)
                                    {
                                        if (e.Response.ContainsKey("G0"))
                                        {
                                            ExtractDispensedNotes(e.Response["G0"], ref cashUnitsDispensedTry);
                                        }
                                        if (e.Response.ContainsKey("G1"))
                                        {
                                            ExtractNotesFromGXParameters(e.Response["G1"], ref dispensedNotes);
                                        }
                                        if (e.Response.ContainsKey("GL"))
                                        {
                                            ExtractRemainingNotes(e.Response["GL"], ref dispensedNotes);
                                        }
                                    }

                                    if ((executingCommand & CommandType.DispenseCash) > 0)
                                    {
                                        // Continuar el proceso de cierre active
                                        if ((executingCommand & CommandType.CancelLastCommand) == 0)
                                        {
                                            CheckForReValidation(CommandType.DispenseCash, ref cee, ref eventFinished);
                                        }
                                        else
                                        {
                                            blTransactionFinish = true;
                                        }

                                        // Some notes presented means a partial dispense: the notes
                                        // are watched through TOUT2 without the immediate
                                        // ItemsTaken check of the success path; no notes means an
                                        // incomplete dispense.
                                        if (dispensedNotes.Count > 0)
                                        {
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.PartialDispense));
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));

                                            if (!sensorsToWatch.ContainsKey("TOUT2"))
                                            {
                                                sensorsToWatch.Add("TOUT2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOUT2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                            }
                                        }
                                        else
                                        {
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteDispense));
                                        }
                                    }
                                    else if ((executingCommand & CommandType.SelfAudit) > 0)
                                    {
                                        // An ignorable self-audit code becomes 0 before the
                                        // report, so the SelfAudit report carries no error; the
                                        // error event for it was already withheld.
                                        if (ignorableSAErrors.Contains(this.usErrorCode))
                                        {
                                            // No es un error de ejecución del SA
                                            this.usErrorCode = 0;
                                        }

                                        cee = new CommandExecutedEventArgs(CommandType.SelfAudit, cashUnitsDispensedTry.ToArray(), dispensedNotes.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.SelfAudit) ? syncFlags[CommandType.SelfAudit] : false));
                                        finishedEvents.TryGetValue(CommandType.SelfAudit, out eventFinished);
                                    }
                                    break;

                                case KnownCommands.IV:
                                    // The sync flag is read once and reused for the report built
                                    // below.
                                    bool blSynchronous = (syncFlags.ContainsKey(CommandType.AcceptCash) ? syncFlags[CommandType.AcceptCash] : false);
                                    // Cuando un DP se interrumpe por el Halt, se guarda la respuesta para procesarla al llegar el HT
                                    if ((blSynchronous && usErrorCode == 0x7D00) || blCashInAbortFinish)
                                    {
                                        // Esta situación ocurre en los Cashin Continuos
                                        blTransactionFinish = true;
                                        // A synchronous cash-in stopped with 0x7D00, or a
                                        // finishing abort, keeps the reply for the HT error case;
                                        // the stored error code is 0 only for 0x7D00 with
                                        // ContinuousCashIn.
                                        responseAcceptCash = e.Response;
                                        usAcceptCashError = (usErrorCode == 0x7D00 && ((dynamic)this.unitSettings).ContinuousCashIn) ? (ushort)0 : usErrorCode;
                                    }
                                    else
                                    {
                                        // Este es el caso normal de un DP sin Halt
                                        Dictionary<CashUnitPosition, List<NoteDenominationAmount>> acceptedNotes2 = new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                        // A cash-in without a halt adds this reply's notes to
                                        // cashedInNotes, without replacing them, but the report
                                        // carries only this reply's notes.
                                        ExtractAcceptedNotes(e.Response, ref acceptedNotes2, ref uiRejectedNotes);
                                        cashedInNotes.AddRange(acceptedNotes2.Where(a => a.Value != null).SelectMany(b => b.Value));
                                        responseAcceptCash = null;
                                        // The reported error is 0 for 0x7D00 under
                                        // ContinuousCashIn, and usErrorCode otherwise.
                                        cee = new CommandExecutedEventArgs(
                                            CommandType.AcceptCash,
                                            acceptedNotes2.Where(a => a.Value != null).SelectMany(b => b.Value).ToArray(),
                                            uiRejectedNotes,
                                            (uint)((usErrorCode == 0x7D00 && ((dynamic)this.unitSettings).ContinuousCashIn) ? 0 : usErrorCode),
                                            blSynchronous
                                        );
                                    }
                                    // Both paths take the AcceptCash wait handle, even when the
                                    // reply was only stored for HT.
                                    finishedEvents.TryGetValue(CommandType.AcceptCash, out eventFinished);

                                    break;

                                case KnownCommands.BK:
                                    // Same rollback report as on success, without the abort-flag
                                    // handling or the TOUT2 watch.
                                    List<NoteDenominationAmount> rejected = new List<NoteDenominationAmount>();
                                    DParameter G1 = null;
                                    if (null != e.Response && e.Response.TryGetValue("G1", out G1))
                                    {
                                        ExtractNotesFromGXParameters(G1, ref rejected);
                                    }

                                    cee = new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, rejected.ToArray(), 0, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.RollbackAcceptCash) ? syncFlags[CommandType.RollbackAcceptCash] : false));
                                    finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out eventFinished);
                                    break;

                                case KnownCommands.S1:
                                    // Notes left from the interrupted replenish raise
                                    // IncompleteReplenish; the cancel rule after that matches the
                                    // success S1 case.
                                    ExtractReplenishedNotes();
                                    if (replenishedNotes.Count > 0)
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.IncompleteReplenish));
                                    }

                                    // Continuar el proceso de cierre active
                                    if ((executingCommand & CommandType.CancelLastCommand) == 0)
                                    {
                                        CheckForReValidation(CommandType.RefillUnit, ref cee, ref eventFinished);
                                    }
                                    else
                                    {
                                        blTransactionFinish = true;
                                    }
                                    break;

                                case KnownCommands.W1:
                                    // The report names EmptyUnit, but the wait handle is looked up
                                    // with the full executingCommand flags.
                                    cee = new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.EmptyUnit) ? syncFlags[CommandType.EmptyUnit] : false));
                                    finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                    break;

                                case KnownCommands.MR:
                                case KnownCommands.JR:
                                case KnownCommands.RJ:
                                    // Same reset handling as on success, except that
                                    // blFirstConnect is left as it is.
                                    blResetRequired = false;
                                    previousNearEndState = new List<byte>().ToArray();
                                    blWaitingEndOfRESET = true;
                                    # region "Comprobación de las CashUnits"
                                    RefreshDeviceCashUnits(e.Response, ref cashUnits);
                                    # endregion

                                    cee = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false));
                                    finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                    break;

                                case KnownCommands.SY:
                                    // Unlike the success SY case, previousModuleState and
                                    // f0UnitState are kept.
                                    kcIssued = KnownCommands.None;
                                    StopMainControlThread();

                                    blTransactionFinish = true;
                                    if ((executingCommand & CommandType.Disconnect) > 0)
                                    {
                                        dLevel.Disconnect();
                                    }
                                    else if ((executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        dLevel.Reconnect();
                                    }
                                    break;

                                case KnownCommands.HT:
                                    blTransactionFinish = true;

                                    if ((executingCommand & CommandType.AcceptCash) > 0)
                                    {
                                        // A reply stored by the IV error case is reported here as
                                        // AcceptCash with the stored error code and the sync flag
                                        // true, except during a finishing abort when HT is not the
                                        // last entry; the stored reply is cleared in every case.
                                        if (null != responseAcceptCash)
                                        {
                                            Dictionary<CashUnitPosition, List<NoteDenominationAmount>> acceptedNotes2 = new Dictionary<CashUnitPosition, List<NoteDenominationAmount>>();
                                            uint rpcuRejected = 0;
                                            ExtractAcceptedNotes(responseAcceptCash, ref acceptedNotes2, ref rpcuRejected);
                                            if (!blCashInAbortFinish || IsLastCommandInQueue())
                                            {
                                                InvokeCommandExecutedEvent(
                                                    new CommandExecutedEventArgs(
                                                        CommandType.AcceptCash,
                                                        acceptedNotes2.Where(a => a.Value != null).SelectMany(b => b.Value).ToArray(),
                                                        rpcuRejected,
                                                        (uint)this.usAcceptCashError,
                                                        true));
                                            }
                                            responseAcceptCash = null;
                                        }
                                        // A running cancel is reported after the held notes.
                                        if ((executingCommand & CommandType.CancelLastCommand) > 0)
                                        {
                                            cee = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false));
                                            finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                        }
                                    }
                                    else if ((executingCommand & CommandType.Disconnect) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false));
                                        finishedEvents.TryGetValue(CommandType.Disconnect, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.RefillUnit) > 0)
                                    {
                                        // Same order as on success: revalidation may store a
                                        // report in cee, the cancel is raised at once, and the
                                        // handle is replaced with the CancelLastCommand one.
                                        CheckForReValidation(CommandType.RefillUnit, ref cee, ref eventFinished);

                                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
                                        finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.DispenseCash) > 0)
                                    {
                                        CheckForReValidation(CommandType.DispenseCash, ref cee, ref eventFinished);

                                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
                                        finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                    }
                                    else
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.CancelLastCommand) ? syncFlags[CommandType.CancelLastCommand] : false));
                                        finishedEvents.TryGetValue(CommandType.CancelLastCommand, out eventFinished);
                                    }
                                    break;
                                case KnownCommands.LD:
                                case KnownCommands.LE:
                                    // A failed load ends the upload: pending chunks are dropped
                                    // and the watch timer restarts; Connect is reported if its bit
                                    // is set, UpdateFirmware otherwise, Reconnect included.
                                    fwUpload.Clear();
                                    StartStateWatchTimer();
                                    CommandType ctRT = ((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.UpdateFirmware);
                                    cee = new CommandExecutedEventArgs(ctRT, (uint)usErrorCode, (syncFlags.ContainsKey(ctRT) ? syncFlags[ctRT] : false));
                                    finishedEvents.TryGetValue(ctRT, out eventFinished);
                                    break;

                                case KnownCommands.RT:
                                    // A failed RT is reported as Connect, Reconnect, ResetUnit or
                                    // UpdateFirmware, in that order of precedence; only the
                                    // UpdateFirmware path drops pending chunks and restarts the
                                    // watch timer.
                                    if ((executingCommand & CommandType.Connect) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.Connect, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.Connect) ? syncFlags[CommandType.Connect] : false));
                                        finishedEvents.TryGetValue(CommandType.Connect, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.Reconnect, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.Reconnect) ? syncFlags[CommandType.Reconnect] : false));
                                        finishedEvents.TryGetValue(CommandType.Reconnect, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.ResetUnit) > 0)
                                    {
                                        cee = new CommandExecutedEventArgs(CommandType.ResetUnit, cashUnits.ToArray(), (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.ResetUnit) ? syncFlags[CommandType.ResetUnit] : false));
                                        finishedEvents.TryGetValue(CommandType.ResetUnit, out eventFinished);
                                    }
                                    else if ((executingCommand & CommandType.UpdateFirmware) > 0)
                                    {
                                        fwUpload.Clear();
                                        StartStateWatchTimer();
                                        cee = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usErrorCode, (syncFlags.ContainsKey(CommandType.UpdateFirmware) ? syncFlags[CommandType.UpdateFirmware] : false));
                                        finishedEvents.TryGetValue(CommandType.UpdateFirmware, out eventFinished);
                                    }
                                    break;
                                case KnownCommands.RS:
                                    CommandType ctEvent = ((executingCommand & CommandType.ExerciseMotor) > 0 ? CommandType.ExerciseMotor : CommandType.ExerciseSolenoid);
                                    cee = new CommandExecutedEventArgs(ctEvent, (uint)usErrorCode, (syncFlags.ContainsKey(ctEvent) ? syncFlags[ctEvent] : false));
                                    finishedEvents.TryGetValue(ctEvent, out eventFinished);
                                    blTransactionFinish = true;
                                    break;

                                default:
                                    // Any other failure during a connection ends the connection
                                    // report; it carries 0 when blConnectedOK was already set by
                                    // the NS or EK case.
                                    if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                                    {
                                        // Conexión y finalización del proceso de conexión en un solo paso
                                        CommandType ctConnecting = ((executingCommand & CommandType.Connect) > 0 ? CommandType.Connect : CommandType.Reconnect);
                                        cee = new CommandExecutedEventArgs(ctConnecting, (uint)(blConnectedOK ? 0 : usErrorCode), (syncFlags.ContainsKey(ctConnecting) ? syncFlags[ctConnecting] : false));
                                        finishedEvents.TryGetValue(ctConnecting, out eventFinished);

                                        // A connection that never got that far is torn down: the
                                        // control thread stops, executingCommand becomes None, and
                                        // dLevel disconnects if it is connected.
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
                                            // An established connection keeps running with the
                                            // watch timer on and blConnectFinished set.
                                            StartStateWatchTimer();
                                            blConnectFinished = true;
                                        }
                                    }
                                    else if (null != e.Command && !e.Command.IsIgnorable && IsLastCommandInQueue())
                                    {
                                        // Outside a connection, a failing non-ignorable command is
                                        // reported under executingCommand only when it is the last
                                        // entry of its group.
                                        cee = new CommandExecutedEventArgs(executingCommand, (uint)usErrorCode, (syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false));
                                        finishedEvents.TryGetValue(executingCommand, out eventFinished);
                                    }
                                    break;
                            }

                            // While an F0 state is known, every failed command re-reads the media
                            // positions from it and reports any detected media with their part
                            // infos.
                            if (null != f0UnitState)
                            {
                                // REGULARIZACIÓN DE LAS MEDIAS CUANDO HAY UN FALLO
                                List<SensorInfo> sensorsMedia = new List<SensorInfo>();
                                ExtractMediaRemaining(f0UnitState, ref sensorsMedia);
                                if (null != sensorsMedia && sensorsMedia.Count > 0)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.MediaDetected, sensorsMedia.Select(s => s.PartInfo).ToArray()));
                                }
                            }
                        }
                        #endregion
                    }

                    // Cleared so the next completion starts on the success path unless
                    // ExtractDeviceState sets a new code.
                    usErrorCode = 0;

                    // Every command whose name is not in transactionlessCommands advances the
                    // counter, on success and on error alike.
                    if (e.Command != null && !transactionlessCommands.Contains(e.Command.Name))
                    {
                        // Wraps back to 1 on reaching 0x8FFF: 0x8FFE becomes 0x8FFF and is
                        // replaced by 1, so values after a wrap run from 1 to 0x8FFE.
                        this.usTransactionNumber++;
                        if (this.usTransactionNumber == 0x8FFF)
                            this.usTransactionNumber = 1;
                    }

                    // Any reply other than ST, outside GetDeviceCashUnits and GetState, marks the
                    // units as changed.
                    if (kcReceived != KnownCommands.ST && (executingCommand & CommandType.GetDeviceCashUnits) == 0 && (executingCommand & CommandType.GetState) == 0)
                    {
                        blUnitsChanded = true;
                    }
                    // After a reset or FP, with log extraction enabled, an LG group is inserted at
                    // the head of the queue so it runs before any waiting group.
                    if (blExtractLog && blWaitingEndOfRESET)
                    {
                        // Hay que añadir la extracción del log al principio del grupo que ha finalizado
                        eventLogReceived.Reset();
                        // logInfo and eventLogReceived are reset before the group is queued, so
                        // the LG case waits for fresh data only.
                        logInfo = new List<byte[]>();
                        List<CommandQueueEntry> commandQueues = new List<CommandQueueEntry>();
                        commandQueues.Add(new CommandQueueEntry(KnownCommands.LG, dLevel.CreateCommand(KnownCommands.LG.ToString(), false)));
                        // The group is tagged None and carries the same eventFinished handle
                        // chosen above.
                        lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(CommandType.None, commandQueues, eventFinished));
                    }

                    // The report is raised before the wait handle is set, so a caller woken by the
                    // handle finds the event already delivered.
                    if (null != cee)
                    {
                        InvokeCommandExecutedEvent(cee);
                    }
                    // the sync caller goes on once the executing command is cleared
                    if (null != eventFinished)
                    {
                        eventFinished.Set();
                    }
                    // VerifyQueue gets the received command and the resource error text, and is
                    // called only when no case finished the transaction.
                    if (!blTransactionFinish)
                    {
                        VerifyQueue(kcReceived, Resources.ERROR_CMD_PROCESS);
                    }

                    // Signalled last, after the report, the wait handle and the queue check.
                    if (null != eventCommandExecuted)
                    {
                        eventCommandExecuted.Set();
                    }
                }
                catch (Exception ex)
                {
                    // Si hay excepción no se comprueban posteriores colas de comandos ni transacciones
                    VerifyQueue(kcReceived, ex.Message);
                    // Neither the report nor the wait handle is raised on this path, and
                    // usErrorCode and the transaction counter stay untouched if the exception came
                    // before their updates; only the error and command-executed handles are
                    // signalled.
                    if (null != eventErrorExecuting)
                    {
                        eventErrorExecuting.Set();
                    }

                    if (null != eventCommandExecuted)
                    {
                        eventCommandExecuted.Set();
                    }
                }
            }
        }
    }
}
