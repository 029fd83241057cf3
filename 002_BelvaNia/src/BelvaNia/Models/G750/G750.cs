/*
 * Specializes the XFS bill-recycler base controller for the G750 model, adding its own command
 * gating and shutter handling. CanExecuteCommand decides whether a command may start now: while
 * connected, most device commands are refused with a numeric code and a busy message whenever
 * executingCommand is not NoCommand, and a few also check arguments, cached cash units, the
 * cash-in status or a folder. While disconnected, only Connect and the two log commands pass.
 * ExecuteCommand sends OpenShutter, CloseShutter and RejectCash to this class's own calls and
 * passes every other command to the base class. The shutter methods share the executingCommand,
 * executingService, executingRequest and usLastError state with the base class and report their
 * results through the ErrorOccurred and CommandExecuted events.
 */
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;


namespace BelvaNia.Models.G750
{
    internal class G750Controller : BillRecyclerXFSBase
    {
        /// <summary>
        /// The base constructor runs first, then Init fixes the model this controller drives to
        /// G750_SP.
        /// </summary>
        public G750Controller() : base()
        {
            Init(SupportedModel.G750_SP);
        }
        /// <summary>
        /// Returns true only when cmdType may start now, and writes the reason for a refusal to
        /// eoa. eoa is always overwritten, with null when there is no error. Commands missing from
        /// both switches return false with a null eoa, so a false result alone does not mean an
        /// error was raised.
        /// </summary>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            bool canExecute = false;
            ErrorOccurredEventArgs eoaRetVal = null;

            if (IsConnected)
            {
                switch (cmdType)
                {
                    #region CDM

                    // Disconnect falls through to Reconnect, so both are refused with code 1026
                    // while any command is executing.
                    case CommandType.Disconnect:

                    case CommandType.Reconnect:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1026, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.SetDeviceCashUnits:
                        // Without bills in cmdArgs the command is refused silently: canExecute is
                        // false but eoa stays null. The busy error 1029 is reported only when
                        // bills are present.
                        bool hasBills = Utilities.HasBills(cmdArgs);
                        if (hasBills && executingCommand != CommandType.NoCommand)
                        {
                            eoaRetVal = new ErrorOccurredEventArgs((ushort)1029, Resources.CTRL_BUSY);
                        }

                        canExecute = (hasBills && eoaRetVal == null);
                        break;

                    case CommandType.DispenseCash:
                        // The availability checks below run only when bills are present, nothing
                        // is executing and cmdArgs[0] is a NoteDenominationAmount[]. Any other
                        // argument type passes on the hasBills test alone.
                        hasBills = Utilities.HasBills(cmdArgs);
                        if (hasBills)
                        {
                            if (this.executingCommand != CommandType.NoCommand)
                            {
                                eoaRetVal = new ErrorOccurredEventArgs((ushort)1031, Resources.CTRL_BUSY);
                            }
                            else if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                            {
                                // An empty or null cache is refilled from both the CDM and CIM
                                // services before any unit is examined, so the first dispense
                                // check can make device calls.
                                if (cashUnitsGet == null || cashUnitsGet.Count == 0)
                                {
                                    this.ServiceGetCashUnitsCDM();
                                    this.ServiceGetCashUnitsCIM();
                                }
                                // cmdArgs[2] must be a boxed bool; any other value throws an
                                // invalid cast here instead of producing an error result.
                                var blExcludeLowAndEmpty = (bool)cmdArgs[2];

                                // Keeps only units that hold notes, have status 0, can dispense
                                // (Dispense or Recycle mode) and, when requested, whose capacity
                                // is not Empty.
                                var cashUnits = this.cashUnitsGet.Where(g =>
                                {
                                    return g.Count != 0 && g.Status == 0
                                                        && (g.Mode == CashUnitMode.Dispense || g.Mode == CashUnitMode.Recycle)
                                                        && (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true);
                                }).ToList();

                                // Only bill entries, or entries with no cash type, are checked;
                                // other cash types are left out of both the per-denomination and
                                // the total checks.
                                foreach (var nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.None))
                                {
                                    // Adds the counts of every usable unit with the same currency
                                    // and denomination. For example, two 20 EUR units holding 30
                                    // and 15 notes give 45, so a request for 50 fails with 768.
                                    var sums = cashUnits.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count);
                                    if (sums < (long)nda.Amount)
                                    {
                                        eoaRetVal = new ErrorOccurredEventArgs((ushort)768, Resources.CANOT_DISPENSE_AMOUNT);
                                        // Stops at the first denomination that cannot be covered,
                                        // so eoa names only that first shortfall.
                                        break;
                                    }
                                }

                                if (eoaRetVal == null)
                                {
                                    // The total requested item count must not exceed the
                                    // configured wMaxDispenseItems. For example, 3 notes of 20
                                    // plus 2 notes of 50 give 5, which fails with 1081 when the
                                    // limit is 4.
                                    long sumCIM = ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.None)
                                                                                  .Sum(n => n.Amount);
                                    if (sumCIM > Convert.ToInt64(pelverexSettings.wMaxDispenseItems))
                                    {
                                        eoaRetVal = new ErrorOccurredEventArgs((ushort)1081, Resources.CANOT_DISPENSE_AMOUNT);
                                    }
                                }
                            }
                        }
                        canExecute = (hasBills && eoaRetVal == null);
                        break;

