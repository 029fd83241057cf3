/*
 * Decides whether a cash-handling command may run on a G730 bill recycler and runs the few
 * commands this class handles itself, passing the rest to the base class. A caller is expected to
 * ask CanExecuteCommand first. It returns true or false and, through the ref argument, an error
 * record that stays null when nothing was found wrong. ExecuteCommand then handles the shutter and
 * reject commands directly, and every other command goes to BillRecyclerXFSBase. The shutter
 * methods use the shared executingCommand field as a busy flag. They pick the CIM or the CDM
 * session handle by shutter mode, and report the outcome through the CommandExecuted event and, on
 * failure, the ErrorOccurred event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WFSCIMNOTETYPE = WFSImplementation.WFSCIM.WFSCIMNOTETYPE;
using WFSCIMCASHINSTATUS = WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS;

namespace BelvaNia.Models
{
    namespace G730
    {
        /// <summary>
        /// Controller for the G730 model that builds on the XFS bill recycler base and overrides
        /// command validation and the shutter commands.
        /// </summary>
        internal class G730Controller : BillRecyclerXFSBase
        {
            #region Constructor
            public G730Controller()
            {
                // Registers the model variant with the base class before any command is checked or
                // run.
                Init(SupportedModel.G730_SP);
            }
            #endregion

            #region Command Controller
            /// <summary>
            /// Only checks whether a command may run and does not start anything. The ref eoa
            /// argument is overwritten on every call, with null when no error was built. A false
            /// result with a null eoa means the command is not allowed here but no reason was
            /// recorded.
            /// </summary>
            public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
            {
                // Stays false unless a case sets it, so any command type that is not listed is
                // refused.
                bool blResult = false;
                // Collects the first error found. Most cases derive their result from whether this
                // is still null.
                ErrorOccurredEventArgs eeoa = null;

                // Without a connection, only the few commands in the else branch below are
                // allowed.
                if (this.IsConnected)
                {
                    switch (cmdType)
                    {
                        // Read-only queries are always allowed while connected, even if another
                        // command is still running.
                        case CommandType.GetDeviceCashUnits:
                        case CommandType.GetState:
                        case CommandType.GetIOPort:
                            blResult = true;
                            break;
                        case CommandType.ArchiveLogs:
                        case CommandType.ClearLogs:
                            blResult = true;
                            break;
                        case CommandType.Reconnect:
                        case CommandType.Disconnect:
                            // A reconnect or disconnect is refused while any command other than
                            // Idle is running.
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1026, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.SetDeviceCashUnits:
                            // Without bills in the arguments, the result is false and no error is
                            // reported. With bills, the command is still refused while another
                            // command is running.
                            if (Utilities.HasBills(cmdArgs) && this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1029, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = Utilities.HasBills(cmdArgs) && eeoa == null ? true : false;
                            break;
                        case CommandType.DispenseCash:
                            // 01 - Verificando se os parâmetros de entrada foram preenchidos
                            if (Utilities.HasBills(cmdArgs))
                            {
                                // 02 - Verificando se tem comando pendente
                                if (this.executingCommand != CommandType.Idle)
                                    eeoa = new ErrorOccurredEventArgs((UInt16)1031, Properties.Resources.CTRL_BUSY, 0L);
                                else
                                {
                                    // 03 - Verificando se os parâmetros de entrada > seridor
                                    if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                                    {
                                        // 04 - Verificando se os parâmatros de entrada > gaveta 
                                        if (this.cashUnitsGet == null || this.cashUnitsGet.Count == 0)
                                        {
                                            // The check below needs the cash unit list, so an
                                            // empty list is filled from the dispenser (CDM) and
                                            // then the acceptor (CIM) before filtering.
                                            this.ServiceGetCashUnitsCDM();
                                            this.ServiceGetCashUnitsCIM();
                                        }

                                        // The third argument must be a bool. When it is true,
                                        // units whose capacity status is Empty are also excluded.
                                        bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                        // Only units that can pay out are kept: those with a
                                        // non-zero count, Ok status, and Dispense or Recycle mode.
                                        List<CashUnit> cu = this.cashUnitsGet.Where(g => g.Count != 0 && g.Status == CashUnitStatus.Ok && (g.Mode == CashUnitMode.Dispense || g.Mode == CashUnitMode.Recycle) && (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true)).ToList();

                                        // Only Bill entries and entries with no cash type set are
                                        // checked. Coin entries are ignored by both checks below.
                                        if (((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.NotSet).Count() > 0)
                                        {
                                            foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.NotSet))
                                            {
                                                // Sums the counts of all usable units with the
                                                // requested currency code and denomination. For
                                                // example, units holding 3 and 1 notes of the
                                                // requested note give 4, so a request for 5 fails
                                                // and the loop stops at that first shortfall.
                                                if ((long)cu.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count) < nda.Amount)
                                                {
                                                    eeoa = new ErrorOccurredEventArgs((UInt16)768, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT, 0L);
                                                    break;
                                                }
                                            }
                                        }

                                        // The total-items limit is checked only when every
                                        // denomination can be covered.
                                        if (eeoa == null)
                                        {
                                            // Adds the amounts of all bill entries in the request
                                            // and compares the total with the configured maximum
                                            // number of items per dispense. For example, amounts
                                            // 30 and 20 give 50, which is refused if the limit is
                                            // 40.
                                            if (((NoteDenominationAmount[])cmdArgs[0]).Where(n => n.CashType == ControllerDeviceType.Bill || n.CashType == ControllerDeviceType.NotSet).Sum(n => (long)n.Amount) > Convert.ToInt64(pelverexSettings.wMaxDispenseItems))
                                                eeoa = new ErrorOccurredEventArgs((UInt16)1081, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT, 0L);
                                        }
                                    }
                                }
                            }

                            // If the first argument is not a NoteDenominationAmount array, neither
                            // stock check runs, and the result depends only on HasBills and the
                            // busy check.
                            blResult = Utilities.HasBills(cmdArgs) && eeoa == null ? true : false;
                            break;
                        case CommandType.AcceptCash:
                            // only one command can be executed at a time
                            switch (this.executingCommand)
                            {
                                case CommandType.Idle:
                                    // The first argument is a bool start flag. When it is true,
                                    // the acceptor's cash-in status must equal 2 for the command
                                    // to be allowed. When it is false, the command is allowed with
                                    // no status check.
                                    bool blStart = (bool)cmdArgs[0];
                                    WFSCIMCASHINSTATUS cashInStatus = ExtractCIMAcceptCashStatus();
                                    blResult = blStart ? cashInStatus.wStatus == 2 : true;
                                    break;
                                case CommandType.AcceptCash:
                                    // A second AcceptCash while one is already running is allowed
                                    // only when the running one is asynchronous, and then only if
                                    // the start flag is true. In the synchronous case an
                                    // invalid-state error is set and the result stays false.
                                    if (!this.asyncExecution)
                                        eeoa = new ErrorOccurredEventArgs((UInt16)1034, BelvaNia.Properties.Resources.INVALID_STATE, 0L);
                                    else
                                        blResult = (bool)cmdArgs[0];
                                    break;
                                default:
                                    // Any other running command makes the device busy. blResult is
                                    // left false.
                                    eeoa = new ErrorOccurredEventArgs((UInt16)1034, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                                    break;
                            }
                            break;
                        case CommandType.RollbackAcceptCash:
                            switch (this.executingCommand)
                            {
                                case CommandType.Idle:
                                    // When idle, a rollback requires the acceptor's cash-in status
                                    // to be 2, the same value an AcceptCash start requires.
                                    if (ExtractCIMAcceptCashStatus().wStatus != 2)
                                        eeoa = new ErrorOccurredEventArgs((UInt16)1041, BelvaNia.Properties.Resources.UNIT_STATE, 0L);
                                    break;
                                case CommandType.AcceptCash:
                                    // A rollback during a running AcceptCash is allowed only when
                                    // that AcceptCash is asynchronous.
                                    if (!this.asyncExecution)
                                        eeoa = new ErrorOccurredEventArgs((UInt16)1034, BelvaNia.Properties.Resources.INVALID_STATE, 0L);
                                    break;
                                default:
                                    eeoa = new ErrorOccurredEventArgs((UInt16)1041, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                                    break;
                            }

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.RejectCash:
                            // RejectCash, RetractCash and PresentCash each refuse only while
                            // another command runs, and each uses its own error code.
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1087, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.RetractCash:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1079, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.PresentCash:
                            if(this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1080, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.ScanMedia:
                            // The first argument is the target folder path. The checks run in
                            // order: busy, then empty or whitespace path, then folder state.
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1035, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            else if (((String)cmdArgs[0]) == null || string.IsNullOrWhiteSpace((String)cmdArgs[0]))
                                eeoa = new ErrorOccurredEventArgs((UInt16)1035, BelvaNia.Properties.Resources.FILE_EMPTY_ERROR, 0L);
                            else
                            {
                                // The folder must exist and must have neither the System nor the
                                // Hidden attribute. Otherwise a folder error is returned.
                                DirectoryInfo di = new DirectoryInfo((String)cmdArgs[0]);
                                if (!(di.Exists && (di.Attributes & FileAttributes.System) != FileAttributes.System && 
                                    (di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden))
                                    eeoa = new ErrorOccurredEventArgs((UInt16)1035, BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR, 0L);
                            }

                            blResult = eeoa == null ? true : false;
                            break;
                        // Each of the commands from here to ResetUnit has only a busy check, with
                        // a separate error code for each command.
                        case CommandType.GetP6NoteImages:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1063, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.ExtractTransactions:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1039, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.EmptyUnit:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1036, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.RefillUnit:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1037, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.ResetUnit:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1030, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.SetAcceptedNotes:
                             if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1042, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            else
                             {
                                 // The first argument must be a Currency array. Each entry is
                                 // matched by NoteID against the device's known bank notes.
                                 Currency[] currencies = ((Currency[])cmdArgs[0]);
                                 List<WFSCIMNOTETYPE> listNotesTypes = new List<WFSCIMNOTETYPE>();

                                 //verify in list of notes if currency is present and if the index is present
                                 foreach (Currency note in currencies)
                                 {
                                     // A note that is not found, or that is found with ID 0, is
                                     // not added to the list.
                                     WFSCIMNOTETYPE notetype = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                     if (notetype.usNoteID != 0)
                                         listNotesTypes.Add(notetype);
                                 }

                                 // The command is refused only when none of the requested notes
                                 // matched. A partial match is accepted.
                                 if (listNotesTypes.Count == 0)
                                     eeoa = new ErrorOccurredEventArgs((UInt16)1042, BelvaNia.Properties.Resources.NOTE_ID_ERROR, 0L);
                             }

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.CancelLastCommand:
                            // An error is set when no XFS service is recorded as executing. Even
                            // without that error, the result is true only while some command is
                            // running, so cancelling when idle returns false with a null error.
                            if (this.executingService == 0)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1038, BelvaNia.Properties.Resources.CANCEL_ERROR, 0L);
                            blResult = eeoa == null && this.executingCommand != CommandType.Idle ? true : false;
                            break;
                        case CommandType.OpenShutter:
                            // Both shutter commands use their own error code enum values for the
                            // busy case, matching the codes the shutter methods report on failure.
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)ErrorCode.OPEN_SHUTTER_ERROR, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.CloseShutter:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)ErrorCode.CLOSE_SHUTTER_ERROR, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.MiniSelfAudit:
                            // MiniSelfAudit and SelfAudit share the same busy error code.
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1066, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);

                            blResult = eeoa == null ? true : false;
                            break;
                        case CommandType.SelfAudit:
                            if (this.executingCommand != CommandType.Idle)
                                eeoa = new ErrorOccurredEventArgs((UInt16)1066, BelvaNia.Properties.Resources.CTRL_BUSY, 0L);
                            blResult = eeoa == null ? true : false;
                            break;
                        // This case sets no result, so the command is always refused while
                        // connected and no error is given.
                        case CommandType.GetBVSerialNumber:
                            break;
                    }
                }
                else //when in the event of disconnection, only some operations will be available
                    switch (cmdType)
                    {
                        // While disconnected, only connecting and the two log operations are
                        // allowed. Everything else returns false with a null error.
                        case CommandType.Connect:
                        case CommandType.ArchiveLogs:
                        case CommandType.ClearLogs:
                            blResult = true;
                            break;
                    }

                eoa = eeoa;
                return blResult;
            }

            /// <summary>
            /// Handles OpenShutter, CloseShutter and RejectCash here and returns null for them,
            /// because they report through events. Every other command goes to the base
            /// implementation, whose return value is passed back.
            /// </summary>
            public override object ExecuteCommand(CommandType cmdType, Boolean blAsync = true, object[] cmdArgs = null)
            {
                object objResult = null;

                switch (cmdType)
                {
                    case CommandType.OpenShutter:
                        // For the shutter commands, the first argument must be a ShutterMode
                        // value.
                        OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;
                    case CommandType.CloseShutter:
                        CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;
                    case CommandType.RejectCash:
                        RejectCash(blAsync);
                        break;
                    default:
                        objResult = base.ExecuteCommand(cmdType, blAsync, cmdArgs);
                        break;
                }

                return objResult;
            }

            /// <summary>
            /// Opens the acceptor shutter when mode is Acceptance and the dispenser shutter for any
            /// other mode. Every failure is caught and reported through events instead of being
            /// thrown to the caller.
            /// </summary>
            protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, Boolean blAsync = true)
            {
                try
                {
                    // The busy check is repeated here because ExecuteCommand does not call
                    // CanExecuteCommand.
                    if (this.executingCommand != CommandType.Idle)
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                    if(mode == ShutterMode.Acceptance)
                    {
                        // A zero CIM application ID means there is no acceptor session. That case
                        // throws the busy message and is reported as an open-shutter error.
                        if (this.pAppIDCIM != IntPtr.Zero)
                        {
                            // The error state and the executing command and service fields are
                            // reset before the call. This marks the controller as busy and gives
                            // any completion handling a clean error value.
                            this.usLastError = 0;
                            this.executingCommand = CommandType.OpenShutter;
                            this.executingService = 0;
                            this.executingRequest = 0;

                            // In async mode only the request is issued and no event is raised
                            // here. In sync mode the call completes first, and then
                            // CommandExecuted carries whatever error code it left in usLastError.
                            if (blAsync)
                                this.ServiceAsyncOpenCloseShutterCIM(true);
                            else
                            {
                                this.ServiceOpenCloseShutterCIM(true);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, this.usLastError, blAsync));
                            }
                        }
                        else
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                    else
                        if (this.pAppIDCDM != IntPtr.Zero)
                        {
                            this.usLastError = 0;
                            this.executingCommand = CommandType.OpenShutter;
                            this.executingService = 0;
                            this.executingRequest = 0;

                            if (blAsync)
                                this.ServiceAsyncOpenCloseShutterCDM(true);
                            else
                            {
                                this.ServiceOpenCloseShutterCDM(true);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, this.usLastError, blAsync));
                            }
                        }
                        else
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                }
                catch (Exception e)
                {
                    // Every exception caught here, including the busy and no-session cases, is
                    // reported with the same open-shutter error code and the exception message.
                    // ErrorOccurred is raised first and CommandExecuted after it, so listeners see
                    // the error before the completion.
                    this.usLastError = (UInt16)ErrorCode.OPEN_SHUTTER_ERROR;
                    this.strLastError = e.Message;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0L));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, this.usLastError, blAsync));
                }
            }

            /// <summary>
            /// Works the same way as OpenShutter but passes false to the service calls to close the
            /// shutter, and reports CloseShutter with the close-shutter error code.
            /// </summary>
            protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, Boolean blAsync = true)
            {
                try
                {
                    // This is checked again here because this method can be reached without a
                    // prior CanExecuteCommand call.
                    if (this.executingCommand != CommandType.Idle)
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                    if (mode == ShutterMode.Acceptance)
                    {
                        // The acceptor session is used for Acceptance mode. A missing session is
                        // reported with the busy message.
                        if (this.pAppIDCIM != IntPtr.Zero)
                        {
                            this.usLastError = 0;
                            this.executingCommand = CommandType.CloseShutter;
                            this.executingService = 0;
                            this.executingRequest = 0;

                            if (blAsync)
                                this.ServiceAsyncOpenCloseShutterCIM(false);
                            else
                            {
                                // In synchronous mode the completion event is raised only after
                                // the service call returns, with the error code that call left.
                                this.ServiceOpenCloseShutterCIM(false);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, this.usLastError, blAsync));
                            }
                        }
                        else
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                    else
                        if (this.pAppIDCDM != IntPtr.Zero)
                        {
                            this.usLastError = 0;
                            this.executingCommand = CommandType.CloseShutter;
                            this.executingService = 0;
                            this.executingRequest = 0;

                            if (blAsync)
                                this.ServiceAsyncOpenCloseShutterCDM(false);
                            else
                            {
                                this.ServiceOpenCloseShutterCDM(false);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, this.usLastError, blAsync));
                            }
                        }
                        else
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                }
                catch (Exception e)
                {
                    // Any failure, whether busy, no session or a thrown service error, is turned
                    // into the close-shutter error code. It raises ErrorOccurred and then
                    // CommandExecuted, so callers always get a completion event.
                    this.usLastError = (UInt16)ErrorCode.CLOSE_SHUTTER_ERROR;
                    this.strLastError = e.Message;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0L));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, this.usLastError, blAsync));
                }
            }
            #endregion
        }
    }
}
