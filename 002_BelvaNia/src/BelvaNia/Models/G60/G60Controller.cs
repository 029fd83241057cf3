/*
 * Adapts the shared XFS bill-recycler base class to the G60 model by deciding which commands may
 * run and by handling shutter commands itself. A caller asks CanExecuteCommand first. It reads the
 * shared state executingCommand, executingService, asyncExecution, the cached cash units and an
 * output-slot sensor, and returns readiness plus an optional error through its ref argument.
 * ExecuteCommand then sends OpenShutter and CloseShutter to this class's overrides and passes
 * every other command to the base implementation. The shutter overrides pick the CIM or CDM
 * service by mode, mark the command as executing, and report the outcome through the inherited
 * error and command-executed events.
 */
using Microsoft.Win32.SafeHandles;
using BelvaNia.Models;
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Uses inherited members for device services, cached state and events; this class adds the G60
    /// readiness rules and the shutter routing on top of them.
    /// </summary>
    class G60Controller : BillRecyclerXFSBase
    {
        /// <summary>
        /// Passes the G60 model identifier to the inherited Init right after the base constructor
        /// has run.
        /// </summary>
        public G60Controller(): base()
        {
            this.Init(SupportedModel.G60_SP);
        }
        
        /// <summary>
        /// Returns true when cmdType may start now and writes any blocking reason to eoa. The
        /// result can be false while eoa is null, for example when a command is not listed for the
        /// current connection state or an argument flag declines. Most cases pair a fixed error
        /// code with a resource message, and many check the output slot before the busy state.
        /// </summary>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // Starts as not ready, so any command without a case below returns false.
            bool blCommandReady = false;
            ErrorOccurredEventArgs oErrorToReturn = null;
            // When disconnected only Connect and the two log commands are allowed; every other
            // command returns false with no error.
            if (this.IsConnected)
            {
                switch (cmdType) {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        // Disconnect and Reconnect are refused with code 1026 if another command
                        // is running (CTRL_BUSY) or, when idle, if notes are still in the output
                        // slot (OUTPUT_BUSY). Here the busy check comes first, the reverse of the
                        // EmptyUnit pattern.
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? (this.OutputSlotHasNotes() ? new ErrorOccurredEventArgs((ushort)1026, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0) : null) : new ErrorOccurredEventArgs((ushort)1026, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.DispenseCash:
                        // When Utilities.HasBills reports no bill arguments, no checks run and the
                        // command is simply not ready.
                        bool hasArgs = Utilities.HasBills(cmdArgs);
                        if (hasArgs) {
                            oErrorToReturn = (this.executingCommand == CommandType.None) ? (this.OutputSlotHasNotes() ? new ErrorOccurredEventArgs((ushort)1031, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0) : null) : new ErrorOccurredEventArgs((ushort)1031, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                            // The stock and item-limit checks only apply when the first argument
                            // is exactly a NoteDenominationAmount array; any other argument type
                            // passes on the output-slot and busy checks alone.
                            if (oErrorToReturn == null && cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[]))) {
                                // Cash units are fetched from both services only when the cache is
                                // null or empty. A filled cache is reused as it is.
                                if (this.cashUnitsGet == null || this.cashUnitsGet.Count == 0) {
                                    this.ServiceGetCashUnitsCDM();
                                    this.ServiceGetCashUnitsCIM();
                                }
                                // The third argument must be a bool. When it is true, units whose
                                // capacity status is Empty are also left out.
                                bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                // A unit counts as dispensable when it holds notes, has OK status
                                // and is in Dispense or Recycle mode.
                                List<CashUnit> lstDispensable = this.cashUnitsGet.Where(g => g.Count > 0 && g.Status == CashUnitStatus.OK && (g.Mode == CashUnitMode.Dispense || g.Mode == CashUnitMode.Recycle) && (!blExcludeLowAndEmpty || g.Capacity != CashUnitCapacityStatus.Empty)).ToList<CashUnit>();
                                // Only bill entries, with CashType Bill or None, are checked;
                                // entries of other cash types are ignored here.
                                foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.None)) {
                                    // Stock is summed over all dispensable units with the same
                                    // currency code and denomination. For example, units holding 3
                                    // and 1 notes give 4, so a request for 5 fails with 768, and
                                    // the loop stops at the first shortfall.
                                    if (lstDispensable.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count) < (long)nda.Amount) {
                                        oErrorToReturn = new ErrorOccurredEventArgs((ushort)768, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT, 0);
                                        break;
                                    }
                                }
                                // The note total across all bill entries may not exceed
                                // wMaxDispenseItems. With a limit of 40, amounts of 30 and 15 sum
                                // to 45 and fail with 1081. This check runs only if every
                                // denomination had enough stock.
                                if (oErrorToReturn == null && ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.None).Sum(n => n.Amount) > Convert.ToInt64(this.pelverexSettings.wMaxDispenseItems)) {
                                    oErrorToReturn = new ErrorOccurredEventArgs((ushort)1081, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT, 0);
                                }
                            }
                        }
                        // Readiness needs bill arguments and no error from any of the checks
                        // above.
                        blCommandReady = hasArgs && oErrorToReturn == null;
                        break;
                    case CommandType.AcceptCash:
                        // Notes in the output slot block AcceptCash before the executing command
                        // is even looked at.
                        if (this.OutputSlotHasNotes()) oErrorToReturn = new ErrorOccurredEventArgs((ushort)1034, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0);
                        else
                            switch (this.executingCommand)
                            {
                                case CommandType.None:
                                    // With nothing running, the first argument decides. When it is
                                    // true, the command is ready only if the CIM cash-in status
                                    // has wStatus equal to 2; when it is false, the command is
                                    // always ready.
                                    bool blCanBeAborted = (bool)cmdArgs[0];
                                    WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS oCIMAcceptStatus = ExtractCIMAcceptCashStatus();
                                    // A false result here sets no error.
                                    blCommandReady = (blCanBeAborted) ? (oCIMAcceptStatus.wStatus == 2) : true;
                                    break;
                                case CommandType.AcceptCash:
                                    // While an AcceptCash is already running, a synchronous run
                                    // rejects a new one as INVALID_STATE. An asynchronous run is
                                    // ready only if the first argument is true, and otherwise
                                    // returns false without an error.
                                    if (!this.asyncExecution) oErrorToReturn = new ErrorOccurredEventArgs((ushort)1034, BelvaNia.Properties.Resources.INVALID_STATE, 0);
                                    else blCommandReady = (bool)cmdArgs[0];
                                    break;
                                default:
                                    oErrorToReturn = new ErrorOccurredEventArgs((ushort)1034, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                    break;
                            }
                        break;
                    case CommandType.RollbackAcceptCash:
                        if (this.OutputSlotHasNotes()) oErrorToReturn = new ErrorOccurredEventArgs((ushort)1041, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0);
                        else
                            switch (this.executingCommand)
                            {
                                case CommandType.None:
                                    // With nothing running, a rollback needs the same cash-in
                                    // wStatus of 2 that AcceptCash checks; any other value gives
                                    // UNIT_STATE.
                                    oErrorToReturn = (ExtractCIMAcceptCashStatus().wStatus == 2) ? null : (new ErrorOccurredEventArgs((ushort)1041, BelvaNia.Properties.Resources.UNIT_STATE, 0));
                                    break;
                                case CommandType.AcceptCash:
                                    // A rollback is allowed during an AcceptCash only when that
                                    // accept runs asynchronously.
                                    oErrorToReturn = (this.asyncExecution) ? null : (new ErrorOccurredEventArgs((ushort)1041, BelvaNia.Properties.Resources.INVALID_STATE, 0));
                                    break;
                                default:
                                    oErrorToReturn = new ErrorOccurredEventArgs((ushort)1041, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                    break;
                            }
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.ExtractTransactions:
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1039, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.EmptyUnit:
                        // EmptyUnit, RefillUnit and ResetUnit share one pattern: the output slot
                        // is checked first, then the busy state, each case with its own code.
                        oErrorToReturn = (this.OutputSlotHasNotes()) ? new ErrorOccurredEventArgs((ushort)1036, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0): ((this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1036, BelvaNia.Properties.Resources.CTRL_BUSY, 0));
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.RefillUnit:
                        oErrorToReturn = (this.OutputSlotHasNotes()) ? new ErrorOccurredEventArgs((ushort)1037, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0) : ((this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1037, BelvaNia.Properties.Resources.CTRL_BUSY, 0));
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.ResetUnit:
                        oErrorToReturn = (this.OutputSlotHasNotes()) ? new ErrorOccurredEventArgs((ushort)1030, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0) : ((this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1030, BelvaNia.Properties.Resources.CTRL_BUSY, 0));
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.SetDeviceCashUnits:
                        // Reuses the hasArgs variable declared in the dispense case. Without bill
                        // arguments no error is set and readiness is false.
                        hasArgs = Utilities.HasBills(cmdArgs);
                        if (hasArgs) oErrorToReturn = (this.OutputSlotHasNotes()) ? new ErrorOccurredEventArgs((ushort)1029, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0) : ((this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1029, BelvaNia.Properties.Resources.CTRL_BUSY, 0));
                        blCommandReady = hasArgs && oErrorToReturn == null;
                        break;
                    case CommandType.SetAcceptedNotes:
                        if (this.OutputSlotHasNotes()) oErrorToReturn = new ErrorOccurredEventArgs((ushort)1042, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0);
                        else
                            switch (this.executingCommand)
                            {
                                case CommandType.None:
                                    // The first argument must be a Currency array, and each entry
                                    // is matched by NoteID against the known bankNotes list.
                                    Currency[] nc = (Currency[])cmdArgs[0];

                                    List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE> lstToAccept = new List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE>();

                                    foreach (Currency note in nc)
                                    {
                                        // A note with no match yields the default entry, whose
                                        // usNoteID of 0 counts as not found and is skipped.
                                        WFSImplementation.WFSCIM.WFSCIMNOTETYPE bill = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                        if (bill.usNoteID != 0)
                                            lstToAccept.Add(bill);
                                    }

                                    // NOTE_ID_ERROR is set only when none of the requested IDs
                                    // match. A list in which some IDs match passes.
                                    if (lstToAccept.Count == 0)
                                    {
                                        oErrorToReturn = new ErrorOccurredEventArgs((ushort)1042, BelvaNia.Properties.Resources.NOTE_ID_ERROR, 0);
                                    }

                                    break;
                                default:
                                    oErrorToReturn = new ErrorOccurredEventArgs((ushort)1042, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                    break;
                            }
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.CancelLastCommand:
                        // Cancelling needs a nonzero executingService; when it is 0, CANCEL_ERROR
                        // is set.
                        oErrorToReturn = (this.executingService != 0) ? null : new ErrorOccurredEventArgs((ushort)1038, BelvaNia.Properties.Resources.CANCEL_ERROR, 0);
                        // Readiness also needs a running command. An active service with
                        // executingCommand None returns false with a null error.
                        blCommandReady = oErrorToReturn == null && this.executingCommand != CommandType.None;
                        break;
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                    case CommandType.GetState:
                        // These queries are always ready while connected, even while another
                        // command is running.
                        blCommandReady = true;
                        break;
                    case CommandType.GetP6NoteImages:
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1063, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.ScanMedia:
                        if (this.OutputSlotHasNotes())
                            oErrorToReturn = new ErrorOccurredEventArgs((ushort)1035, BelvaNia.Properties.Resources.OUTPUT_BUSY, 0);
                        else if (this.executingCommand == CommandType.None)
                        {
                            string one = (string)cmdArgs[0];
                            if (one != null && !one.Trim().Equals(string.Empty))
                            {
                                DirectoryInfo dirLocation = new DirectoryInfo(one);
                                oErrorToReturn = (dirLocation.Exists && (dirLocation.Attributes & FileAttributes.Hidden) == 0 && (dirLocation.Attributes & FileAttributes.System) == 0) ? null : (new ErrorOccurredEventArgs((ushort)1035, BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR, 0));
                            }
                            else
                                oErrorToReturn = new ErrorOccurredEventArgs((ushort)1035, BelvaNia.Properties.Resources.FILE_EMPTY_ERROR, 0);
                        }
                        else
                            oErrorToReturn = new ErrorOccurredEventArgs((ushort)1035, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.RetractCash:
                        // RetractCash and PresentCash skip the output-slot check and only require
                        // that no command is running.
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1079, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.PresentCash:
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1080, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.GetNoteSignature:
                        // Uses error code 1063, the same code as GetP6NoteImages.
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1063, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.OpenShutter:
                        // Shutter commands only check whether a command is running, not the output
                        // slot.
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1046, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.CloseShutter:
                        oErrorToReturn = (this.executingCommand == CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)1047, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                        blCommandReady = oErrorToReturn == null;
                        break;
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        // Log maintenance is allowed whether the device is connected or not, as
                        // the disconnected branch below shows.
                        blCommandReady = true;
                        break;
                }
            }
            else
            {
                switch (cmdType)
                {
                    case CommandType.Connect:
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        blCommandReady = true;
                        break;
                }
            }
            // eoa is assigned on every path, so an error value passed in by the caller is always
            // replaced.
            eoa = oErrorToReturn;
            return blCommandReady;
        }

        /// <summary>
        /// Shutter commands expect a ShutterMode as the first argument and return null. All other
        /// commands return whatever the base ExecuteCommand returns.
        /// </summary>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            object resultToReturn = null;
            switch (cmdType)
            {
                case CommandType.OpenShutter:
                    this.OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;
                case CommandType.CloseShutter:
                    this.CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;
                default:
                    resultToReturn = base.ExecuteCommand(cmdType, blAsync, cmdArgs);
                    break;
            }
            return resultToReturn;
        }

        /// <summary>
        /// Opens the shutter through the CIM service in AcceptDev mode and through the CDM service
        /// in any other mode. A busy controller and a zero service handle are both thrown as
        /// exceptions with the CTRL_BUSY message, so either failure is reported through the catch
        /// block with code 1046.
        /// </summary>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                // Refuses to start while any command is marked as executing.
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else if (mode == ShutterMode.AcceptDev)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        // The command is marked as executing, and the service and request ids are
                        // cleared, before the service call. From here on CanExecuteCommand sees
                        // the controller as busy.
                        executingCommand = CommandType.OpenShutter;
                        executingService = 0;
                        executingRequest = 0;

                        // In async mode this method raises no completion event itself.
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(true);
                            // The synchronous path raises CommandExecuted at once with
                            // usLastError. That value was reset to 0 above, so it stays 0 unless
                            // the service call changed it.
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                                                                                                                                (uint)usLastError,
                                                                                                                                (Boolean)blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    // Every mode other than AcceptDev, including the default Dispense, uses the
                    // CDM handle.
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = 0;

                        executingCommand = CommandType.OpenShutter;
                        executingService = 0;
                        executingRequest = 0;

                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCDM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(true);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                                                                                                                                (uint)usLastError,
                                                                                                                                (Boolean)blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception err)
            {
                // Failures are reported twice: first an ErrorOccurred event with the exception
                // text, then a CommandExecuted event carrying code 1046. Listeners that wait for
                // completion are therefore notified as well.
                usLastError = 1046;
                strLastError = err.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError,
                                                                                                                            strLastError,
                                                                                                                            0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                                                                                                                            (uint)usLastError,
                                                                                                                            blAsync));
            }
        }

        /// <summary>
        /// Mirrors OpenShutter, but passes false to the same service calls, marks CloseShutter as
        /// the executing command and uses 1047 as the failure code.
        /// </summary>
        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {

                // The busy check comes before the mode choice, so a running command blocks both
                // the CIM and CDM paths.
                if (executingCommand != CommandType.None)
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                else if (mode == ShutterMode.AcceptDev)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        usLastError = 0;

                        executingCommand = CommandType.CloseShutter;
                        executingService = 0;
                        executingRequest = 0;

                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(false);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                                                                                                                                (uint)usLastError,
                                                                                                                                (Boolean)blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = 0;

                        executingCommand = CommandType.CloseShutter;
                        executingService = 0;
                        executingRequest = 0;

                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCDM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(false);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                                                                                                                                (uint)usLastError,
                                                                                                                                (Boolean)blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception err)
            {
                // Both events report the failure under 1047, the same code CanExecuteCommand uses
                // when CloseShutter is refused as busy.
                usLastError = 1047;
                strLastError = err.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError,
                                                                                                                                strLastError,
                                                                                                                                0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                                                                                                                                (uint)usLastError,
                                                                                                                                blAsync));
            }
        }

        #region UTILITIES SECTION
        /// <summary>
        /// Checks if there are notes in the output slot
        /// </summary>
        /// <returns>returns bool indicating if there are notes in the output slot.</returns>
        private bool OutputSlotHasNotes()
        {
            // The result comes wholly from the inherited sensor query with these two fixed
            // arguments. Every OUTPUT_BUSY check in CanExecuteCommand goes through this method.
            return this.SensorIsBlocked((ushort)3, (ushort)32);
        }
        #endregion
    }

}