                    case CommandType.RollbackAcceptCash:
                        // Rollback is judged by what is running. When idle, it needs the cash-in
                        // status to be 2. During an AcceptCash it is allowed only if that accept
                        // was started asynchronously. Anything else gives busy 1041.
                        switch (executingCommand)
                        {
                            case CommandType.NoCommand:
                                WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS CIMCashInStatus = ExtractCIMAcceptCashStatus();
                                if (CIMCashInStatus.wStatus != 2)
                                {
                                    eoaRetVal = new ErrorOccurredEventArgs((ushort)1041, Resources.UNIT_STATE);
                                }
                                break;

                            case CommandType.AcceptCash:
                                if (!asyncExecution)
                                {
                                    eoaRetVal = new ErrorOccurredEventArgs((ushort)1034, Resources.INVALID_STATE);
                                }
                                break;

                            default:
                                eoaRetVal = new ErrorOccurredEventArgs((ushort)1041, Resources.CTRL_BUSY);
                                break;
                        }

                        canExecute = (eoaRetVal == null);
                        break;

                    case CommandType.RejectCash:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1087, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.RetractCash:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1079, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.PresentCash:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1080, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.OpenShutter:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1046, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.CloseShutter:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1047, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.EmptyUnit:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1036, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.RefillUnit:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1037, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.ResetUnit:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1030, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    #endregion CDM
                    #region CIM

                    // canExecute is assigned directly in this case and not from eoaRetVal, so the
                    // default branch returns false through the initial value.
                    case CommandType.AcceptCash:
                        switch (executingCommand)
                        {
                            case CommandType.NoCommand:
                                // cmdArgs[0] must be a boxed bool. When it is true, an idle accept
                                // is allowed only while the cash-in status is 2. When it is false,
                                // an idle accept is always allowed.
                                bool blBind = (bool)cmdArgs[0];
                                WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS CIMCashInStatus = ExtractCIMAcceptCashStatus();
                                canExecute = blBind ? (CIMCashInStatus.wStatus == 2) : true;
                                break;
                            case CommandType.AcceptCash:
                                // A second AcceptCash during a running one is refused with 1034 if
                                // the first was synchronous. During an asynchronous accept, the
                                // result simply follows the bool in cmdArgs[0].
                                if (!asyncExecution)
                                {
                                    eoaRetVal = new ErrorOccurredEventArgs((ushort)1034, Resources.INVALID_STATE);
                                }
                                else
                                {
                                    canExecute = (bool)cmdArgs[0];
                                }
                                break;
                            default:
                                eoaRetVal = new ErrorOccurredEventArgs((ushort)1034, Resources.CTRL_BUSY);
                                break;
                        }
                        break;

                    case CommandType.SetAcceptedNotes:
                        if (executingCommand != CommandType.NoCommand)
                        {
                            eoaRetVal = new ErrorOccurredEventArgs((ushort)1042, Resources.CTRL_BUSY);
                        }
                        else
                        {
                            // Each requested note is looked up by NoteID in the device's bankNotes
                            // list, and entries whose usNoteID is 0 are dropped. The list is built
                            // only to count matches here and is not stored.
                            Currency[] notes = (Currency[])cmdArgs[0];
                            List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE> acceptedNotes = new List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE>();
                            foreach (Currency note in notes)
                            {
                                WFSImplementation.WFSCIM.WFSCIMNOTETYPE noteType = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                if (noteType.usNoteID != 0)
                                {
                                    acceptedNotes.Add(noteType);
                                }
                            }

                            // The command fails only when none of the IDs match, so a mix of known
                            // and unknown IDs passes this check.
                            if (acceptedNotes.Count == 0)
                            {
                                eoaRetVal = new ErrorOccurredEventArgs((ushort)1042, Resources.NOTE_ID_ERROR);
                            }
                        }
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.ScanMedia:
                        if (executingCommand == CommandType.NoCommand)
                        {
                            // cmdArgs[0] must be a string path. A blank path fails with
                            // FILE_EMPTY_ERROR. A path that does not exist, or that points to a
                            // hidden or system directory, fails with FOLDER_EXIST_ERROR. All of
                            // these use code 1035.
                            string folder = (string)cmdArgs[0];
                            if (!string.IsNullOrWhiteSpace(folder))
                            {
                                DirectoryInfo dirInfo = new DirectoryInfo(folder);
                                eoaRetVal = dirInfo.Exists && (dirInfo.Attributes & FileAttributes.Hidden) == 0 && (dirInfo.Attributes & FileAttributes.System) == 0
                                    ? null
                                    : new ErrorOccurredEventArgs((ushort)1035, Resources.FOLDER_EXIST_ERROR);
                            }
                            else
                            {
                                eoaRetVal = new ErrorOccurredEventArgs((ushort)1035, Resources.FILE_EMPTY_ERROR);
                            }
                        }
                        else
                        {
                            eoaRetVal = new ErrorOccurredEventArgs((ushort)1035, Resources.CTRL_BUSY);
                        }
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.GetP6NoteImages:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1063, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    #endregion CIM
                    #region Misc

