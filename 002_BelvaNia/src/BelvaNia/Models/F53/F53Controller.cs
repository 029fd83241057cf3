using System;
using System.Linq;
using BelvaNia.Properties;

namespace BelvaNia.Models.F53 {


    internal class F53Controller : BillDispenserXFSBase {
        public F53Controller() {
            base.Init(SupportedModel.F56_F53_SP);
        }

        /// <summary>
        /// Determines whether the command can be executed.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the command can be executed; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null) {
            bool blRetval = false;
            ErrorOccurredEventArgs errorOccurredEventArgs = null;

            if (IsConnected) {
                switch (cmdType) {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        {
                            // Other commands are busy
                            errorOccurredEventArgs = executingCommand == CommandType.None ? null : new ErrorOccurredEventArgs((ushort)1026, Resources.CTRL_BUSY);
                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.DispenseCash:
                        {
                            blRetval = Utilities.HasBills(cmdArgs);
                            if (blRetval) {
                                // Other commands are busy
                                if (executingCommand != CommandType.None) {
                                    errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1031, Resources.CTRL_BUSY);
                                }
                                else {
                                    if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[]))) {
                                        if (cashUnitsGet == null || cashUnitsGet.Count == 0) ServiceGetCashUnitsCDM();
                                        bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                        var cashUnitsAvailable = cashUnitsGet.Where(g => g.Count != 0 && g.Status == CashUnitStatus.OK && g.Mode == CashUnitMode.Dispense && (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true)).ToList();

                                        foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.NotSet)) {
                                            if (cashUnitsAvailable.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count) < (uint)nda.Amount) {
                                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)BDXErrors.BDXERR_CTRL_BAD_AMOUNT, Resources.CANOT_DISPENSE_AMOUNT);
                                                break;
                                            }
                                        }

                                        if (errorOccurredEventArgs == null) {
                                            if (pelverexSettings.wMaxDispensItems > 0 && ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == ControllerDeviceType.NotSet).Sum(n => n.Amount) > pelverexSettings.wMaxDispensItems)
                                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)BDXErrors.BDXERR_BLL_2BIG, Resources.CANOT_DISPENSE_AMOUNT);
                                        }
                                    }
                                }
                            }
                            blRetval = blRetval && errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.RejectCash:
                        {
                            // Other commands are busy
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1087, Resources.CTRL_BUSY);
                            }

                            blRetval = errorOccurredEventArgs == null;

                        }
                        break;

                    case CommandType.RetractCash: {
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1079, Resources.CTRL_BUSY);
                            }

                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.PresentCash:
                        {
                            // Other commands are busy
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1080, Resources.CTRL_BUSY);
                            }
                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                        blRetval = true;
                        break;

                    case CommandType.ResetUnit:
                        {
                            // Require busy if other commands are executing
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1030, Resources.CTRL_BUSY);
                            }
                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.SetDeviceCashUnits:
                        {
                            blRetval = Utilities.HasBills(cmdArgs);
                            // Require busy if other commands are executing
                            if (blRetval && executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)1029, Resources.CTRL_BUSY);
                            }
                            blRetval = blRetval && errorOccurredEventArgs == null;
                        }
                        break;
                                        
                    case CommandType.CancelLastCommand: {
                            if (executingService == 0) errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)BDXErrors.BDXERR_CTRL_CANCEL, Resources.CANCEL_ERROR);
                            blRetval = errorOccurredEventArgs == null && executingCommand != CommandType.None;
                        }
                        break;

                    case CommandType.OpenShutter:
                        {
                            // Require busy if other commands are executing
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)BDXErrors.BDXERR_OPENSHTR, Resources.CTRL_BUSY);
                            }
                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.CloseShutter:
                        {
                            // Require busy if other commands are executing
                            if (executingCommand != CommandType.None) {
                                errorOccurredEventArgs = new ErrorOccurredEventArgs((ushort)BDXErrors.BDXERR_CLOSESHTR, Resources.CTRL_BUSY);
                            }
                            blRetval = errorOccurredEventArgs == null;
                        }
                        break;

                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                            blRetval = true;
                        break;
                }
            }
            else {
                switch (cmdType) {
                    case CommandType.Connect:
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        blRetval = true;
                        break;
                }
            }
            eoa = errorOccurredEventArgs;
            return blRetval;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null) {
            object blRetval = null;

            switch (cmdType) {
                case CommandType.OpenShutter: {
                        OpenShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;
                    }

                case CommandType.CloseShutter: {
                        CloseShutter((ShutterMode)cmdArgs[0], blAsync);
                        break;
                    }

                case CommandType.RejectCash: {
                        RejectCash(blAsync);
                    }
                    break;

                case CommandType.RetractCash: {
                        RetractCash(true, false, blAsync);
                    }
                    break;

                case CommandType.PresentCash: {
                        PresentCash(true, blAsync);
                    }
                    break;

                default:
                    blRetval = base.ExecuteCommand(cmdType, blAsync, cmdArgs);
                    break;
            }
            return blRetval;
        }

        public override DispenseDestination DispenseDestination {
            get {
                return dispenseDestination;
            }
            set {
                dispenseDestination = value;
            }
        }

        /// <summary>
        /// Opens the shutter.
        /// </summary>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true) {
            try {
                if (executingCommand != CommandType.None) throw new Exception(Resources.CTRL_BUSY);
                if (pAppIDCDM == IntPtr.Zero) throw new Exception(Resources.CTRL_BUSY);

                usLastError = 0;
                executingCommand = CommandType.OpenShutter;
                executingService = 0;
                executingRequest = 0;
                
                if (blAsync) ServiceAsyncOpenCloseShutterCDM(true);
                else {
                    ServiceOpenCloseShutterCDM(true);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, usLastError, blAsync));
                }
            }
            catch (Exception ex) {
                usLastError = (ushort)BDXErrors.BDXERR_OPENSHTR;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, usLastError, blAsync));
            }
        }

        /// <summary>
        /// Closes the shutter.
        /// </summary>
        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true) {
            try {
                if (executingCommand != CommandType.None) throw new Exception(Resources.CTRL_BUSY);
                if (pAppIDCDM == IntPtr.Zero) throw new Exception(Resources.CTRL_BUSY);

                usLastError = 0;
                executingCommand = CommandType.CloseShutter;
                executingService = 0;
                executingRequest = 0;

                if (blAsync) ServiceAsyncOpenCloseShutterCDM(false);
                else {
                    ServiceOpenCloseShutterCDM(false);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, usLastError, blAsync));
                }
            }
            catch (Exception ex) {
                usLastError = (ushort)BDXErrors.BDXERR_CLOSESHTR;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, usLastError, blAsync));
            }
        }
    }
}
