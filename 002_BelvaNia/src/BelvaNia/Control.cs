/*
 * Gives COM callers a single front end over one or more cash-handling device controllers. Init
 * creates a controller for each flag set in the SupportedModel mask and subscribes to its events.
 * Each public command first asks every controller whether it can run, through
 * IsReadyToExecuteCommand, and then hands the command to DistributeCommand. Asynchronous commands
 * run one thread per controller and stay in commandList until every controller's CommandExecuted
 * callback has arrived; controller_CommandExecuted then merges the per-device results into one
 * event. Synchronous commands call the controllers in turn and merge their return values directly.
 * Every outgoing event is logged and then goes either to an MSMQ private queue, when Init enabled
 * one, or straight to subscribers; Init must run first because it creates both the logger and the
 * controllers.
 */
using CX25Lib;
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using BelvaNia.Models.G60;
using BelvaNia.Models.F53;
using BelvaNia.Models.GSR50;
using BelvaNia.Models.G600;
using BelvaNia.Models.G750;
using BelvaNia.Models.G730;
using BelvaNia.Models.G960;
using BelvaNia.Models.CX25;
using BelvaNia.Models.CR100;
using BelvaNia.Models.Cashlogy1000;
using BelvaNia.Models.V2Eagle;
using System.IO;

namespace BelvaNia
{
    /// <summary>
    /// Control - handles error logging, all device control commands and events
    /// </summary>
    [Guid("A836A4BA-02D8-4A02-BC9D-9317E34BAAD3")]
    [ProgId("BelvaNia.Control")]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IControlEvents))]
    public class Control : IControl, IDisposable
    {
        #region CONSTANTS

        /// <summary>
        /// MSMQ path
        /// </summary>
        const string messageQueuePath = @".\Private$\ControlLibrary";

        /// <summary>
        /// Error - dispensing cash
        /// </summary>
        const ushort ERROR_DISPENSING_CASH = 768;

        /// <summary>
        /// Error - executing command
        /// </summary>
        const ushort ERROR_EXECUTING_COMMAND = 769;

        /// <summary>
        /// Error - create message queue
        /// </summary>
        const ushort ERROR_CREATE_MESSAGE_QUEUE = 770;

        /// <summary>
        /// Error - control init
        /// </summary>
        const ushort ERROR_INIT_CONTROL = 771;

        /// <summary>
        /// Error - rollback coins
        /// </summary>
        const ushort ERROR_ROLLBACK_COINS = 772;

        /// <summary>
        /// Error - controller removed
        /// </summary>
        const ushort ERROR_CONTROLLER_REMOVED = 773;

        /// <summary>
        /// Error - executing commad
        /// </summary>
        const ushort ERROR_COMMAND_EXECUTING = 774;

        #endregion

        #region EVENTS

        /// <summary>
        /// ErrorOccurredEvent - raised when an error occurs
        /// </summary>
        public event ErrorOccurredDelegate ErrorOccurred;

        /// <summary>
        /// CommandExecutedEvent - parameters depend on the issued Command
        /// </summary>
        public event CommandExecutedDelegate CommandExecuted;

        /// <summary>
        /// UnitEvent - notifies of various events (warnings, device insertions, device removal,...)
        /// </summary>
        public event UnitEventDelegate UnitEvent;

        /// <summary>
        /// NoteProcessedEvent - event raised when a note is processed during Accept Cash command
        /// </summary>
        public event NoteProcessedDelegate NoteProcessed;

        /// <summary>
        /// Carries only ExtractTransactions results. Unlike the public events, it is never written
        /// to the logger or sent through the message queue; it goes straight to in-process
        /// subscribers.
        /// </summary>
        internal event InternalCommandExecutedDelegate InternalCommandExecuted;

        #endregion

        /// <summary>
        /// ManualResetEvent for synchronizing results
        /// </summary>
        ManualResetEvent eventProcessingOK = new ManualResetEvent(true);

        /// <summary>
        /// Object locks for events
        /// </summary>
        object objLockCE = new object();
        /// <summary>
        /// Each controller handler locks its own object. Callbacks of one kind coming from
        /// different controller threads therefore run one at a time, but callbacks of different
        /// kinds, for example a unit event during a command merge, can still interleave.
        /// </summary>
        object objLockUE = new object();
        object objLockNP = new object();
        object objLockEO = new object();

        #region EVENT_HANDLER IMPLEMENTATION

        /// <summary>
        /// Handles results from both paths. An asynchronous result for a command tracked in
        /// commandList is stored per model, and that model is struck from the pending set; the
        /// merged event is built once no model remains pending. For AcceptCash that is still
        /// collecting, it is built on every report instead. A synchronous result is only stored in
        /// resultsList, for DistributeCommand to read. An asynchronous result for a command that is
        /// no longer tracked is dropped.
        /// </summary>
        private void controller_CommandExecuted(object sender, CommandExecutedEventArgs e)
        {
            lock (objLockCE)
            {
                ControllerExecutingCommand controller = null;
                // commandList holds only asynchronous commands started by DistributeCommand or
                // ExecuteDispenseCash, so this lookup is what ties a late callback to its pending
                // set.
                if (e.Async && commandList.TryGetValue(e.CommandType, out controller))
                {
                    // Holds DistributeCommand, which waits on this event for up to 3 seconds, so
                    // that a new command is not registered in commandList while this merge is
                    // changing it.
                    eventProcessingOK.Reset();
                    bool blInvokeEvent = false;

                    var deviceController = (DeviceControllerBase)sender;
                    // Only the first result from each model is kept. A second callback from the
                    // same device for the same command does not replace it.
                    if (!controller.Results.ContainsKey(deviceController.SelectedModel))
                        controller.Results.Add(deviceController.SelectedModel, e);

                    controller.Controllers.Remove(deviceController.SelectedModel);
                    // Either the last pending device has answered, or AcceptCash is still in its
                    // collecting phase. In the collecting phase, each device's partial result is
                    // forwarded immediately rather than waiting for the others.
                    if (controller.Controllers.Count == 0 || (e.CommandType == CommandType.AcceptCash && !blFinishAcceptingCash && !blCancelling))
                    {
                        // Records the error of the callback that completed the set. Errors carried
                        // by earlier callbacks of the same command are not kept here.
                        uiLastError = e.Error;
                        switch (e.CommandType)
                        {
                            case CommandType.GetState:
                                // Both shutter states start as Unknown, so the "first known value
                                // wins" rule below can tell an unset field from a reported one.
                                DeviceState tempStatus = default(DeviceState);
                                tempStatus.Status.InputShutterState = tempStatus.Status.OutputShutterState = ShutterState.Unknown;
                                foreach (KeyValuePair<SupportedModel, CommandExecutedEventArgs> item in controller.Results)
                                {
                                    CommandExecutedEventArgs result = item.Value;

                                    // Names and identifiers from several devices are joined with "
                                    // // ". For example, results named "A" and then "B" give "A //
                                    // B", in the order the results were stored.
                                    tempStatus.Name = string.IsNullOrEmpty(tempStatus.Name) ? result.DeviceState.Name : string.Format("{0} // {1}", tempStatus.Name, result.DeviceState.Name);
                                    tempStatus.Identifier = string.IsNullOrEmpty(tempStatus.Identifier) ? result.DeviceState.Identifier : string.Format("{0} // {1}", tempStatus.Identifier, result.DeviceState.Identifier);

                                    // Currency, version, sensor, motor and solenoid arrays are
                                    // concatenated across devices. A device that reports a null or
                                    // empty array adds nothing.
                                    if (result.DeviceState.AvailableCurrencies != null && result.DeviceState.AvailableCurrencies.Length > 0)
                                    {
                                        var l = tempStatus.AvailableCurrencies == null ? new List<Currency>() : new List<Currency>(tempStatus.AvailableCurrencies);
                                        l.AddRange(result.DeviceState.AvailableCurrencies);
                                        tempStatus.AvailableCurrencies = l.ToArray();
                                    }


                                    if (result.DeviceState.SupportedCurrencies != null && result.DeviceState.SupportedCurrencies.Length > 0)
                                    {
                                        var l = tempStatus.SupportedCurrencies == null ? new List<Currency>() : new List<Currency>(tempStatus.SupportedCurrencies);
                                        l.AddRange(result.DeviceState.SupportedCurrencies);
                                        tempStatus.SupportedCurrencies = l.ToArray();
                                    }


                                    if (result.DeviceState.Versions != null && result.DeviceState.Versions.Length > 0)
                                    {
                                        var l = tempStatus.Versions == null ? new List<VersionInfo>() : new List<VersionInfo>(tempStatus.Versions);
                                        l.AddRange(result.DeviceState.Versions);
                                        tempStatus.Versions = l.ToArray();
                                    }

                                    // For each textual status field, the first device in stored
                                    // order that reports a non-empty value wins, and later devices
                                    // cannot overwrite it.
                                    if (string.IsNullOrEmpty(tempStatus.Status.Acceptor)) tempStatus.Status.Acceptor = result.DeviceState.Status.Acceptor;
                                    if (string.IsNullOrEmpty(tempStatus.Status.CoinAcceptor)) tempStatus.Status.CoinAcceptor = result.DeviceState.Status.CoinAcceptor;
                                    if (string.IsNullOrEmpty(tempStatus.Status.Dispenser)) tempStatus.Status.Dispenser = result.DeviceState.Status.Dispenser;
                                    if (string.IsNullOrEmpty(tempStatus.Status.CoinDispenser)) tempStatus.Status.CoinDispenser = result.DeviceState.Status.CoinDispenser;
                                    if (string.IsNullOrEmpty(tempStatus.Status.HWError)) tempStatus.Status.HWError = result.DeviceState.Status.HWError;
                                    if (string.IsNullOrEmpty(tempStatus.Status.HWErrorTimestamp)) tempStatus.Status.HWErrorTimestamp = result.DeviceState.Status.HWErrorTimestamp;
                                    if (string.IsNullOrEmpty(tempStatus.Status.BanknoteReader)) tempStatus.Status.BanknoteReader = result.DeviceState.Status.BanknoteReader;
                                    if (string.IsNullOrEmpty(tempStatus.Status.DevicePosition)) tempStatus.Status.DevicePosition = result.DeviceState.Status.DevicePosition;
                                    if (string.IsNullOrEmpty(tempStatus.Status.DropBox)) tempStatus.Status.DropBox = result.DeviceState.Status.DropBox;
                                    if (string.IsNullOrEmpty(tempStatus.Status.IntermediateStacker)) tempStatus.Status.IntermediateStacker = result.DeviceState.Status.IntermediateStacker;
                                    if (string.IsNullOrEmpty(tempStatus.Status.SafeDoor)) tempStatus.Status.SafeDoor = result.DeviceState.Status.SafeDoor;
                                    // The overall Status is taken when none is set yet, or when a
                                    // device reports a non-empty status without DEVONLINE. A
                                    // non-online status therefore overrides an online one in
                                    // either order: "DEVONLINE" followed by "X" gives "X", and "X"
                                    // followed by "DEVONLINE" stays "X".
                                    if (string.IsNullOrEmpty(tempStatus.Status.Status) ||
                                        (!string.IsNullOrEmpty(result.DeviceState.Status.Status) && !result.DeviceState.Status.Status.Contains("DEVONLINE")))
                                        tempStatus.Status.Status = result.DeviceState.Status.Status;
                                    // PickCount is simply overwritten, so the last stored device's
                                    // value is the one that remains.
                                    tempStatus.Status.PickCount = result.DeviceState.Status.PickCount;
                                    if (tempStatus.Status.HWErrorCategory == 0x00) tempStatus.Status.HWErrorCategory = result.DeviceState.Status.HWErrorCategory;
                                    // EndStatus is taken when none is set yet, or when a device
                                    // reports at least one nonzero byte that differs from the
                                    // current array. For example, {0,0} followed by {0,5} gives
                                    // {0,5}, and a later {0,0} does not replace it.
                                    if (tempStatus.Status.EndStatus == null ||
                                        (result.DeviceState.Status.EndStatus != null &&
                                        result.DeviceState.Status.EndStatus.Where(s => s > 0x00).Count() > 0 && !result.DeviceState.Status.EndStatus.SequenceEqual(tempStatus.Status.EndStatus)))
                                        tempStatus.Status.EndStatus = result.DeviceState.Status.EndStatus;
                                    // Shutter and slot states keep the first device's known value;
                                    // Unknown is overwritten by the next device that reports
                                    // something else.
                                    if (tempStatus.Status.OutputShutterState == ShutterState.Unknown) tempStatus.Status.OutputShutterState = result.DeviceState.Status.OutputShutterState;
                                    if (tempStatus.Status.InputShutterState == ShutterState.Unknown) tempStatus.Status.InputShutterState = result.DeviceState.Status.InputShutterState;
                                    if (tempStatus.Status.OutputSlotState == SlotState.Unknown) tempStatus.Status.OutputSlotState = result.DeviceState.Status.OutputSlotState;
                                    if (tempStatus.Status.InputSlotState == SlotState.Unknown) tempStatus.Status.InputSlotState = result.DeviceState.Status.InputSlotState;

                                    if (result.DeviceState.Status.Sensors != null && result.DeviceState.Status.Sensors.Length > 0)
                                    {
                                        var l = tempStatus.Status.Sensors == null ? new List<SensorInfo>() : new List<SensorInfo>(tempStatus.Status.Sensors);
                                        l.AddRange(result.DeviceState.Status.Sensors);
                                        tempStatus.Status.Sensors = l.ToArray();
                                    }

                                    if (result.DeviceState.Status.Motors != null && result.DeviceState.Status.Motors.Length > 0)
                                    {
                                        var l = tempStatus.Status.Motors == null ? new List<MotorInfo>() : new List<MotorInfo>(tempStatus.Status.Motors);
                                        l.AddRange(result.DeviceState.Status.Motors);
                                        tempStatus.Status.Motors = l.ToArray();
                                    }
                                    if (result.DeviceState.Status.Solenoids != null && result.DeviceState.Status.Solenoids.Length > 0)
                                    {
                                        var l = tempStatus.Status.Solenoids == null ? new List<SolenoidInfo>() : new List<SolenoidInfo>(tempStatus.Status.Solenoids);
                                        l.AddRange(result.DeviceState.Status.Solenoids);
                                        tempStatus.Status.Solenoids = l.ToArray();
                                    }

                                    // Each device whose status contains DEVONLINE adds its model
                                    // flag. With two online devices, OnlineDevices holds both
                                    // flags OR'd together.
                                    if (!string.IsNullOrEmpty(result.DeviceState.Status.Status) && result.DeviceState.Status.Status.Contains("DEVONLINE"))
                                        tempStatus.Status.OnlineDevices |= item.Key;

                                    // Capabilities are not merged; the last stored device's
                                    // capabilities replace any earlier ones.
                                    tempStatus.Capabilities = result.DeviceState.Capabilities;
                                }
                                // Cached so that CurrentDevice and SupportedCurrencies can answer
                                // without sending another command.
                                deviceState = tempStatus;
                                // The merged data replaces the single device's event, keeping its
                                // command type, error and async flag.
                                e = new CommandExecutedEventArgs(e.CommandType, tempStatus, e.Error, e.Async);
                                break;

                            // Cash units and notes from every device are concatenated into one
                            // event, so subscribers see a single DispenseCash result.
                            case CommandType.DispenseCash:
                                var tmpUnits = new List<CashUnit>();
                                var tmpNotes = new List<NoteDenominationAmount>();
                                foreach (var result in controller.Results.Values)
                                {
                                    if (result.CashUnits != null) tmpUnits.AddRange(result.CashUnits);
                                    if (result.Notes != null) tmpNotes.AddRange(result.Notes);
                                }
                                e = new CommandExecutedEventArgs(e.CommandType, tmpUnits.ToArray(), tmpNotes.ToArray(), e.Error, e.Async);
                                break;

                            // SetDeviceCashUnits and GetDeviceCashUnits both produce the
                            // concatenated unit list. The list is also cached in cashUnitsGet,
                            // which CurrentCashUnits returns without asking the devices again.
                            case CommandType.SetDeviceCashUnits:
                            case CommandType.GetDeviceCashUnits:
                                var tmpCashUnits = new List<CashUnit>();
                                foreach (var result in controller.Results.Values)
                                    if (result.CashUnits != null) tmpCashUnits.AddRange(result.CashUnits);

                                cashUnitsGet = tmpCashUnits;
                                e = new CommandExecutedEventArgs(e.CommandType, tmpCashUnits.ToArray(), e.Error, e.Async);
                                break;

                            // Sums notes and refused-note counts over the stored results. During
                            // collecting, acceptedNotes grows with each report: a first report of
                            // 2 notes and then one of 3 leaves 5 entries. RollbackAcceptCash later
                            // reads these entries.
                            case CommandType.AcceptCash:
                                var tmp = new List<NoteDenominationAmount>();
                                uint refusedNotes = 0;
                                foreach (CommandExecutedEventArgs result in controller.Results.Values)
                                {
                                    if (result.Notes != null) tmp.AddRange(result.Notes);
                                    refusedNotes += result.RefusedNotes;
                                }

                                // A finishing AcceptCash clears the running total instead of
                                // extending it, so a later rollback has nothing to return.
                                if (blFinishAcceptingCash)
                                    acceptedNotes = null;
                                else
                                {
                                    if (acceptedNotes == null)
                                        acceptedNotes = tmp;
                                    else
                                        acceptedNotes.AddRange(tmp);
                                }

                                // While collecting, RemoveControllerResults is called with the
                                // reporting model. When finishing or cancelling, results for the
                                // command are cleared only once no controller remains pending.
                                if (e.CommandType == CommandType.AcceptCash && !blFinishAcceptingCash && !blCancelling)
                                    commandList.RemoveControllerResults(e.CommandType, deviceController.SelectedModel);
                                else
                                    if (controller.Controllers.Count == 0)
                                        commandList.RemoveAllControllerResultsForCommand(e.CommandType);

                                // An empty note list is sent as null rather than as a zero-length
                                // array.
                                e = new CommandExecutedEventArgs(e.CommandType, tmp.Count > 0 ? tmp.ToArray() : null, refusedNotes, e.Error, e.Async);
                                break;

                            // I/O port bytes of all devices are appended in stored order into one
                            // array, unlike the synchronous path, which returns only the first
                            // controller's bytes.
                            case CommandType.GetIOPort:
                                var tmpByte = new List<byte>();
                                foreach (var result in controller.Results.Values)
                                    if (result.IOPort != null) tmpByte.AddRange(result.IOPort);

                                e = new CommandExecutedEventArgs(e.CommandType, tmpByte.ToArray(), e.Error, e.Async);
                                break;

                            case CommandType.ScanMedia:
                                var tmpScanMedia = new List<byte[]>();
                                foreach (var result in controller.Results.Values)
                                    if (result.Images != null) tmpScanMedia.AddRange(result.Images.ToList());

                                e = new CommandExecutedEventArgs(e.CommandType, tmpScanMedia.ToArray(), e.Error, e.Async);
                                break;

                            // Devices that return ready signatures add them as they are. For a
                            // device without signatures, each non-null, non-empty image is wrapped
                            // as a NoteSignature whose ImageSerial is that image.
                            case CommandType.GetNoteSignature:
                                var tmpSigns = new List<NoteSignature>();
                                foreach (var result in controller.Results.Values)
                                    if (result.Signatures != null)
                                        tmpSigns.AddRange(result.Signatures.ToList());
                                    else
                                    {
                                        if (result.Images != null)
                                            tmpSigns.AddRange(result.Images.Where(m => m != null && m.Length > 0).Select(m => new NoteSignature() { ImageSerial = m }));
                                    }

                                e = new CommandExecutedEventArgs(e.CommandType, tmpSigns.ToArray(), e.Error, e.Async);
                                break;

                            // Only the first log array of each device is kept; devices that return
                            // no log add nothing.
                            case CommandType.ExtractDeviceLog:
                                var tmpLogs = new List<byte[]>();
                                foreach (var result in controller.Results.Values)
                                    if (result.DeviceLog != null && result.DeviceLog.Length > 0)
                                        tmpLogs.Add(result.DeviceLog[0]);

                                e = new CommandExecutedEventArgs(e.CommandType, tmpLogs.ToArray(), e.Error, e.Async);
                                break;

                            // A completed rollback clears the accepted-note total. The event
                            // passed on is the last device's own event, not a merged one.
                            case CommandType.RollbackAcceptCash:
                                acceptedNotes = null;
                                break;
                        }

                        blInvokeEvent = e != null;
                    }
                    else if (e.CommandType == CommandType.AcceptCash && blFinishAcceptingCash)
                        acceptedNotes = null;

                    // Once every device has answered, the command leaves commandList, and
                    // IsReadyToExecuteCommand will accept the same command again.
                    if (controller.Controllers.Count == 0)
                        commandList.Remove(e.CommandType);

                    // Released before the event is raised. A subscriber that issues a new command
                    // from inside the handler would otherwise block in DistributeCommand for the
                    // full timeout.
                    eventProcessingOK.Set();

                    if (blInvokeEvent)
                    {
                        // ExtractTransactions results are kept off the public CommandExecuted
                        // event and go only to the internal event.
                        if (e.CommandType.Equals(CommandType.ExtractTransactions))
                            InvokeInternalCommandExecutedEvent(e);
                        else
                            InvokeCommandExecutedEvent(e);
                    }
                }
                else if (!e.Async && !resultsList.ContainsKey(((DeviceControllerBase)sender).SelectedModel))
                    resultsList.Add(((DeviceControllerBase)sender).SelectedModel, e);
            }
        }

        /// <summary>
        /// Rebuilds the error with the sender's model and the original timestamp ticks, stores it
        /// as the last error, and forwards it. Any exception while building the copy is swallowed,
        /// and the partly built arguments are sent instead.
        /// </summary>
        private void controller_ErrorOccurred(object sender, ErrorOccurredEventArgs e)
        {
            lock (objLockEO)
            {
                // Starts with zero error and an empty description, so something is still forwarded
                // when e is null or copying fails.
                var c = new ErrorOccurredEventArgs(0, string.Empty, 0);
                try
                {
                    if (e != null)
                    {
                        c = new ErrorOccurredEventArgs(e.Error, e.Description, e.Timestamp.Ticks);
                        uiLastError = e.Error;
                    }

                    if (sender != null)
                    {
                        var controller = (DeviceControllerBase)sender;
                        // The sender is expected to be a DeviceControllerBase; its SelectedModel
                        // tells subscribers which device raised the error.
                        c = new ErrorOccurredEventArgs(c.Error, c.Description, controller.SelectedModel, c.Timestamp.Ticks);
                    }
                }
                catch { }

                uiLastError = e.Error;
                InvokeErrorOccurredEvent(c);
            }
        }

        /// <summary>
        /// Passes unit events on unchanged, serialized with other unit events by their own lock.
        /// </summary>
        private void controller_UnitEvent(object sender, UnitEventArgs e)
        {
            lock (objLockUE)
            {
                InvokeUnitEvent(e);
            }
        }

        /// <summary>
        /// Passes note events on unchanged. Only controllers that Init subscribed to NoteProcessed
        /// can reach this handler.
        /// </summary>
        private void controller_NoteProcessed(object sender, NoteProcessedEventArgs e)
        {
            lock (objLockNP)
            {
                InvokeNoteProcessedEvent(e);
            }
        }
        #endregion

        #region PRIVATE METHODS

        #region COMMAND FLOW

        /// <summary>
        /// Refuses a command that is already tracked as running, with ERROR_COMMAND_EXECUTING;
        /// AcceptCash is exempt so that it can be called again to continue or finish. Otherwise
        /// each controller is asked in turn. Controllers that decline without an error are skipped.
        /// The first controller that declines with an error empties signed, raises ErrorOccurred
        /// with its model and stops the loop. For example, if the first controller accepts and the
        /// second fails with an error, the result is false.
        /// </summary>
        private bool IsReadyToExecuteCommand(CommandType cmdType, ref Dictionary<SupportedModel, int> signed, ref ushort error, object[] cmdArgs = null)
        {
            if (commandList.ContainsKey(cmdType) && cmdType != CommandType.AcceptCash)
            {
                error = ERROR_COMMAND_EXECUTING;
            }
            else
            {
                foreach (var controller in controllerList.Values)
                {
                    ErrorOccurredEventArgs err = null;
                    if (!controller.CanExecuteCommand(cmdType, ref err, cmdArgs))
                    {
                        if (err != null)
                        {
                            signed.Clear();
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(err.Error, err.Description, controller.SelectedModel, 0));
                            error = err.Error;
                            break;
                        }
                    }
                    else
                        signed.Add(controller.SelectedModel, controllerList.Keys.ToList().IndexOf(controller.SelectedModel));
                }
            }

            // False also when no controllers exist, so callers then raise a failure event, with
            // error 0 if nothing set it.
            return signed.Count > 0;
        }

        /// <summary>
        /// Sends the command to the signed controllers. Asynchronously it returns null at once and
        /// results arrive through controller_CommandExecuted. Synchronously it calls each
        /// controller in order, merges the returned values per command type, raises one
        /// CommandExecuted event and returns the merged value.
        /// </summary>
        private object DistributeCommand(CommandType cmdType, Dictionary<SupportedModel, int> signed, bool blAsync = true, object[] cmdArgs = null)
        {
            object result = null;
            if (signed.Count > 0)
            {
                // Waits for any merge in progress in controller_CommandExecuted; after 3 seconds
                // it carries on regardless.
                eventProcessingOK.WaitOne(3000);
                if (blAsync)
                {
                    ControllerExecutingCommand cmd = null;
                    var signedCopy = new Dictionary<SupportedModel, int>();
                    // Happens for a repeated AcceptCash. Newly signed controllers join the
                    // existing pending set, and the entry is stored again under the same key.
                    if (commandList.TryGetValue(cmdType, out cmd))
                    {
                        foreach (var sigIdx in signed.Values)
                        {
                            var ctrl = controllerList.Values.ToList()[sigIdx];
                            if (!cmd.Controllers.ContainsKey(ctrl.SelectedModel)) cmd.Controllers.Add(ctrl.SelectedModel, sigIdx);
                        }
                        commandList.Remove(cmdType);
                        commandList.Add(cmdType, cmd);
                    }
                    else
                    {
                        // A fresh tracking entry lists every signed model, so completion is
                        // detected when the last of them reports.
                        foreach (var sigIdx in signed.Values)
                        {
                            var ctrl = controllerList.Values.ToList()[sigIdx];
                            signedCopy.Add(ctrl.SelectedModel, sigIdx);
                        }
                        commandList.Add(cmdType, new ControllerExecutingCommand(signedCopy));
                    }
                    // The position of the last signed controller. Only the thread started for it
                    // may raise the fallback CommandExecuted in ExecuteCommand, which prevents
                    // duplicate failure events.
                    var iLastIndex = signed.Values.Count > 0 ? signed.Values.ToArray()[signed.Count - 1] : 0;
                    foreach (var idx in signed.Values)
                    {
                        var controller = controllerList.Values.ToList()[idx];

                        // One thread per controller lets devices work in parallel. Each iteration
                        // captures its own idx and controller, so the threads do not share a loop
                        // variable.
                        var eCommand = new Thread(delegate ()
                        {
                            ExecuteCommand(controller, cmdType, blAsync, cmdArgs, idx == iLastIndex);
                        });
                        eCommand.Start();
                    }
                    // Empties the caller's dictionary as well, since it is passed by reference
                    // semantics of a reference type.
                    signed.Clear();
                }
                else
                {
                    // Makes IsBusy report true until InvokeCommandExecutedEvent resets it; only
                    // this synchronous path sets it.
                    executingCommand = cmdType;
                    var resultsAsync = new Dictionary<DeviceControllerBase, object>();
                    // A new dictionary collects the synchronous CommandExecuted callbacks for this
                    // call, so errors and refused counts from older calls are not mixed in.
                    resultsList = new Dictionary<SupportedModel, CommandExecutedEventArgs>();
                    foreach (var idx in signed.Values)
                    {
                        var controller = controllerList.Values.ToList()[idx];
                        // Controllers run one after another on the caller's thread, and their
                        // return values are collected per controller.
                        var r = controller.ExecuteCommand(cmdType, blAsync, cmdArgs);
                        resultsAsync.Add(controller, r);
                    }

                    // Processes pending Windows messages before resultsList is read, so callbacks
                    // delivered through the message loop can be stored first.
                    Application.DoEvents();

                    // The first nonzero error wins. For example, callback errors 0, 5 and 7 give
                    // 5, and 0 if no callback arrived.
                    var error = 0u;
                    foreach (var res in resultsList.Values.ToArray())
                        if (error == 0) error = res.Error;

                    CommandExecutedEventArgs e = null;
                    switch (cmdType)
                    {
                        // Uses the same merge rules as the asynchronous GetState, but over the
                        // returned values, with each model taken from its controller.
                        case CommandType.GetState:
                            DeviceState tempStatus = default(DeviceState);
                            tempStatus.Status.InputShutterState = tempStatus.Status.OutputShutterState = ShutterState.Unknown;
                            foreach (KeyValuePair<DeviceControllerBase, object> item in resultsAsync)
                            {
                                var status = (DeviceState)item.Value;

                                tempStatus.Name = string.IsNullOrEmpty(tempStatus.Name) ? status.Name : string.Format("{0} // {1}", tempStatus.Name, status.Name);
                                tempStatus.Identifier = string.IsNullOrEmpty(tempStatus.Identifier) ? status.Identifier : string.Format("{0} // {1}", tempStatus.Identifier, status.Identifier);

                                if (status.AvailableCurrencies != null && status.AvailableCurrencies.Length > 0)
                                {
                                    var l = tempStatus.AvailableCurrencies == null ? new List<Currency>() : new List<Currency>(tempStatus.AvailableCurrencies);
                                    l.AddRange(status.AvailableCurrencies);
                                    tempStatus.AvailableCurrencies = l.ToArray();
                                }

                                if (status.SupportedCurrencies != null && status.SupportedCurrencies.Length > 0)
                                {
                                    var l = tempStatus.SupportedCurrencies == null ? new List<Currency>() : new List<Currency>(tempStatus.SupportedCurrencies);
                                    l.AddRange(status.SupportedCurrencies);
                                    tempStatus.SupportedCurrencies = l.ToArray();
                                }

                                if (status.Versions != null && status.Versions.Length > 0)
                                {
                                    var l = tempStatus.Versions == null ? new List<VersionInfo>() : new List<VersionInfo>(tempStatus.Versions);
                                    l.AddRange(status.Versions);
                                    tempStatus.Versions = l.ToArray();
                                }

                                if (string.IsNullOrEmpty(tempStatus.Status.Acceptor)) tempStatus.Status.Acceptor = status.Status.Acceptor;
                                if (string.IsNullOrEmpty(tempStatus.Status.CoinAcceptor)) tempStatus.Status.CoinAcceptor = status.Status.CoinAcceptor;
                                if (string.IsNullOrEmpty(tempStatus.Status.Dispenser)) tempStatus.Status.Dispenser = status.Status.Dispenser;
                                if (string.IsNullOrEmpty(tempStatus.Status.CoinDispenser)) tempStatus.Status.CoinDispenser = status.Status.CoinDispenser;
                                if (string.IsNullOrEmpty(tempStatus.Status.HWError)) tempStatus.Status.HWError = status.Status.HWError;
                                if (string.IsNullOrEmpty(tempStatus.Status.HWErrorTimestamp)) tempStatus.Status.HWErrorTimestamp = status.Status.HWErrorTimestamp;
                                if (string.IsNullOrEmpty(tempStatus.Status.BanknoteReader)) tempStatus.Status.BanknoteReader = status.Status.BanknoteReader;
                                if (string.IsNullOrEmpty(tempStatus.Status.DevicePosition)) tempStatus.Status.DevicePosition = status.Status.DevicePosition;
                                if (string.IsNullOrEmpty(tempStatus.Status.DropBox)) tempStatus.Status.DropBox = status.Status.DropBox;
                                if (string.IsNullOrEmpty(tempStatus.Status.IntermediateStacker)) tempStatus.Status.IntermediateStacker = status.Status.IntermediateStacker;
                                if (string.IsNullOrEmpty(tempStatus.Status.SafeDoor)) tempStatus.Status.SafeDoor = status.Status.SafeDoor;
                                if (string.IsNullOrEmpty(tempStatus.Status.Status) ||
                                    (!string.IsNullOrEmpty(status.Status.Status) && !status.Status.Status.Contains("DEVONLINE")))
                                    tempStatus.Status.Status = status.Status.Status;
                                tempStatus.Status.PickCount = status.Status.PickCount;
                                if (tempStatus.Status.HWErrorCategory == 0x00) tempStatus.Status.HWErrorCategory = status.Status.HWErrorCategory;
                                if (tempStatus.Status.EndStatus == null ||
                                    (status.Status.EndStatus != null &&
                                    status.Status.EndStatus.Where(s => s > 0x00).Count() > 0 && !status.Status.EndStatus.SequenceEqual(tempStatus.Status.EndStatus)))
                                    tempStatus.Status.EndStatus = status.Status.EndStatus;
                                if (tempStatus.Status.OutputShutterState == ShutterState.Unknown) tempStatus.Status.OutputShutterState = status.Status.OutputShutterState;
                                if (tempStatus.Status.InputShutterState == ShutterState.Unknown) tempStatus.Status.InputShutterState = status.Status.InputShutterState;
                                if (tempStatus.Status.OutputSlotState == SlotState.Unknown) tempStatus.Status.OutputSlotState = status.Status.OutputSlotState;
                                if (tempStatus.Status.InputSlotState == SlotState.Unknown) tempStatus.Status.InputSlotState = status.Status.InputSlotState;
                                if (status.Status.Sensors != null && status.Status.Sensors.Length > 0)
                                {
                                    var l = tempStatus.Status.Sensors == null ? new List<SensorInfo>() : new List<SensorInfo>(tempStatus.Status.Sensors);
                                    l.AddRange(status.Status.Sensors);
                                    tempStatus.Status.Sensors = l.ToArray();
                                }
                                if (status.Status.Motors != null && status.Status.Motors.Length > 0)
                                {
                                    var l = tempStatus.Status.Motors == null ? new List<MotorInfo>() : new List<MotorInfo>(tempStatus.Status.Motors);
                                    l.AddRange(status.Status.Motors);
                                    tempStatus.Status.Motors = l.ToArray();
                                }
                                if (status.Status.Solenoids != null && status.Status.Solenoids.Length > 0)
                                {
                                    var l = tempStatus.Status.Solenoids == null ? new List<SolenoidInfo>() : new List<SolenoidInfo>(tempStatus.Status.Solenoids);
                                    l.AddRange(status.Status.Solenoids);
                                    tempStatus.Status.Solenoids = l.ToArray();
                                }

                                if (!string.IsNullOrEmpty(status.Status.Status) && status.Status.Status.Contains("DEVONLINE"))
                                    tempStatus.Status.OnlineDevices |= item.Key.SelectedModel;

                                tempStatus.Capabilities = status.Capabilities;
                            }
                            // Cached like the asynchronous result, and also returned to
                            // GetDeviceState.
                            deviceState = tempStatus;
                            result = deviceState;
                            e = new CommandExecutedEventArgs(cmdType, deviceState, error, blAsync);
                            break;

                        case CommandType.DispenseCash:
                            // Each controller's return value is cast to CashUnit[], and the arrays
                            // are flattened in call order.
                            result = resultsAsync.Values.ToList().SelectMany(v => (CashUnit[])v).ToArray() as CashUnit[];
                            e = new CommandExecutedEventArgs(cmdType, (CashUnit[])result, error, blAsync);
                            break;

                        // Cached for CurrentCashUnits. SetDeviceCashUnits has no case here and
                        // falls to the default, so a synchronous set neither merges units nor
                        // refreshes the cache.
                        case CommandType.GetDeviceCashUnits:
                            result = resultsAsync.Values.ToList().SelectMany(v => (CashUnit[])v).ToArray() as CashUnit[];
                            cashUnitsGet = ((CashUnit[])result).ToList();
                            e = new CommandExecutedEventArgs(cmdType, (CashUnit[])result, error, blAsync);
                            break;

                        case CommandType.AcceptCash:
                            // Null returns are skipped and the rest flattened; an empty outcome
                            // becomes null. Refused notes are summed from the callbacks in
                            // resultsList as long, then cast to uint.
                            result = resultsAsync.Values.ToList().Where(v => v != null).SelectMany(v => (NoteDenominationAmount[])v).ToArray() as NoteDenominationAmount[];
                            if (((NoteDenominationAmount[])result).Length == 0)
                            {
                                result = null;
                            }
                            // Mirrors the asynchronous rule: while collecting, notes are added to
                            // acceptedNotes; a finishing call clears it.
                            if (!blFinishAcceptingCash)
                            {
                                if (result != null)
                                {
                                    if (acceptedNotes == null)
                                        acceptedNotes = ((NoteDenominationAmount[])result).ToList();
                                    else
                                        acceptedNotes.AddRange(((NoteDenominationAmount[])result));
                                }
                            }
                            else
                                acceptedNotes = null;

                            e = new CommandExecutedEventArgs(cmdType, (NoteDenominationAmount[])result, (uint)resultsList.Values.ToArray().Sum(r => (long)r.RefusedNotes), error, blAsync);                            
                            break;

                        case CommandType.GetIOPort:
                            // Only the first controller's bytes are returned and sent.
                            result = (byte[])resultsAsync.Values.ToList()[0];
                            e = new CommandExecutedEventArgs(cmdType, (byte[])result, error, blAsync);
                            break;

                        case CommandType.GetNoteSignature:
                            // Only the first controller is read. A byte[][] is wrapped into
                            // signatures; a NoteSignature[] is sent as it is, and its ImageSerial
                            // values are returned to the caller. Any other type produces an event
                            // with only the error.
                            if (resultsAsync.Values.ToList()[0].GetType() == typeof(byte[][]))
                            {
                                result = (byte[][])resultsAsync.Values.ToList()[0];
                                e = new CommandExecutedEventArgs(cmdType, ((byte[][])result).Where(m => m != null && m.Length > 0).Select(m => new NoteSignature() { ImageSerial = m }).ToArray(), error, blAsync);
                            }
                            else if (resultsAsync.Values.ToList()[0].GetType() == typeof(NoteSignature[]))
                            {
                                NoteSignature[] signatures = (NoteSignature[])resultsAsync.Values.ToList()[0];
                                result = signatures.Select(s => s.ImageSerial).ToArray();
                                e = new CommandExecutedEventArgs(cmdType, signatures, error, blAsync);
                            }
                            else
                                e = new CommandExecutedEventArgs(cmdType, error, blAsync);
                            break;

                        case CommandType.ExtractDeviceLog:
                            // Takes the first log array from each controller, in call order.
                            result = resultsAsync.Values.Select(v => ((byte[][])v)[0]).ToArray();
                            e = new CommandExecutedEventArgs(cmdType, (byte[][])result, error, blAsync);
                            break;

                        case CommandType.RollbackAcceptCash:
                            acceptedNotes = null;
                            e = new CommandExecutedEventArgs(cmdType, error, blAsync);
                            break;

                        // Other commands produce an event carrying only the command type, the
                        // first error and the async flag, and return null.
                        default:
                            e = new CommandExecutedEventArgs(cmdType, error, blAsync);
                            break;
                    }

                    // ExtractTransactions goes to the internal event, exactly as on the
                    // asynchronous path.
                    if (!cmdType.Equals(CommandType.ExtractTransactions))
                        InvokeCommandExecutedEvent(e);
                    else
                        InvokeInternalCommandExecutedEvent(e);
                }
            }

            return result;
        }

        delegate void ExecuteCommandDelegate(DeviceControllerBase controller, CommandType cmdType, bool blAsync, object[] cmdArgs);
        
        /// <summary>
        /// Thread body for one asynchronous controller. If the controller throws, ErrorOccurred
        /// reports ERROR_EXECUTING_COMMAND with the exception message, and the controller is
        /// removed from the command's pending set. When this thread belongs to the last-indexed
        /// controller and nothing remains pending, a failing CommandExecuted is raised, since no
        /// callback will ever complete the merge.
        /// </summary>
        private void ExecuteCommand(DeviceControllerBase controller, CommandType cmdType, bool blAsync, object[] cmdArgs, bool blLastController = false)
        {
            try
            {
                controller.ExecuteCommand(cmdType, blAsync, cmdArgs);
            }
            catch (Exception ex)
            {
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_EXECUTING_COMMAND, ex.Message, controller.SelectedModel, 0));
                //raise command results
                commandList.RemoveControllerForCommand(cmdType, controller);

                if (blLastController && !commandList.HasControllersExecutingCommand(cmdType))
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, ERROR_EXECUTING_COMMAND, blAsync));
                }
            }
        }
        #endregion
        #endregion

        #region CONSTRUCTOR & DESTRUCTOR

        /// <summary>
        /// Constructor
        /// </summary>
        public Control()
        {
            // All three collections exist before any other member runs, so properties such as
            // SelectedModel work even before Init.
            controllerList = new Dictionary<SupportedModel, DeviceControllerBase>();
            commandList = new ExecutingCommandDictionary();
            resultsList = new Dictionary<SupportedModel, CommandExecutedEventArgs>();

            // Copies native folders and the maintenance database next to the library when they are
            // missing; any failure is ignored.
            ValidateDependencies();
        }

        /// <summary>
        /// Desctructor
        /// </summary>
        ~Control()
        {
            // Runs the same cleanup as Dispose when the object is finalized.
            Dispose();
        }

        /// <summary>
        /// Disposes resources and controllers
        /// </summary>
        public void Dispose()
        {
            // The logger is closed first and set to null, so later event invocations skip logging
            // instead of writing to a disposed logger.
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }

            // Closing the queue and setting it to null also sends later events directly to
            // subscribers.
            if (messageQueue != null)
            {

                messageQueue.Close();
                messageQueue.Dispose();
                messageQueue = null;
            }

            if (controllerList != null)
            {
                // Every controller is disposed before the list is cleared.
                for (int i = 0; i < controllerList.Values.Count; i++)
                {
                    controllerList.Values.ToList()[i].Dispose();
                    controllerList.Values.ToList()[i] = null;
                }

                GC.Collect();
                controllerList.Clear();
            }
        }

        /// <summary>
        /// Locates the folder registered for the COM package through the GUID attribute of the
        /// CX25Lib assembly. It copies the x86 and x64 folders and the maintenance database from
        /// there to the library's own folder, but only where the local copy does not exist. An
        /// existing local folder is never refreshed, only top-level files are copied, and any
        /// exception is swallowed.
        /// </summary>
        private void ValidateDependencies()
        {
            try
            {
                // GetCallingAssembly returns the assembly of the method that called this one, here
                // the constructor.
                var strLibLocation = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
                var strX86Folder_Local = Path.Combine(strLibLocation, "x86");
                var strI64Folder_Local = Path.Combine(strLibLocation, "x64");
                var strMaintenanceDB_Local = Path.Combine(strLibLocation, "PELVEREXMaintenance.db");

                // The first constructor argument of the GuidAttribute is the GUID string that
                // Utilities.GetCOMPath resolves to a folder.
                var guidAttribute = typeof(CX25Class).Assembly.CustomAttributes.FirstOrDefault(a => a.AttributeType == typeof(GuidAttribute));
                if (guidAttribute != null && guidAttribute.ConstructorArguments != null && guidAttribute.ConstructorArguments.Count > 0)
                {
                    var strCOMPackageFolder = Utilities.GetCOMPath(guidAttribute.ConstructorArguments[0].Value.ToString());
                    if (!string.IsNullOrWhiteSpace(strCOMPackageFolder))
                    {
                        if (Directory.Exists(strCOMPackageFolder))
                        {
                            var strX86Folder_COM = Path.Combine(strCOMPackageFolder, "x86");
                            var strI64Folder_COM = Path.Combine(strCOMPackageFolder, "x64");
                            var strMaintenanceDB_COM = Path.Combine(strCOMPackageFolder, "PELVEREXMaintenance.db");

                            // The database is copied only when it is missing locally and present
                            // in the package folder.
                            if (!File.Exists(strMaintenanceDB_Local) && File.Exists(strMaintenanceDB_COM))
                                File.Copy(strMaintenanceDB_COM, strMaintenanceDB_Local);

                            if (!Directory.Exists(strX86Folder_Local) && Directory.Exists(strX86Folder_COM))
                            {
                                Directory.CreateDirectory(strX86Folder_Local);
                                var files = Directory.GetFiles(strX86Folder_COM);
                                // Maps each package path to the local folder by replacing the
                                // folder prefix. For example, "pkg\x86\a.dll" becomes
                                // "lib\x86\a.dll".
                                foreach (var file in files)
                                    File.Copy(file, file.Replace(strX86Folder_COM, strX86Folder_Local));
                            }

                            if (!Directory.Exists(strI64Folder_Local) && Directory.Exists(strI64Folder_COM))
                            {
                                Directory.CreateDirectory(strI64Folder_Local);
                                var files = Directory.GetFiles(strI64Folder_COM);
                                foreach (var file in files)
                                    File.Copy(file, file.Replace(strI64Folder_COM, strI64Folder_Local));
                            }
                        }
                    }
                }
            }
            catch { }
        }
        #endregion

        #region ICONTROL IMPLEMENTATION

        /// <summary>
        /// Initializes all models that are defined using SupportedModel enum and adds them to the control list.
        /// </summary>
        /// <param name="model"></param>
        /// <example>Init(SupportedModel.G60 | SupportedModel.F56_F53_SP);</example>
        public void Init(SupportedModel model, bool blUseMSMQ = false, params byte[] encryptionKey)
        {
            // A second Init is refused with ERROR_INIT_CONTROL, and existing controllers stay as
            // they are; Dispose clears the list.
            if (controllerList != null && controllerList.Count > 0)
            {
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_INIT_CONTROL, Resources.ERROR_REPEAT_INIT, 0));
                return;
            }

            // An empty key array, which is what a params call without keys produces, becomes null
            // before it reaches the controllers.
            if (encryptionKey != null && encryptionKey.Length == 0) encryptionKey = null;
            // The logger is created once, its first entry being the library version.
            if (logger == null)
            {
                logger = new Logger();
                logger.InitializeLogger("ControlLibLog.dat", 4 * 1024 * 1024, 20);
                logger.LogData(new CLevelLogEntry(typeof(Control).Assembly.GetName().Version.ToString()));
            }
            // Without the queue, every event is raised directly on the thread that produced it.
            if (blUseMSMQ) InitializeMessageQueue();

            // Each flag is tested on its own, so a combined mask creates several controllers. They
            // are added in this fixed order, which decides the index order in signed and the order
            // of merged results. For example, the G60_SP and CX25 flags together create two
            // controllers, and their GetState names come back as "G60 name // CX25 name".
            if ((model & SupportedModel.Cashlogy1000) > 0)
            {
                var cashlogy1000Ctrl = new Cashlogy1000Controller();
                cashlogy1000Ctrl.ErrorOccurred += controller_ErrorOccurred;
                cashlogy1000Ctrl.UnitEvent += controller_UnitEvent;
                cashlogy1000Ctrl.NoteProcessed += controller_NoteProcessed;
                cashlogy1000Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.Cashlogy1000, cashlogy1000Ctrl);
            }

            if ((model & SupportedModel.V2Eagle) > 0)
            {
                var v2EagleCtrl = new V2EagleController(null);
                v2EagleCtrl.ErrorOccurred += controller_ErrorOccurred;
                v2EagleCtrl.UnitEvent += controller_UnitEvent;
                v2EagleCtrl.NoteProcessed += controller_NoteProcessed;
                v2EagleCtrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.V2Eagle, v2EagleCtrl);
            }

            if ((model & SupportedModel.G60_SP) > 0)
            {
                // Controllers created without a NoteProcessed subscription never produce
                // NoteProcessed events to subscribers.
                var g60Ctrl = new G60Controller();
                g60Ctrl.ErrorOccurred += controller_ErrorOccurred;
                g60Ctrl.UnitEvent += controller_UnitEvent;
                g60Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G60_SP, g60Ctrl);
            }

            if ((model & SupportedModel.G60_DL) > 0)
            {
                // Controllers of the DL kinds, and CR100, receive the encryption key given to
                // Init, which may be null.
                var g60DCtrl = new G60DLevelController(encryptionKey);
                g60DCtrl.ErrorOccurred += controller_ErrorOccurred;
                g60DCtrl.UnitEvent += controller_UnitEvent;
                g60DCtrl.NoteProcessed += controller_NoteProcessed;
                g60DCtrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G60_DL, g60DCtrl);
            }

            if ((model & SupportedModel.GSR50_SP) > 0)
            {
                var gsr50Ctrl = new GSR50Controller();
                gsr50Ctrl.ErrorOccurred += controller_ErrorOccurred;
                gsr50Ctrl.UnitEvent += controller_UnitEvent;
                gsr50Ctrl.NoteProcessed += controller_NoteProcessed;
                gsr50Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.GSR50_SP, gsr50Ctrl);
            }

            if ((model & SupportedModel.GSR50_DL) > 0)
            {
                var gsr50DCtrl = new GSR50DLevelController(encryptionKey);
                gsr50DCtrl.ErrorOccurred += controller_ErrorOccurred;
                gsr50DCtrl.UnitEvent += controller_UnitEvent;
                gsr50DCtrl.NoteProcessed += controller_NoteProcessed;
                gsr50DCtrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.GSR50_DL, gsr50DCtrl);
            }

            if ((model & SupportedModel.G600_SP) > 0)
            {
                var g600Ctrl = new G600Controller();
                g600Ctrl.ErrorOccurred += controller_ErrorOccurred;
                g600Ctrl.UnitEvent += controller_UnitEvent;
                g600Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G600_SP, g600Ctrl);
            }

            if ((model & SupportedModel.G750_SP) > 0)
            {
                var g750Ctrl = new G750Controller();
                g750Ctrl.ErrorOccurred += controller_ErrorOccurred;
                g750Ctrl.UnitEvent += controller_UnitEvent;
                g750Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G750_SP, g750Ctrl);
            }

            if ((model & SupportedModel.G730_SP) > 0)
            {
                var g730Ctrl = new G730Controller();
                g730Ctrl.ErrorOccurred += controller_ErrorOccurred;
                g730Ctrl.UnitEvent += controller_UnitEvent;
                g730Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G730_SP, g730Ctrl);
            }

            if ((model & SupportedModel.G960_SP) > 0)
            {
                var g960Ctrl = new G960Controller();
                g960Ctrl.ErrorOccurred += controller_ErrorOccurred;
                g960Ctrl.UnitEvent += controller_UnitEvent;
                g960Ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G960_SP, g960Ctrl);
            }

            if ((model & SupportedModel.G960_DL) > 0)
            {
                var g960DCtrl = new G960DLevelController(encryptionKey);
                g960DCtrl.ErrorOccurred += controller_ErrorOccurred;
                g960DCtrl.UnitEvent += controller_UnitEvent;
                g960DCtrl.NoteProcessed += controller_NoteProcessed;
                g960DCtrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.G960_DL, g960DCtrl);
            }

            if ((model & SupportedModel.F56_F53_SP) > 0)
            {
                var f53ctrl = new F53Controller();
                f53ctrl.ErrorOccurred += controller_ErrorOccurred;
                f53ctrl.UnitEvent += controller_UnitEvent;
                f53ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.F56_F53_SP, f53ctrl);
            }

            if ((model & SupportedModel.F510_SP) > 0)
            {
                // The F510_SP flag uses the same controller class as F56_F53_SP but is stored
                // under its own key, so both flags can coexist.
                var f53ctrl = new F53Controller();
                f53ctrl.ErrorOccurred += controller_ErrorOccurred;
                f53ctrl.UnitEvent += controller_UnitEvent;
                f53ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.F510_SP, f53ctrl);
            }

            if ((model & SupportedModel.CX25) > 0)
            {
                var cx25ctrl = new CX25Controller();
                cx25ctrl.ErrorOccurred += controller_ErrorOccurred;
                cx25ctrl.UnitEvent += controller_UnitEvent;
                cx25ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.CX25, cx25ctrl);
            }

            if ((model & SupportedModel.CR100) > 0)
            {
                var cr100ctrl = new CR100Controller(encryptionKey);
                cr100ctrl.ErrorOccurred += controller_ErrorOccurred;
                cr100ctrl.UnitEvent += controller_UnitEvent;
                cr100ctrl.NoteProcessed += controller_NoteProcessed;
                cr100ctrl.CommandExecuted += controller_CommandExecuted;
                controllerList.Add(SupportedModel.CR100, cr100ctrl);
            }
        }

        /// <summary>
        /// Sets up the queue only when the MSMQ service exists and is running; otherwise
        /// messageQueue stays null and events go directly to subscribers. A missing queue is
        /// created, and the group name from Utilities.GetEveryoneGroupName is granted read, write,
        /// peek, receive and delete rights.
        /// </summary>
        private void InitializeMessageQueue()
        {
            try
            {
                var service = ServiceController.GetServices().ToList().Find(o => o.ServiceName == "MSMQ");
                if (service != null && service.Status == ServiceControllerStatus.Running)
                {
                    if (!MessageQueue.Exists(messageQueuePath))
                    {
                        var everyoneGroupName = Utilities.GetEveryoneGroupName();
                        //CREATE MESSAGE QUEUE
                        var msgQueue = MessageQueue.Create(messageQueuePath);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.DeleteMessage, AccessControlEntryType.Allow);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.PeekMessage, AccessControlEntryType.Allow);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.GenericRead, AccessControlEntryType.Allow);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.GenericWrite, AccessControlEntryType.Allow);
                        msgQueue.SetPermissions(everyoneGroupName, MessageQueueAccessRights.WriteMessage, AccessControlEntryType.Allow);
                    }

                    messageQueue = new MessageQueue(messageQueuePath);
                    // Purge drops messages left from an earlier session, so readers see only
                    // events from this run.
                    messageQueue.Purge();
                    // Events are serialized with the binary formatter; readers of the queue must
                    // use the same formatter to read them.
                    messageQueue.Formatter = new BinaryMessageFormatter();
                }
            }
            catch (Exception ex)
            {
                // If the failure happens before the queue is assigned, this error goes directly to
                // subscribers.
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_CREATE_MESSAGE_QUEUE, ex.Message, 0));
            }
        }

        /// <summary>
        /// Returns initialized model(s).
        /// </summary>
        public SupportedModel SelectedModel
        {
            get
            {
                // OR of every controller's model flag, or None when Init has not added any.
                var model = SupportedModel.None;
                foreach (var controller in controllerList.Values)
                    model |= controller.SelectedModel;

                return model;
            }
        }

        /// <summary>
        /// Returns True/False.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Starts false when there are no controllers; otherwise every controller must
                // report a connection.
                var isConnected = controllerList.Values.Count > 0;
                foreach (var controller in controllerList.Values)
                    isConnected = isConnected && controller.IsConnected;

                return isConnected;
            }
        }

        /// <summary>
        /// Connects to the device and initializes communication.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=Connect</remarks>
        public void Connect(bool blAsync = true)
        {
            ushort error = 0x00;
            // A successful Disconnect disposes the logger, so Connect re-initializes it before
            // logging.
            if (logger != null && !logger.Initialized)
                logger.InitializeLogger("ControlLibLog.dat", 4 * 1024 * 1024, 20);
            logger.LogData(new CLevelLogEntry(CommandType.Connect, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            // The readiness check receives blAsync as its only argument; no extra arguments go to
            // the controllers.
            if (IsReadyToExecuteCommand(CommandType.Connect, ref signed, ref error, new object[] { blAsync }))
                DistributeCommand(CommandType.Connect, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, error, blAsync));

        }

        /// <summary>
        /// Releases the connection.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=Disconnect</remarks>
        public void Disconnect(bool blAsync = true)
        {
            ushort error = 0x00;
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.Disconnect, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.Disconnect, ref signed, ref error, new object[] { blAsync }))
                DistributeCommand(CommandType.Disconnect, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, error, blAsync));
        }

        /// <summary>
        /// Releases and re-establishes the connection to the device.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=Reconnect</remarks>
        public void Reconnect(bool blAsync = true)
        {
            ushort error = 0x00;
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.Reconnect, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.Reconnect, ref signed, ref error, new object[] { blAsync }))
                DistributeCommand(CommandType.Reconnect, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Reconnect, error, blAsync));
        }

        /// <summary>
        /// Returns True/False.
        /// </summary>
        public bool IsBusy
        {
            // Only synchronous DistributeCommand calls set executingCommand, so IsBusy stays false
            // while asynchronous commands run.
            get { return executingCommand != CommandType.None; }
        }

        /// <summary>
        /// Gets the current device capabilities/configuration/status.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=GetState</remarks>
        public DeviceState GetDeviceState(bool blAsync = true)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.GetState, blAsync));

            DeviceState result = default(DeviceState);
            ushort error = 0x00;

            var signed = new Dictionary<SupportedModel, int>();

            // Asynchronously DistributeCommand returns null, so the caller gets
            // default(DeviceState) and the state arrives in CommandExecuted.
            if (IsReadyToExecuteCommand(CommandType.GetState, ref signed, ref error, new object[] { blAsync }))
            {
                var deviceState = DistributeCommand(CommandType.GetState, signed, blAsync);
                if (deviceState != null)
                    result = (DeviceState)deviceState;
            }
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, error, blAsync));

            return result;
        }

        /// <summary>
        /// Gets the current device cash units.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=GetDeviceCashUnits</remarks>
        public CashUnit[] GetDeviceCashUnits(bool blAsync = true)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.GetDeviceCashUnits, blAsync));

            CashUnit[] result = null;
            ushort error = 0x00;

            var signed = new Dictionary<SupportedModel, int>();

            // Synchronously this returns the flattened unit list; asynchronously null.
            if (IsReadyToExecuteCommand(CommandType.GetDeviceCashUnits, ref signed, ref error, new object[] { blAsync }))
                result = (CashUnit[])DistributeCommand(CommandType.GetDeviceCashUnits, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, error, blAsync));

            return result;
        }

        /// <summary>
        /// Sets the current device cash units.
        /// </summary>
        /// <param name="cashUnits">cashUnits to be set.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=SetDeviceCashUnits</remarks>
        public void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.SetDeviceCashUnits, cashUnits, blAsync));

            ushort error = 0x00;

            // Controllers receive only the unit array, while the readiness check also receives
            // blAsync.
            var cmdArgs = new object[] { cashUnits };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.SetDeviceCashUnits, ref signed, ref error, new object[] { cashUnits, blAsync }))
                DistributeCommand(CommandType.SetDeviceCashUnits, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, error, blAsync));
        }

        /// <summary>
        /// Resets the device.
        /// </summary>
        /// <param name="rt"><see cref="ResetType"/>type of device reset</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=ResetUnit</remarks>
        public void ResetDevice(ResetType rt = ResetType.Mechanical, bool blAsync = true)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.ResetUnit, blAsync));

            ushort error = 0x00;

            // Controllers receive the reset type alone; the readiness check also receives blAsync.
            var cmdArgs = new object[] { rt };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.ResetUnit, ref signed, ref error, new object[] { rt, blAsync }))
                DistributeCommand(CommandType.ResetUnit, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, error, blAsync));
        }

        /// <summary>
        /// Dispenses cash from cassettes.
        /// </summary>
        /// <param name="strCurrency">desired currency of dispensed notes</param>
        /// <param name="dblAmount">desired amount of cash to be dispensed</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blAsync = true)
        {
            // This overload keeps every unit eligible and presents the dispensed cash
            // automatically.
            return ExecuteDispenseCash(strCurrency, dblAmount, false, true, blAsync);
        }

        /// <summary>
        /// Dispenses cash from cassettes.
        /// </summary>
        /// <param name="strCurrency">desired currency of dispensed notes</param>
        /// <param name="dblAmount">desired amount of cash to be dispensed</param>
        /// <param name="blExcludeLowAndEmpty">if TRUE empty cassettes are not accessed for cash</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blExcludeLowAndEmpty, bool blAsync)
        {
            return ExecuteDispenseCash(strCurrency, dblAmount, blExcludeLowAndEmpty, true, blAsync);
        }

        /// <summary>
        /// Dispenses cash from cassettes.
        /// </summary>
        /// <param name="strCurrency">desired currency of dispensed notes</param>
        /// <param name="dblAmount">desired amount of cash to be dispensed</param>
        /// <param name="blExcludeLowAndEmpty">if TRUE empty cassettes are not accessed for cash</param>
        /// <param name="blAutoPresent">if TRUE vaulter will automatically move dispensed cash to presenter</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync)
        {
            return ExecuteDispenseCash(strCurrency, dblAmount, blExcludeLowAndEmpty, blAutoPresent, blAsync);
        }

        /// <summary>
        /// Dispenses cash from cassettes.
        /// </summary>
        /// <param name="ndaNotes">array of desired amounts of cash to be dispensed</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blAsync = true)
        {
            // Explicit note lists skip the greedy split of the amount overloads and go straight to
            // the controllers.
            return ExecuteDispenseCash(ndaNotes, false, true, blAsync);
        }

        /// <summary>
        /// Dispenses cash from cassettes.
        /// </summary>
        /// <param name="ndaNotes">array of desired amounts of cash to be dispensed</param>
        /// <param name="blExcludeLowAndEmpty">if TRUE empty cassettes are not accessed for cash</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blExcludeLowAndEmpty, bool blAsync)
        {
            return ExecuteDispenseCash(ndaNotes, blExcludeLowAndEmpty, true, blAsync);
        }

        /// <summary>
        ///Dispenses cash from cassettes.
        /// </summary>
        /// <param name="ndaNotes">array of desired amounts of cash to be dispensed</param>
        /// <param name="blExcludeLowAndEmpty">if TRUE empty cassettes are not accessed for cash</param>
        /// <param name="blAutoPresent">if TRUE vaulter will automatically move dispensed cash to presenter</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=DispenseCash</remarks>
        public CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync)
        {
            return ExecuteDispenseCash(ndaNotes, blExcludeLowAndEmpty, blAutoPresent, blAsync);
        }

        /// <summary>
        /// Plans an amount dispense across controllers. It reads each controller's current units,
        /// splits the amount greedily from the highest denomination, and asks each controller
        /// involved whether it can dispense its share. Only when the split is exact and every
        /// controller agrees does it run the dispense, one thread per controller or one after
        /// another. Every failure raises both ErrorOccurred with ERROR_DISPENSING_CASH and a
        /// failing CommandExecuted.
        /// </summary>
        private CashUnit[] ExecuteDispenseCash(string strCurrency, double dblAmount, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.DispenseCash, dblAmount, blAsync));

            var signed = new Dictionary<SupportedModel, int>();
            // The split below divides this converted value by Denomination * 100, so both must be
            // on the same scale.
            long lngAmount = Utilities.DoubleToInt(dblAmount);
            CashUnit[] result = null;
            ushort error = 0x00;
            bool blResult = false;
            var empty = new List<CashUnit>();

            // A zero or negative converted amount goes straight to the failure events without
            // asking any controller.
            if (lngAmount > 0 && IsReadyToExecuteCommand(CommandType.DispenseCash, ref signed, ref error, new object[] { strCurrency, dblAmount, blExcludeLowAndEmpty, blAsync }))
            {
                var availableCashUnitsPerController = new Dictionary<DeviceControllerBase, CashUnit[]>();

                foreach (var idx in signed.Values)
                {
                    var controller = controllerList.Values.ToList()[idx];
                    // Each signed controller is asked synchronously for its current units.
                    var cashUnits = (CashUnit[])controller.ExecuteCommand(CommandType.GetDeviceCashUnits, false, null); //we have to get the currently available cash units
                    if (cashUnits != null && cashUnits.Length > 0)
                    {
                        // With the flag set, only units for which Utilities reports neither a
                        // cassette nor a cash box position are kept. Among those, units with Empty
                        // capacity are collected in empty instead of being kept.
                        if (blExcludeLowAndEmpty)
                        {
                            var tmpSrcUnits = new List<CashUnit>();
                            foreach (var cu in cashUnits)
                            {
                                if (!Utilities.IsCassette(cu.Position) & !Utilities.IsCashBox(cu.Position))
                                {
                                    if (cu.Capacity == CashUnitCapacityStatus.Empty)
                                    {
                                        empty.Add(cu);
                                    }
                                    else
                                    {
                                        tmpSrcUnits.Add(cu);
                                    }
                                }
                            }
                            cashUnits = tmpSrcUnits.ToArray();
                        }

                        // A unit qualifies only with OK status, a nonzero denomination and count,
                        // a currency code equal to strCurrency ignoring case, and Dispense or
                        // Recycle mode.
                        availableCashUnitsPerController.Add(controller, cashUnits.Where(u => u.Status == CashUnitStatus.OK && u.Currency.Denomination != 0 && u.Count != 0
                            && string.Equals(u.Currency.CurrencyCode, strCurrency, StringComparison.OrdinalIgnoreCase)
                            && (u.Mode.Equals(CashUnitMode.Dispense) || u.Mode.Equals(CashUnitMode.Recycle))).ToArray());
                    }
                }
                Dictionary<CashUnit, DeviceControllerBase> orderedUnits = new Dictionary<CashUnit, DeviceControllerBase>();
                // If any empty unit was found, no units are ordered, so the amount cannot be split
                // and the dispense fails.
                if (empty.Count() == 0)
                {
                  foreach (KeyValuePair<DeviceControllerBase, CashUnit[]> pair in availableCashUnitsPerController)
                  {
                    foreach (CashUnit cu in pair.Value)
                    {
                      orderedUnits.Add(cu, pair.Key);
                    }
                  }
                }

                Dictionary<DeviceControllerBase, List<NoteDenominationAmount>> dispensingCashUnits = new Dictionary<DeviceControllerBase, List<NoteDenominationAmount>>();
                long lngAmountLeft = lngAmount;
                // Greedy split across all controllers, highest denomination first. For example,
                // with a converted amount of 7000 and units of 50 (count 1) and 10 (count 10):
                // 7000 / 5000 gives 1 note of 50 and leaves 2000; 2000 / 1000 gives 2 notes of 10
                // and leaves 0.
                foreach (KeyValuePair<CashUnit, DeviceControllerBase> u in orderedUnits.OrderByDescending(u => u.Key.Currency.Denomination))
                {
                  long amountNotesNeedFromThisUnit = (long)(lngAmountLeft / (u.Key.Currency.Denomination * 100));

                  if (amountNotesNeedFromThisUnit > 0)
                  {
                    // Takes no more notes than the unit holds; the remainder falls to lower
                    // denominations.
                    if (amountNotesNeedFromThisUnit > u.Key.Count) amountNotesNeedFromThisUnit = u.Key.Count;
                    // Notes are grouped per controller, so one controller with several units gets
                    // one combined list.
                    var c = dispensingCashUnits.Keys.Contains(u.Value) ? dispensingCashUnits[u.Value] : new List<NoteDenominationAmount>();
                    c.Add(new NoteDenominationAmount() { Currency = u.Key.Currency.CurrencyCode, Denomination = u.Key.Currency.Denomination, Amount = (uint)amountNotesNeedFromThisUnit, CashType = u.Key.CashUnitDeviceType });

                    lngAmountLeft -= (long)(amountNotesNeedFromThisUnit * (u.Key.Currency.Denomination * 100));

                    if (dispensingCashUnits.Keys.Contains(u.Value))
                      dispensingCashUnits[u.Value] = c;
                    else
                      dispensingCashUnits.Add(u.Value, c);
                  }

                  // Stops as soon as the amount is covered exactly; remaining units are not
                  // visited.
                  if (lngAmountLeft == 0) break;
                }

                Dictionary<DeviceControllerBase, List<NoteDenominationAmount>> controllersToExecuteDispense = new Dictionary<DeviceControllerBase, List<NoteDenominationAmount>>();
                // A split that leaves a remainder, for example 3000 with only units of 20 (3000 /
                // 2000 = 1, leaving 1000), never reaches the controllers.
                if (lngAmountLeft == 0 && empty.Count() == 0)
                {
                    foreach (var item in dispensingCashUnits)
                    {
                        ErrorOccurredEventArgs err = null;
                        var param = new object[] { item.Value.ToArray(), false, blExcludeLowAndEmpty, blAsync  };
                        if (!item.Key.CanExecuteCommand(CommandType.DispenseCash, ref err, param))
                        {
                            if (err != null)
                            {
                                signed.Clear();
                                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(err.Error, err.Description, item.Key.SelectedModel, 0));
                                error = err.Error;
                                break;
                            }
                        }
                        else
                            controllersToExecuteDispense.Add(item.Key, item.Value);
                    }
                }

                // Dispense goes ahead only if no error occurred and every controller in the plan
                // agreed; one refusal without an error still fails the whole dispense.
                if (error == 0 && controllersToExecuteDispense.Count > 0 && controllersToExecuteDispense.Count == dispensingCashUnits.Count)
                {
                    if (blAsync)
                    {
                        // Registers the pending controllers so controller_CommandExecuted can
                        // merge their results once the last one reports.
                        var signedValues = new Dictionary<SupportedModel, int>();
                        foreach (var ctrl in dispensingCashUnits.Keys)
                            signedValues.Add(ctrl.SelectedModel, controllerList.Values.ToList().IndexOf(ctrl));

                        commandList.Add(CommandType.DispenseCash, new ControllerExecutingCommand(signedValues));
                        foreach (var pair in dispensingCashUnits)
                        {
                            // Each controller receives the first currency of its share and the
                            // face-value sum of Denomination * Amount, not the converted scale.
                            // For example, 1 × 50 plus 2 × 10 gives 70.
                            var args = new object[] { pair.Value.Select(v => v.Currency).Distinct().ToArray().First(), pair.Value.Sum(v => v.Denomination * v.Amount), blAutoPresent, blAsync };

                            var eCommand = new Thread(delegate ()
                            {
                                // Only the thread for the last controller in the plan may raise
                                // the fallback failure event in ExecuteCommand.
                                ExecuteCommand(pair.Key, CommandType.DispenseCash, blAsync, args, pair.Key == dispensingCashUnits.Keys.ToArray()[dispensingCashUnits.Count - 1]);
                            });
                            eCommand.Start();
                        }
                    }
                    else
                    {
                        var tmp = new Dictionary<DeviceControllerBase, object>();
                        foreach (var pair in dispensingCashUnits)
                        {
                            var args = new object[] { pair.Value.Select(v => v.Currency).Distinct().ToArray().First(), pair.Value.Sum(v => v.Denomination * v.Amount), blAutoPresent, blAsync };
                            var r = pair.Key.ExecuteCommand(CommandType.DispenseCash, blAsync, args);
                            tmp.Add(pair.Key, r);
                        }

                        // Synchronous results are flattened and sent with error 0, whatever the
                        // individual controllers returned.
                        result = tmp.Values.ToList().SelectMany(v => (CashUnit[])v).ToArray();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, result, 0, blAsync));
                    }
                    blResult = true;
                }
                else
                {
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_DISPENSING_CASH, Resources.CANOT_DISPENSE_AMOUNT, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, error == 0 ? ERROR_DISPENSING_CASH : error, blAsync));
                }

            }
            else if (!blResult)
            {
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_DISPENSING_CASH, Resources.CANOT_DISPENSE_AMOUNT, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, error == 0 ? ERROR_DISPENSING_CASH : error, blAsync));
            }
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, error, blAsync));

            // Asynchronous calls return null; the units arrive in CommandExecuted.
            if (!blAsync) return result;

            return null;
        }

        /// <summary>
        /// Passes an explicit note list to every signed controller through the normal distribution
        /// path; the logged amount is the sum of Denomination * Amount, or 0 for null.
        /// </summary>
        private CashUnit[] ExecuteDispenseCash(NoteDenominationAmount[] ndaNotes, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.DispenseCash, ndaNotes == null ? 0 : ndaNotes.Sum(n => n.Denomination * n.Amount), blAsync));

            CashUnit[] result = null;
            ushort error = 0x00;

            // Controllers receive blAutoPresent third and blExcludeLowAndEmpty fourth, while the
            // readiness check receives blExcludeLowAndEmpty third and blAsync fourth.
            var cmdArgs = new object[] { ndaNotes, false, blAutoPresent, blExcludeLowAndEmpty };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.DispenseCash, ref signed, ref error, new object[] { ndaNotes, false, blExcludeLowAndEmpty, blAsync }))
                result = (CashUnit[])DistributeCommand(CommandType.DispenseCash, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, error, blAsync));

            if (!blAsync) return result;

            return null;
        }

        /// <summary>
        /// Activates device's cash acceptor. This command doesn't wait for the notes to be accepted (it returns immediately) - it must be followed by a finishing AcceptCash command
        /// after the user has attempted to insert banknotes.
        /// </summary>
        /// <param name="blFinishAccepting">if TRUE collected banknotes will be accepted - shutters will be closed</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=AcceptCash</remarks>
        public NoteDenominationAmount[] AcceptCash(bool blFinishAccepting = false, bool blAsync = true)
        {
            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.AcceptCash, blFinishAccepting, blAsync));
            // Both flags are set before distribution, because controller_CommandExecuted reads
            // them to choose between forwarding partial results and finishing.
            blFinishAcceptingCash = blFinishAccepting;
            blCancelling = false;

            NoteDenominationAmount[] result = null;
            ushort error = 0x00;

            var cmdArgs = new object[] { blFinishAccepting };
            var signed = new Dictionary<SupportedModel, int>();

            // AcceptCash may be called while already tracked, which is how a collecting phase is
            // continued or finished.
            if (IsReadyToExecuteCommand(CommandType.AcceptCash, ref signed, ref error, new object[] { blFinishAccepting, blAsync }))
                result = (NoteDenominationAmount[])DistributeCommand(CommandType.AcceptCash, signed, blAsync, cmdArgs);
            else
            {
                // A finishing call that cannot run still clears the accepted-note total.
                if (blFinishAccepting)
                    acceptedNotes = null;

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, error, blAsync));
            }

            if (!blAsync) return result;

            return null;
        }

        /// <summary>
        /// Rolls back accepted cash and stops accepting cash.
        /// </summary>
        /// <remarks>CommandExecutedEvent CommandType=RollbackAcceptCash</remarks>
        public void RollbackAcceptCash(bool blAsync = true)
        {
            // Before rolling back, checks that the coins among the accepted notes can be paid out
            // from the coin controllers' current units. The check is a greedy split that changes
            // nothing; only when it succeeds is the rollback distributed, with the accepted notes
            // as its argument. Otherwise the total is cleared and ERROR_ROLLBACK_COINS is
            // reported.
            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.RollbackAcceptCash, blAsync));

            ushort error = 0x00;
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.RollbackAcceptCash, ref signed, ref error, new object[] { blAsync }))
            {
                bool blSucces = true;
                if (acceptedNotes != null && acceptedNotes.Where(a => a.CashType == ControllerDeviceType.Coin).Count() > 0)
                {
                    // Sums the coin entries as Denomination * Amount and converts the total like
                    // an amount to dispense, so it is on the same scale as Denomination * 100
                    // below.
                    long rollbackAmount = Utilities.DoubleToInt(acceptedNotes.Where(a => a.CashType == ControllerDeviceType.Coin).ToList().Sum(c => c.Denomination * c.Amount));

                    // Only signed controllers whose device type is Coin are asked, synchronously,
                    // for their units; units with a positive count and OK status are ordered by
                    // descending denomination.
                    var availableCashUnits = controllerList.Values.Where(c => signed.Keys.Contains(c.SelectedModel) && c.DeviceType == ControllerDeviceType.Coin).ToList()
                        .SelectMany(c => (CashUnit[])c.ExecuteCommand(CommandType.GetDeviceCashUnits, false, null)) //we have to get the currently available cash units
                        .Where(u => u.Count > 0 && u.Status == CashUnitStatus.OK).OrderByDescending(u => u.Currency.Denomination).ToList();

                    foreach (var u in availableCashUnits)
                    {
                        var cu = u;
                        // For example, a converted 350 with units of 2 (count 1) and 1 (count 5):
                        // 350 / 200 takes 1 and leaves 150; 150 / 100 takes 1 and leaves 50; the
                        // remainder is not zero, so the rollback is refused.
                        long rollbackAmountPerUnit = (long)(rollbackAmount / (cu.Currency.Denomination * 100));

                        if (rollbackAmountPerUnit > 0)
                        {
                            if (rollbackAmountPerUnit > cu.Count) rollbackAmountPerUnit = cu.Count;
                            rollbackAmount -= (long)(rollbackAmountPerUnit * (cu.Currency.Denomination * 100));
                        }

                        if (rollbackAmount == 0) break;
                    }

                    blSucces = rollbackAmount == 0;
                }

                // With no coin entries, or no accepted notes at all, blSucces stays true and the
                // rollback is distributed directly.
                if (blSucces)
                    DistributeCommand(CommandType.RollbackAcceptCash, signed, blAsync, new object[] { acceptedNotes });
                else
                {
                    acceptedNotes = null;
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, ERROR_ROLLBACK_COINS, blAsync));
                }
            }
            else
            {
                acceptedNotes = null;
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, error, blAsync));
            }
        }

        /// <summary>
        /// Gets sensor's images (samples).
        /// strFolderName - full path where files will be written (default - current directory).
        /// </summary>
        /// <remarks>CommandExecutedEvent CommandType=ScanMedia</remarks>
        public void ScanMedia(string strFolderName = "")
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ScanMedia, false));

            // An empty or blank folder name falls back to the process's current directory; the
            // command is always asynchronous.
            if (string.IsNullOrEmpty(strFolderName.Trim())) strFolderName = System.IO.Directory.GetCurrentDirectory();
            var cmdArgs = new object[] { strFolderName };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.ScanMedia, ref signed, ref error, new object[] { strFolderName, true}))
                DistributeCommand(CommandType.ScanMedia, signed, true, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ScanMedia, error, true));
        }

        /// <summary>
        /// Sets accepted notes.
        /// </summary>
        /// <param name="notes">array of notes that the DeviceControllerBase will accept</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=SetAcceptedNotes</remarks>
        public void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.SetAcceptedNotes, blAsync));

            // Controllers receive the currency array alone; the readiness check also receives the
            // async flag.
            var cmdArgs = new object[] { notes };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.SetAcceptedNotes, ref signed, ref error, new object[] { notes, blAsync }))
                DistributeCommand(CommandType.SetAcceptedNotes, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, error, blAsync));
        }

        /// <summary>
        /// Rejects notes placed in escrow.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>RejectCash command needs to be called after, ie, SelfTest in case F56/F53. For V2 Eagle, it does not matter.</remarks>
        /// <remarks>CommandExecutedEvent CommandType=RejectCash</remarks>
        public void RejectCash(bool blAsync = true)
        {
            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.RejectCash, blAsync));
            ushort error = 0x00;

            // No arguments are passed to the controllers; only the readiness check sees blAsync.
            var cmdArgs = new object[] { };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.RejectCash, ref signed, ref error, new object[] { blAsync }))
                DistributeCommand(CommandType.RejectCash, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RejectCash, error, blAsync));
        }

        /// <summary>
        /// Retracts notes placed in escrow.
        /// </summary>
        /// <param name="blDispense">if TRUE notes will be dispensed, otherwise they will be retained</param>
        /// <param name="blValidate">if TRUE notes will be retracted to validator, otherwise default (bottom) destination</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=RetractCash</remarks>
        public void RetractCash(bool blDispense, bool blValidate, bool blAsync = true)
        {
            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.RetractCash, blAsync));
            ushort error = 0x00;

            // Controllers receive both flags in this order: dispense first, validate second.
            var cmdArgs = new object[] { blDispense, blValidate };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.RetractCash, ref signed, ref error, new object[] { blDispense, blValidate, blAsync }))
                DistributeCommand(CommandType.RetractCash, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, error, blAsync));
        }

        /// <summary>
        /// Presents the cash in the front of the unit.
        /// </summary>
        /// <param name="blPresentAll">If True, device will present all dispensed cash. If fas, device will present last dispensed amount.</param>       
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=PresentCash</remarks>
        public void PresentCash(bool blPresentAll = true, bool blAsync = true)
        {
            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.PresentCash, blAsync));

            ushort error = 0x00;
            // Controllers receive only the present-all flag.
            var cmdArgs = new object[] { blPresentAll };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.PresentCash, ref signed, ref error, new object[] { blPresentAll, blAsync }))
                DistributeCommand(CommandType.PresentCash, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.PresentCash, error, blAsync));
        }

        /// <summary>
        /// Empties all cash units.
        /// </summary>        
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=EmptyUnit</remarks>
        public void EmptyUnit(bool blAsync = true)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.EmptyUnit, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            // This overload sends no cash units, while the other overload passes the selected
            // units as the only argument.
            if (IsReadyToExecuteCommand(CommandType.EmptyUnit, ref signed, ref error, new object[] { blAsync }))
                DistributeCommand(CommandType.EmptyUnit, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, error, blAsync));
        }

        /// <summary>
        /// Empties selected cassettes. Cash Boxes and Escrow aren't affected.
        /// </summary>
        /// <param name="cashUnits">Cash units to empty</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=EmptyUnit</remarks>
        public void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.EmptyUnit, cashUnits, blAsync));

            var cmdArgs = new object[] { cashUnits };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.EmptyUnit, ref signed, ref error, new object[] { cashUnits, blAsync }))
                DistributeCommand(CommandType.EmptyUnit, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, error, blAsync));
        }

        /// <summary>
        /// Refills cash units.
        /// </summary>
        /// <param name="cashUnits">Cash units to refill.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>Cash units must have the following properties set: Position, Capacity, Count, Currency, Mode, Value.</remarks>
        /// <remarks>CommandExecutedEvent CommandType=RefillUnit</remarks>
        public void RefillUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            // Controllers receive only the unit array; the properties the units must carry are
            // checked by the controllers, not here.
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.RefillUnit, cashUnits, blAsync));

            var cmdArgs = new object[] { cashUnits };
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.RefillUnit, ref signed, ref error, new object[] { cashUnits, blAsync }))
                DistributeCommand(CommandType.RefillUnit, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, error, blAsync));
        }

        /// <summary>
        /// Sets encryption key
        /// </summary>
        /// <param name="encryptionKey"></param>
        public void SetEncryptionKey(byte[] encryptionKey)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.SetEncryptionKey, false));

            var cmdArgs = new object[] { encryptionKey };
            var signed = new Dictionary<SupportedModel, int>();

            // Always synchronous, so the result event is raised before this method returns.
            if (IsReadyToExecuteCommand(CommandType.SetEncryptionKey, ref signed, ref error, new object[] { encryptionKey, false }))
                DistributeCommand(CommandType.SetEncryptionKey, signed, false, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetEncryptionKey, error, false));
        }

        /// <summary>
        /// Cancels last asynchronous command.
        /// </summary>
        public void CancelLastCommand()
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.CancelLastCommand, true));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.CancelLastCommand, ref signed, ref error, new object[] { true }))
            {
                // Set before distribution, so AcceptCash callbacks still arriving stop being
                // forwarded as partial results and are merged as a finished set.
                blCancelling = true;
                DistributeCommand(CommandType.CancelLastCommand, signed);
            }
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, error, true));
        }

        /// <summary>
        /// Updates unit's firmware
        /// </summary>
        /// <param name="model">Target model.</param>
        /// <param name="strFirmwareFolder">Path to the firmware folder.</param>
        /// <remarks>CommandExecutedEvent CommandType=UpdateFirmware</remarks>
        public void UpdateFirmware(SupportedModel model, string strFirmwareFolder)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.UpdateFirmware, true));

            var cmdArgs = new object[] { model, strFirmwareFolder };
            var signed = new Dictionary<SupportedModel, int>();

            // The target model is passed along to every signed controller; each controller's
            // CanExecuteCommand and ExecuteCommand decide whether the update applies to it.
            if (IsReadyToExecuteCommand(CommandType.UpdateFirmware, ref signed, ref error, cmdArgs))
                DistributeCommand(CommandType.UpdateFirmware, signed, true, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, error, true));
        }

        /// <summary>
        /// Extracts Bill Validator audit records
        /// </summary>
        internal void GetBVInfo()
        {
            // Starts ExtractTransactions on all ready controllers. Both success and failure are
            // reported only through the internal event, never through CommandExecuted.
            ushort error = 0x00;

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ExtractTransactions, false));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.ExtractTransactions, ref signed, ref error, new object[] { true }))
                DistributeCommand(CommandType.ExtractTransactions, signed);
            else
                InvokeInternalCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, error, true));
        }

        /// <summary>
        /// Gets the state of the device I/O port.
        /// </summary>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=GetIOPort (state byte[])</remarks>
        public byte[] GetIOPortReading(bool blAsync = true)
        {
            byte[] result = null;
            ushort error = 0x00;

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.GetIOPort, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.GetIOPort, ref signed, ref error, new object[] { blAsync }))
                result = (byte[])DistributeCommand(CommandType.GetIOPort, signed, blAsync);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, error, blAsync));

            // Synchronously returns the first controller's bytes; asynchronously null, with the
            // concatenated bytes arriving in the event.
            if (!blAsync) return (byte[])result;

            return null;
        }

        /// <summary>
        /// Gets the note signatures for the specified indexes and specified recycler category.
        /// </summary>
        /// <param name="category">Category type.</param>
        /// <param name="usNoteIndex">Note index</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <returns>List of signatures from the specified recycler category.</returns>
        /// <remarks>CommandExecutedEvent CommandType=GetNoteSignature</remarks>
        public byte[][] GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            byte[][] result = null;
            ushort error = 0x00;

            // The async flag is passed to the controllers as the third argument, as well as to the
            // readiness check.
            var cmdArgs = new object[] { category, usNoteIndex, blAsync };

            if (logger != null && logger.Initialized)
                logger.LogData(new CLevelLogEntry(CommandType.GetNoteSignature, blAsync));

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.GetNoteSignature, ref signed, ref error, new object[] { category, usNoteIndex, blAsync }))
                result = (byte[][])DistributeCommand(CommandType.GetNoteSignature, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetNoteSignature, error, blAsync));

            // Synchronously this returns raw images, or the ImageSerial values of returned
            // signatures.
            if (!blAsync) return result;

            return null;
        }

        /// <summary>
        /// Opens device shutters.
        /// </summary>
        /// <param name="mode">Dispensing or accpeting shutter mode.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=OpenShutter</remarks>
        public void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            ushort error = 0x00;

            // Controllers receive only the shutter mode.
            var cmdArgs = new object[] { mode };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.OpenShutter, blAsync));
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.OpenShutter, ref signed, ref error, new object[] { mode, blAsync }))
                DistributeCommand(CommandType.OpenShutter, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, error, blAsync));
        }

        /// <summary>
        /// Closes device shutters.
        /// </summary>
        /// <param name="mode">Dispensing or accpeting shutter mode.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>CommandExecutedEvent CommandType=CloseShutter</remarks>
        public void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            ushort error = 0x00;

            // Controllers receive only the shutter mode, as in OpenShutter.
            var cmdArgs = new object[] { mode };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.CloseShutter, blAsync));
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.CloseShutter, ref signed, ref error, new object[] { mode, blAsync }))
                DistributeCommand(CommandType.CloseShutter, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, error, blAsync));
        }

        /// <summary>
        /// Exercises device motor
        /// </summary>
        /// <param name="motorCode">Name of the motor</param>
        /// <param name="rotationDir">Rotation direction</param>
        /// <param name="duration">Duration in milliseconds</param>
        public void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration)
        {
            ushort error = 0x00;

            var cmdArgs = new object[] { motorCode, rotationDir, duration };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ExerciseMotor, false));
            var signed = new Dictionary<SupportedModel, int>();

            // Runs asynchronously only when the initialized models are exactly CR100; any other
            // model or combination runs synchronously. The failure event always reports async
            // false.
            if (IsReadyToExecuteCommand(CommandType.ExerciseMotor, ref signed, ref error, cmdArgs))
                DistributeCommand(CommandType.ExerciseMotor, signed, SelectedModel == SupportedModel.CR100, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseMotor, error, false));
        }

        /// <summary>
        /// Exercises device solenoid
        /// </summary>
        /// <param name="solenoidCode">Name of the solenoid</param>
        /// <param name="duration">Duration in milliseconds</param>
        public void ExerciseSolenoid(string solenoidCode, long duration)
        {
            ushort error = 0x00;

            var cmdArgs = new object[] { solenoidCode, duration };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ExerciseSolenoid, false));
            var signed = new Dictionary<SupportedModel, int>();

            // Asynchronous only when the initialized models are exactly CR100 or exactly V2Eagle;
            // otherwise synchronous.
            if (IsReadyToExecuteCommand(CommandType.ExerciseSolenoid, ref signed, ref error, cmdArgs))
                DistributeCommand(CommandType.ExerciseSolenoid, signed, SelectedModel == SupportedModel.CR100 || SelectedModel == SupportedModel.V2Eagle, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseSolenoid, error, false));
        }

        /// <summary>
        /// Collects debug log from the device.
        /// </summary>
        /// <param name="blPreserveFile">If true, device won't delete file after extracting debug info.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <remarks>Be careful when using this command. This command piles up a lot of logs on the devices and without proper logs archiving, device's hard drive remains full, so it is suggested to archive device's logs every time this command is used.</remarks>
        public byte[][] ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true)
        {
            byte[][] result = null;
            ushort error = 0x00;

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ExtractDeviceLog, blAsync));
            var signed = new Dictionary<SupportedModel, int>();

            // Controllers receive only the preserve flag; the readiness check also receives
            // blAsync.
            if (IsReadyToExecuteCommand(CommandType.ExtractDeviceLog, ref signed, ref error, new object[] { blPreserveFile, blAsync }))
                result = (byte[][])DistributeCommand(CommandType.ExtractDeviceLog, signed, blAsync, new object[] { blPreserveFile });
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractDeviceLog, error, blAsync));

            if (!blAsync) return result;

            return null;
        }

        /// <summary>
        /// Deletes the library's own log files and then asks the controllers to clear theirs,
        /// passing the log directory. The library part runs only when the logger is initialized;
        /// otherwise the controllers receive an empty directory string.
        /// </summary>
        public void ClearControllerLogs()
        {
            ushort error = 0x00;

            string strLogDirectory = string.Empty;
            if (logger != null && logger.Initialized)
            {
                strLogDirectory = Path.GetDirectoryName(logger.LogFilePath);
                // The logger is disposed before deletion, so its files are closed and can be
                // removed.
                logger.Dispose();
                logger = null;

                try
                {
                    if (Directory.Exists(strLogDirectory))
                    {
                        // Every file matching ControlLibLog*.dat is deleted; a file that cannot be
                        // deleted is skipped without stopping the others.
                        var logFiles = Directory.GetFiles(strLogDirectory, "ControlLibLog*.dat");
                        foreach (var file in logFiles)
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }
                }
                catch { }

                

                // A fresh logger is created after the deletion, and its first entry records the
                // ClearLogs command.
                if (logger == null) logger = new Logger();
                if (logger.Initialized == false) logger.InitializeLogger("ControlLibLog.dat", 4 * 1024 * 1024, 20);
                logger.LogData(new CLevelLogEntry(CommandType.ClearLogs, false));
            }

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.ClearLogs, ref signed, ref error, new object[] { strLogDirectory, false }))
                DistributeCommand(CommandType.ClearLogs, signed, false, new object[] { strLogDirectory });
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ClearLogs, error, false));
        }

        public void ArchiveControllerLogs(string strArchiveFileName)
        {
            ushort error = 0x00;

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.ArchiveLogs, false));
            // The log directory is taken from the logger's file path and passed to the controllers
            // together with the archive name; the command is always synchronous.
            string strLogDirectory = Path.GetDirectoryName(logger.LogFilePath);

            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.ArchiveLogs, ref signed, ref error, new object[] { strArchiveFileName, strLogDirectory, false }))
                DistributeCommand(CommandType.ArchiveLogs, signed, false, new object[] { strArchiveFileName, strLogDirectory});
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ArchiveLogs, error, false));
        }


        /// <summary>
        /// Mini Self Audit checks if device's values are the same as counted values, and replaces device's cash unit values with those read. It uses upward movement of notes from a cassette to escrow.
        /// </summary>
        /// <param name="pos">Cash unit position to be checked.</param>
        /// <param name="uiCount">Desired note count. If set to 0, device will count notes until it transports set count notes to escrow.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        public void MiniSelfAudit(CashUnitPosition pos, uint uiCount, bool blAsync = true)
        {
            ushort error = 0x00;

            // Controllers receive the position and the count; a count of 0 is passed on as it is.
            var cmdArgs = new object[] { pos, uiCount };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.MiniSelfAudit, blAsync));
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.MiniSelfAudit, ref signed, ref error, new object[] { pos, uiCount, blAsync }))
                DistributeCommand(CommandType.MiniSelfAudit, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, error, blAsync));
        }


        /// <summary>
        /// Full Self Audit checks if device's values are the same as counted values, and replaces device's cash unit values with those read. It works on all units except CashBoxes, Source and repeats operation until Source doesn't pick notes. Processed notes are transported to the destination.
        /// </summary>
        /// <param name="srcPos">Source position.</param>
        /// <param name="dstPos">Destination position.</param>
        /// <param name="uiCount">If set to 0, source will process notes until it's empty. Otherwise, it will process set number of notes.</param>
        /// <param name="blAsync">Forces command to execute asynchronously.</param>
        /// <param name="blCountNotesFromSrc">If true, notes are counted from source and then counted from destination. Otherwise, notes are counted from destination only.</param>
        public void SelfAudit(CashUnitPosition srcPos, CashUnitPosition dstPos, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {
            ushort error = 0x00;

            // Controllers receive source, destination, count and the count-from-source flag,
            // without blAsync.
            var cmdArgs = new object[] { srcPos, dstPos, uiCount, blCountNotesFromSrc };

            if (logger != null && logger.Initialized) logger.LogData(new CLevelLogEntry(CommandType.SelfAudit, blAsync));
            var signed = new Dictionary<SupportedModel, int>();

            if (IsReadyToExecuteCommand(CommandType.SelfAudit, ref signed, ref error, new object[] { srcPos, dstPos, uiCount, blAsync, blCountNotesFromSrc }))
                DistributeCommand(CommandType.SelfAudit, signed, blAsync, cmdArgs);
            else
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, error, blAsync));
        }

        /// <summary>
        /// Returns the actual device state.
        /// </summary>
        public DeviceState CurrentDevice
        {
            // Holds the last merged GetState result, or the default state until GetState has
            // completed once.
            get { return deviceState; }
        }

        /// <summary>
        /// Returns the maximum number of notes that our controler can deposit. Different controller have different behavior.
        /// </summary>
        public uint MaximumDepositNotes
        {
            get
            {
                uint maxNotes = 0;
                // Matches only when exactly one model is initialized. Any combination, such as
                // G60_SP together with CX25, or any model not listed, gives 0.
                switch (this.SelectedModel)
                {
                    case SupportedModel.G60_SP:
                    case SupportedModel.G60_DL:
                        maxNotes = 20;
                        break;
                    case SupportedModel.G600_SP:
                        maxNotes = 100;
                        break;
                    case SupportedModel.G750_SP:
                    case SupportedModel.G730_SP:
                        maxNotes = 200;
                        break;
                    case SupportedModel.GSR50_SP:
                    case SupportedModel.GSR50_DL:
                        maxNotes = 50;
                        break;
                    case SupportedModel.G960_SP:
                    case SupportedModel.G960_DL:
                        maxNotes = 250;
                        break;
                }
                return maxNotes;
            }
        }

        /// <summary>
        /// Returns the actual device cash units.
        /// </summary>
        public CashUnit[] CurrentCashUnits
        {
            get
            {
                // Returns the cached list from the last GetDeviceCashUnits or SetDeviceCashUnits
                // merge. Without one, it queries the devices synchronously, which also raises
                // CommandExecuted and fills the cache.
                if (cashUnitsGet != null)
                    return cashUnitsGet.ToArray();
                return GetDeviceCashUnits(false);
            }
        }

        /// <summary>
        /// Get list of currectly supported currencies
        /// </summary>
        public string[] SupportedCurrencies
        {
            get
            {
                // An empty Name means no state has been cached yet, so a synchronous GetState is
                // run first.
                if (string.IsNullOrEmpty(deviceState.Name))
                    deviceState = GetDeviceState(false);

                var supp = new List<string>();
                if (deviceState.SupportedCurrencies != null && deviceState.SupportedCurrencies.Length > 0)
                    supp = deviceState.SupportedCurrencies.Select(b => b.CurrencyCode).Distinct().ToList();
                return supp.ToArray();
            }
        }

        /// <summary>
        /// Get list of currencies supported by the device (all of those, not just the set)
        /// </summary>
        public Currency[] SupportedNotes
        {
            get
            {
                // Reads only the cached state and never queries the devices, so it is empty until
                // GetState has completed.
                var supp = new List<Currency>();
                if (deviceState.SupportedCurrencies != null && deviceState.SupportedCurrencies.Length > 0)
                    supp = deviceState.SupportedCurrencies.ToList();
                return supp.ToArray();
            }
        }


        /// <summary>
        /// Gets the last command error
        /// </summary>
        public uint CurrentError
        {
            get
            {
                // An error value of 32000 is reported as 0; every other value is returned as it
                // is.
                if (uiLastError != 32000)
                    return uiLastError;
                return 0;
            }
        }

        /// <summary>
        /// Gets list of currectly executing commands
        /// </summary>
        public CommandType CurrentCommand
        {
            get
            {
                // ORs together the asynchronous commands still tracked; synchronous commands do
                // not appear. If the collection changes during the loop, the exception is
                // swallowed and the value built so far is returned.
                var cmd = CommandType.None;
                try
                {
                    if (commandList != null && commandList.Count > 0)
                    {
                        foreach (var command in commandList.Keys)
                            cmd = cmd == CommandType.None ? command : cmd | command;
                    }
                }
                catch { }

                return cmd;
            }
        }

        /// <summary>
        /// Dispense destination for F53 SP - it can be Upper hopper or Pusher
        /// </summary>
        public DispenseDestination DispenseDestination
        {
            get
            {
                return dispenseDestination;
            }
            set
            {
                // Accepted only when the initialized models are exactly F56_F53_SP or exactly
                // G600_SP; in any other case the value is ignored without notice. When accepted,
                // it is pushed to every controller.
                if (this.SelectedModel == SupportedModel.F56_F53_SP || this.SelectedModel == SupportedModel.G600_SP)
                {
                    dispenseDestination = value;
                    foreach (var controller in controllerList.Values)
                        ((IDeviceController)controller).DispenseDestination = dispenseDestination;
                }
            }
        }

        /// <summary>
        /// Retract destination for G960 SP/DL - it can be Validator, Cashbox or Pusher
        /// </summary>
        public RetractDestination RetractDestination
        {
            get
            {
                return retractDestination;
            }
            set
            {
                // Accepted only when exactly G960_SP is initialized; otherwise the set is ignored
                // without notice and the getter keeps returning the old value.
                if (this.SelectedModel == SupportedModel.G960_SP)
                {
                    retractDestination = value;
                    foreach (var controller in controllerList.Values)
                        ((IDeviceController)controller).RetractDestination = retractDestination;
                }
            }
        }
        #endregion

        #region COMMANDS

        #region FIELDS

        /// <summary>
        /// Used for parsing void (t-level) commands
        /// </summary>
        private CommandType executingCommand = CommandType.None;
        /// <summary>
        /// Keyed by model in Init order; positions in this dictionary are the indexes stored in
        /// signed.
        /// </summary>
        private Dictionary<SupportedModel, DeviceControllerBase> controllerList;
        /// <summary>
        /// Receives synchronous CommandExecuted callbacks and is replaced by a new dictionary at
        /// the start of each synchronous distribution.
        /// </summary>
        private Dictionary<SupportedModel, CommandExecutedEventArgs> resultsList;
        /// <summary>
        /// Tracks asynchronous commands and the models still pending for each one.
        /// </summary>
        private ExecutingCommandDictionary commandList;
        private DispenseDestination dispenseDestination;
        private RetractDestination retractDestination;
        private Logger logger = null;
        /// <summary>
        /// Written by both GetState paths and read by CurrentDevice and the currency properties.
        /// </summary>
        private DeviceState deviceState = new DeviceState();
        /// <summary>
        /// Null until a cash-unit list has been merged; CurrentCashUnits then returns it without
        /// querying the devices.
        /// </summary>
        private List<CashUnit> cashUnitsGet;
        /// <summary>
        /// Running total of accepted notes across AcceptCash reports. It is cleared on finish, on
        /// rollback and on a failed rollback check.
        /// </summary>
        private List<NoteDenominationAmount> acceptedNotes;
        /// <summary>
        /// Set by AcceptCash and read by the merge code to tell collecting from finishing.
        /// </summary>
        private bool blFinishAcceptingCash;
        /// <summary>
        /// Set by CancelLastCommand and reset by each AcceptCash call.
        /// </summary>
        private bool blCancelling;
        /// <summary>
        /// Written from controller callbacks and error handlers, and read through CurrentError.
        /// </summary>
        private uint uiLastError;
        /// <summary>
        /// Null unless InitializeMessageQueue succeeded; it decides whether events are queued or
        /// raised directly.
        /// </summary>
        MessageQueue messageQueue = null;
        #endregion


        /// <summary>
        /// Removes the controller based on the model ID
        /// </summary>
        /// <param name="mdl"></param>
        private void RemoveController(SupportedModel mdl)
        {
            if (controllerList.ContainsKey(mdl))
            {
                controllerList[mdl].ExecuteCommand(CommandType.Disconnect, false, null);
                controllerList[mdl].Dispose();

                controllerList.Remove(mdl);
            }

            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ERROR_CONTROLLER_REMOVED, Resources.CANNOT_OPEN_CONNECTION, mdl, 0));
        }

        #region INVOKE EVENTS

        private void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
        {
            // The error is logged with the device and description whenever a logger exists, even
            // if it is not initialized.
            if (logger != null) logger.LogData(new CLevelLogEntry(e.Error, string.Format("{0}: {1}", e.Device, e.Description), e.Timestamp.Ticks));
            // Queueing and direct raising are exclusive: with a queue, subscribers of
            // ErrorOccurred are not called.
            if (messageQueue != null)
            {
                try
                {
                    messageQueue.Send(e);
                }
                catch
                {
                    // A failed send is tried once more; if that also fails, the exception goes to
                    // whoever raised the event.
                    messageQueue.Send(e);
                }
            }
            else   //direct
            {
                if (ErrorOccurred != null) ErrorOccurred(this, e);
            }
        }

        private void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            if (logger != null) logger.LogData(new CLevelLogEntry(e.CommandType, e.CashUnits, e.DeviceState, e.Notes, e.RefusedNotes, e.Error));
            // IsBusy turns false before subscribers run, so a handler may start a new synchronous
            // command.
            executingCommand = CommandType.None;

            if (messageQueue != null)
            {
                try
                {
                    messageQueue.Send(e);
                }
                catch
                {
                    messageQueue.Send(e);
                }
            }
            else   //direct
            {
                if (CommandExecuted != null) CommandExecuted(this, e);
            }

            // A successful Disconnect forgets every tracked command and closes the logger; Connect
            // re-initializes the logger later.
            if (e.CommandType == CommandType.Disconnect && e.Error == 0)
            {
                if (commandList != null) commandList.Clear();
                if (logger != null && logger.Initialized) logger.Dispose();
            }
        }

        private void InvokeInternalCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            // Internal results are neither logged nor queued; only IsBusy is reset before they are
            // delivered.
            executingCommand = CommandType.None;

            if (InternalCommandExecuted != null) InternalCommandExecuted(this, e);
        }

        private void InvokeUnitEvent(UnitEventArgs e)
        {
            // Unit events are logged by class and type before delivery.
            if (logger != null) logger.LogData(new CLevelLogEntry(e.Class, e.Type));
            if (messageQueue != null)
            {
                try
                {
                    messageQueue.Send(e);
                }
                catch
                {
                    // The retry behaves as in InvokeErrorOccurredEvent: a second failure goes to
                    // the caller.
                    messageQueue.Send(e);
                }
            }
            else   //direct
            {
                if (UnitEvent != null) UnitEvent(this, e);
            }
        }

        private void InvokeNoteProcessedEvent(NoteProcessedEventArgs e)
        {
            // Each processed note is logged before it is queued or raised directly.
            if (logger != null) logger.LogData(new CLevelLogEntry(e.Note));
            if (messageQueue != null)
            {
                try
                {
                    messageQueue.Send(e);
                }
                catch
                {
                    // The retry behaves as for the other events: a second failure goes to the
                    // caller.
                    messageQueue.Send(e);
                }
            }
            else   //direct
            {
                if (NoteProcessed != null) NoteProcessed(this, e);
            }
        }
        #endregion

        #endregion
    }
}