                    // Log commands and read-only queries are allowed while connected, even while
                    // another command is executing.
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        canExecute = true;
                        break;

                    case CommandType.GetIOPort:
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                        canExecute = true;
                        break;

                    case CommandType.ExtractTransactions:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1039, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    case CommandType.CancelLastCommand:
                        // Needs a nonzero executingService. Even with no error, the result is
                        // false when no command is executing, and eoa stays null in that case.
                        eoaRetVal = executingService == 0 ? new ErrorOccurredEventArgs((ushort)1038, Resources.CANCEL_ERROR) : null;
                        canExecute = eoaRetVal == null && executingCommand != CommandType.NoCommand;
                        break;

                    case CommandType.MiniSelfAudit:
                    case CommandType.SelfAudit:
                        eoaRetVal = executingCommand != CommandType.NoCommand ? new ErrorOccurredEventArgs((ushort)1066, Resources.CTRL_BUSY) : null;
                        canExecute = eoaRetVal == null;
                        break;

                    #endregion Misc
                }
            }
            else
            {
                // While disconnected, Connect and the two log commands are the only ones that
                // pass. All others return false with a null eoa.
                switch (cmdType)
                {
                    case CommandType.Connect:
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        canExecute = true;
                        break;
                }
            }

            eoa = eoaRetVal;
            return canExecute;
        }
        /// <summary>
        /// Returns null for the three commands handled here, and the base class's result for all
        /// others. The shutter cases need a ShutterMode in cmdArgs[0].
        /// </summary>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            object retVal = null;
            switch (cmdType)
            {
                case CommandType.OpenShutter:
                    OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;

                case CommandType.CloseShutter:
                    CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                    break;

                case CommandType.RejectCash:
                    RejectCash(blAsync);
                    break;

                default:
                    retVal = base.ExecuteCommand(cmdType, blAsync, cmdArgs);
                    break;
            }

            return retVal;
        }
        /// <summary>
        /// Opens the shutter through the CIM session for Dispense mode and through the CDM session
        /// for every other mode.
        /// </summary>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                // This repeats the busy check so the method is guarded even when it is called
                // without CanExecuteCommand. A busy controller ends in the catch block below.
                if (executingCommand != CommandType.NoCommand)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if (mode == ShutterMode.Dispense)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        // The command is marked as executing before the service call, so
                        // CanExecuteCommand reports busy while the call is in progress. The
                        // service and request ids are cleared for the call to fill in.
                        usLastError = (ushort)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.OpenShutter;
                        executingService = 0;
                        executingRequest = 0;

                        // The asynchronous path raises no CommandExecuted event here. The
                        // synchronous path raises it after the service returns, carrying whatever
                        // usLastError the service left.
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(true);
                            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, usLastError, blAsync));
                        }
                    }
                    else
                    {
                        // A missing CIM session handle is reported with the busy message under
                        // code 1046.
                        throw new Exception(Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    if (pAppIDCDM != (IntPtr)IntPtr.Zero)
                    {
                        usLastError = (ushort)WFSImplementation.WFS.WFS_SUCCESS;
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
                            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, usLastError, blAsync));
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
                // Any failure, including busy or a missing handle, is reported as 1046 through
                // both the error event and a CommandExecuted event, so callers always get a
                // completion for a synchronous or refused request.
                usLastError = (ushort)1046;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, usLastError, blAsync));
            }

        }//OpenShutter


        /// <summary>
        /// Mirrors OpenShutter but passes false to the shutter services and reports failures as
        /// 1047. Dispense mode again uses the CIM session, and other modes use the CDM session.
        /// </summary>
        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                // Refuses to start while any command is executing, and the refusal is reported
                // through the catch block as 1047.
                if (executingCommand != CommandType.NoCommand)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if (mode == ShutterMode.Dispense)
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        // The same order as in OpenShutter: clear the last error and mark
                        // CloseShutter as executing before calling the service.
                        usLastError = (ushort)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.CloseShutter;
                        executingService = 0;
                        executingRequest = 0;

                        // Only the synchronous branch raises CommandExecuted here. The
                        // asynchronous branch leaves that event to whatever completes the request.
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(false);
                            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, usLastError, blAsync));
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
                        usLastError = (ushort)WFSImplementation.WFS.WFS_SUCCESS;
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
                            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, usLastError, blAsync));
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
                // Any exception is reported through both ErrorOccurred and CommandExecuted with
                // code 1047 and the exception's message.
                usLastError = (ushort)1047;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, usLastError, blAsync));
            }
        }//CloseShutter
    }
}
