#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvaNia.Properties;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;

#endregion

namespace BelvaNia.Models.G600
{
    /// <summary>
    ///     A <see cref="BelvaNia.ICashDevice" /> based on <seealso cref="BillRecyclerXFSBase" />.
    /// </summary>
    /// <seealso cref="BelvaNia.ICashDevice" />
    /// <seealso cref="BillRecyclerXFSBase" />
    internal class G600Controller : BillRecyclerXFSBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="G600Controller" /> class.
        /// </summary>
        public G600Controller()
        {
            Init(SupportedModel.G600_SP);
        }

        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa,
            object[] cmdArgs = null)
        {
            bool ret = false;
            ErrorOccurredEventArgs error = null;

            if (IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.CtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.DispenseCash:
                        if (Utilities.HasBills(cmdArgs))
                        {
                            if (executingCommand != CommandType.NONE)
                            {
                                error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.DispCtrlBusy,
                                    Resources.CTRL_BUSY);
                            }
                            else if (cmdArgs[0].GetType().Equals(typeof (NoteDenominationAmount[])))
                            {
                                bool blExcludeLowAndEmpty = (bool) cmdArgs[2];

                                if ((cashUnitsGet == null) || (cashUnitsGet.Count == 0))
                                {
                                    ServiceGetCashUnitsCDM();
                                    ServiceGetCashUnitsCIM();
                                }
                                List<CashUnit> cactiveUnits = cashUnitsGet.Where(g =>
                                    (g.Count > 0) && (g.Status == CashUnitStatus.Ok) &&
                                    ((g.Mode == CashUnitMode.Dispense) || (g.Mode == CashUnitMode.Recycle)) &&
                                    (!blExcludeLowAndEmpty || (g.Capacity != CashUnitCapacityStatus.Empty))).ToList();
                                foreach (
                                    NoteDenominationAmount nda in
                                        ((NoteDenominationAmount[]) cmdArgs[0]).Where(
                                            s =>
                                                (s.CashType == ControllerDeviceType.Bill) ||
                                                (s.CashType == ControllerDeviceType.None)))
                                {
                                    if (
                                        cactiveUnits.Where(
                                            g =>
                                                g.Currency.CurrencyCode.Equals(nda.Currency) &&
                                                g.Currency.Denomination.Equals(nda.Denomination))
                                            .Sum(g => (long) g.Count) < nda.Amount)
                                    {
                                        error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.DispInvalidState,
                                            Resources.CANOT_DISPENSE_AMOUNT);
                                        break;
                                    }
                                }

                                if (error == null)
                                {
                                    if (((NoteDenominationAmount[]) cmdArgs[0]).Where(
                                        s =>
                                            (s.CashType == ControllerDeviceType.Bill) ||
                                            (s.CashType == ControllerDeviceType.None)).Sum(n => (long) n.Amount) >
                                        Convert.ToInt64(pelverexSettings.wMaxDispenseItems))
                                    {
                                        error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.DispiCashMaxDisp,
                                            Resources.CANOT_DISPENSE_AMOUNT);
                                    }
                                }
                            }
                        }
                        ret = (Utilities.HasBills(cmdArgs)) && (error == null);
                        break;
                    case CommandType.AcceptCash:
                        switch (executingCommand)
                        {
                            case CommandType.NONE:
                                bool blAsync = (bool) cmdArgs[0];
                                WFSCIMCASHINSTATUS qci = ExtractCIMAcceptCashStatus();
                                ret = blAsync ? qci.wStatus == 2 : true;
                                break;
                            case CommandType.AcceptCash:
                                if (!asyncExecution)
                                {
                                    error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.AccInvalidState,
                                        Resources.INVALID_STATE);
                                    break;
                                }
                                ret = (bool) cmdArgs[0];
                                break;
                            default:
                                error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.AccInvalidState,
                                    Resources.CTRL_BUSY);
                                break;
                        }
                        break;
                    case CommandType.RollbackAcceptCash:
                        switch (executingCommand)
                        {
                            case CommandType.NONE:
                                if (ExtractCIMAcceptCashStatus().wStatus != 2)
                                {
                                    error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.AccInvalidUnitState,
                                        Resources.UNIT_STATE);
                                }
                                break;
                            case CommandType.AcceptCash:
                                if (!asyncExecution)
                                {
                                    error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.AccInvalidState,
                                        Resources.INVALID_STATE);
                                }
                                break;
                            default:
                                error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.AccInvalidUnitState,
                                    Resources.CTRL_BUSY);
                                break;
                        }
                        ret = error == null;
                        break;
                    case CommandType.RejectCash:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.RejectCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.RetractCash:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.RetractCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.PresentCash:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.PresentCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.ScanMedia:
                        if (executingCommand == CommandType.NONE)
                        {
                            string path = (string) cmdArgs[0];
                            if (!String.IsNullOrWhiteSpace(path))
                            {
                                var di = new DirectoryInfo(path);
                                error = (di.Exists) && ((di.Attributes & FileAttributes.Hidden) == 0) &&
                                        ((di.Attributes & FileAttributes.System) == 0)
                                    ? null
                                    : new ErrorOccurredEventArgs((ushort) ErrorCodeType.MediaFolderExistError,
                                        Resources.FOLDER_EXIST_ERROR);
                            }
                            else
                            {
                                error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.MediaFolderExistError,
                                    Resources.FILE_EMPTY_ERROR);
                            }

                        }
                        else
                        {
                            error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.MediaFolderExistError,
                                Resources.CTRL_BUSY);
                        }

                        ret = error == null;
                        break;
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetState:
                    case CommandType.GetIOPort:
                        ret = true;
                        break;
                    case CommandType.GetP6NoteImages:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.GetP6CtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.ExtractTransactions:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.ExtractCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.EmptyUnit:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.EmptyCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.RefillUnit:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.RefillCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.ResetUnit:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.ResetCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.SetDeviceCashUnits:
                        ret = Utilities.HasBills(cmdArgs);
                        if (ret && (executingCommand != CommandType.NONE))
                        {
                            error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.SetCashUnitsCtrlBusy,
                                Resources.CTRL_BUSY);
                        }
                        ret = ret && (error == null);
                        break;
                    case CommandType.SetAcceptedNotes:
                        if (executingCommand != CommandType.NONE)
                        {
                            error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.SetNotesCtrlBusy,
                                Resources.CTRL_BUSY);
                        }
                        else
                        {
                            var notes = (Currency[]) cmdArgs[0];
                            var listusNoteID = new List<WFSCIMNOTETYPE>();
                            foreach (Currency note in notes)
                            {
                                WFSCIMNOTETYPE wcn = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                if (wcn.usNoteID != default(int))
                                    listusNoteID.Add(wcn);
                            }
                            if (listusNoteID.Count == 0)
                            {
                                error = new ErrorOccurredEventArgs((ushort) ErrorCodeType.SetNotesCtrlBusy,
                                    Resources.NOTE_ID_ERROR);
                            }
                        }
                        ret = error == null;
                        break;
                    case CommandType.CancelLastCommand:
                        error = executingService == (int) TermSubTypes.None
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.CancelCtrlBusy,
                                Resources.CANCEL_ERROR)
                            : null;
                        ret = (error == null) && (executingCommand != CommandType.NONE);
                        break;
                    case CommandType.OpenShutter:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.OpenShutterCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.CloseShutter:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.CloseShutterCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.MiniSelfAudit:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.MiniSelfAuditCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.SelfAudit:
                        error = executingCommand != CommandType.NONE
                            ? new ErrorOccurredEventArgs((ushort) ErrorCodeType.MiniSelfAuditCtrlBusy,
                                Resources.CTRL_BUSY)
                            : null;
                        ret = error == null;
                        break;
                    case CommandType.GetBVSerialNumber:
                        break;
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        ret = true;
                        break;
                    default:
                        break;
                }
            } else if (cmdType == CommandType.Connect || cmdType == CommandType.ArchiveLogs || cmdType == CommandType.ClearLogs)
            {
                ret = true;
            }
            eoa = error;
            return ret;
        }

        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true,
            object[] cmdArgs = null)
        {
            object ret = null;
            switch (cmdType)
            {
                case CommandType.OpenShutter:
                    OpenShutter((ShutterMode) cmdArgs[0], blAsync);
                    break;
                case CommandType.CloseShutter:
                    CloseShutter((ShutterMode) cmdArgs[0], blAsync);
                    break;
                case CommandType.RejectCash:
                    RejectCash((bool) blAsync);
                    break;
                default:
                    ret = base.ExecuteCommand(cmdType, blAsync, cmdArgs);
                    break;
            }
            return ret;
        }

        public override DispenseDestination DispenseDestination
        {
            get { return dispenseDestination; }
            set { dispenseDestination = value; }
        }

        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.NONE)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if (mode == ShutterMode.Accept)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.OpenShutter;
                        executingService = (int) TermSubTypes.None;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(true);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                                (uint) usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.OpenShutter;
                        executingService = (int) TermSubTypes.None;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCDM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(true);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                                (uint) usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = (ushort) ErrorCodeType.OpenShutterCtrlBusy;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter,
                    (uint) usLastError, blAsync));
            }
        }

        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.NONE)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if (mode == ShutterMode.Accept)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.CloseShutter;
                        executingService = (int) TermSubTypes.None;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(false);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                                (uint) usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.CloseShutter;
                        executingService = (int) TermSubTypes.None;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCDM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(false);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                                (uint) usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = (ushort) ErrorCodeType.CloseShutterCtrlBusy;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter,
                    (uint) usLastError, blAsync));
            }
        }
    }
}
