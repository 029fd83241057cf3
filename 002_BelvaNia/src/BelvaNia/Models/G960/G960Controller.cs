/*
 * Adapts the shared XFS bill-recycler base to the G960 model. CanExecuteCommand decides whether
 * each CommandType may run from the connection state, the command already in progress
 * (executingCommand) and, for dispensing, accepting and note selection, from the cached cash units
 * and the bankNotes list. ExecuteCommand handles opening and closing the shutter and RejectCash
 * here, and passes every other command to the base. It does not call CanExecuteCommand itself, but
 * both shutter methods repeat the busy check. A shutter command goes to the CDM service in
 * Dispense mode and to the CIM service otherwise; any failure raises ErrorOccurred and then
 * CommandExecuted with the command's error code.
 */
namespace BelvaNia.Models.G960
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WFSImplementation;

    /// <summary>
    /// Controlador para la gestion de dispositivos recicladores G960
    /// </summary>
    internal class G960Controller : BillRecyclerXFSBase
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="G960Controller"/>.
        /// </summary>
        public G960Controller()
        {
            // Passes SupportedModel.G960_SP to the base Init so that the instance is set up for
            // this model before any command is checked or run.
            Init(SupportedModel.G960_SP);
        }

        /// <summary>
        /// Evalúa si el comando puede ser ejecutado 
        /// de acuerdo al estado actual del controlador.
        /// </summary>
        /// <param name="cmdType">Tipo de comando</param>
        /// <param name="eoa">Descripcion del error interno</param>
        /// <param name="cmdArgs">Parámetros del comando</param>
        /// <returns>
        /// Devuelve <see langword="true"/> si el comando puede 
        /// ser ejecutado, <see langword="false"/> en caso 
        /// contrario.
        /// </returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // Both outputs start as "not allowed, no error". A command type that no case below
            // handles, or that is refused while disconnected, therefore returns false with eoa set
            // to null.
            bool blResult = false;
            ErrorOccurredEventArgs eArgs = null;

            // While connected, each command type has its own rule. Most rules refuse the command
            // with a command-specific code whenever executingCommand is anything other than
            // CommandType.NA.
            if (IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        // Disconnect and Reconnect are refused only while another command is in
                        // progress.
                        eArgs = (executingCommand != CommandType.NA) ? new ErrorOccurredEventArgs(1026, Properties.Resources.CTRL_BUSY, 0) : null;
                        blResult = (eArgs == null);
                        break;
                    case CommandType.DispenseCash:
                        {
                            // A dispense is considered only when Utilities.HasBills accepts
                            // cmdArgs. The checks below also read cmdArgs[0] as the request and
                            // cmdArgs[2] as a flag.
                            bool blTwoArgs = Utilities.HasBills(cmdArgs);
                            if (blTwoArgs)
                            {
                                // A busy controller is reported before any cash-unit checks. If
                                // cmdArgs[0] is not a NoteDenominationAmount array, no
                                // availability checks run, and the result depends only on HasBills
                                // and the busy state.
                                if (executingCommand != CommandType.NA)
                                {
                                    eArgs = new ErrorOccurredEventArgs(1031, Properties.Resources.CTRL_BUSY, 0);
                                }
                                else if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                                {
                                    // The cash-unit cache is filled from both the CDM and CIM
                                    // services only when it is null or empty, so later checks
                                    // reuse the cached counts.
                                    if (cashUnitsGet == null || cashUnitsGet.Count == 0)
                                    {
                                        ServiceGetCashUnitsCDM();
                                        ServiceGetCashUnitsCIM();
                                    }

                                    // When the flag in cmdArgs[2] is true, units whose capacity is
                                    // Empty are also left out of the available stock.
                                    bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                    // Usable units must hold notes, have status Ok and be in
                                    // Dispense or Recycle mode. Units in any other mode never
                                    // count toward a dispense.
                                    var cu = cashUnitsGet.Where(g => g.Count != 0 && g.Status == CashUnitStatus.Ok && (g.Mode == CashUnitMode.Dispense || g.Mode == CashUnitMode.Recycle) && (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true)).ToList();
                                    
                                    // Only entries for bills are checked. A CashType of 0 is
                                    // treated the same as ControllerDeviceType.Bill.
                                    foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == 0))
                                    {
                                        // Stock is summed over every usable unit with the same
                                        // currency code and denomination. For example, units
                                        // holding 30 and 15 notes of one denomination give 45, so
                                        // a request for 50 fails with 0x300. The loop stops at the
                                        // first entry that falls short.
                                        if (cu.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count) < nda.Amount)
                                        {
                                            eArgs = new ErrorOccurredEventArgs(0x300, Properties.Resources.CANOT_DISPENSE_AMOUNT, 0);
                                            break;
                                        }
                                    }

                                    if (eArgs == null)
                                    {
                                        // This runs only if every denomination was available. It
                                        // adds up the amounts of all bill entries, so two entries
                                        // of 20 and 25 give 45 notes.
                                        long NotesSum = ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Bill || s.CashType == 0).Sum(n => n.Amount);
                                        // The total is compared with the configured
                                        // wMaxDispenseItems. With a limit of 40, the 45 notes
                                        // above are refused with 0x439, while exactly 40 would
                                        // pass.
                                        if (NotesSum > Convert.ToInt64(pelverexSettings.wMaxDispenseItems))
                                        {
                                            eArgs = new ErrorOccurredEventArgs(0x439, Properties.Resources.CANOT_DISPENSE_AMOUNT, 0);
                                        }
                                    }
                                }
                            }

                            // The dispense is allowed only if HasBills accepted the arguments and
                            // no check recorded an error.
                            blResult = blTwoArgs && eArgs == null;
                        }
                        break;
                    case CommandType.AcceptCash:
                        switch (executingCommand)
                        {
                            case CommandType.NA:
                                // When nothing is running, cmdArgs[0] is read as a boolean flag
                                // and the CIM accept status is fetched from the device.
                                bool blResetCassettes = (bool)cmdArgs[0];
                                var as1 = ExtractCIMAcceptCashStatus();
                                // Acceptance is refused, with no error args, only when the flag is
                                // set and wStatus is not 2. With the flag clear, it is always
                                // allowed.
                                blResult = (blResetCassettes && as1.wStatus != 2) ? false : true;
                                break;
                            case CommandType.AcceptCash:
                                // A second AcceptCash while one is already running is possible
                                // only in asynchronous execution. Otherwise it reports 0x40A with
                                // the invalid-state message.
                                if (!asyncExecution)
                                {
                                    eArgs = new ErrorOccurredEventArgs(0x40A, Properties.Resources.INVALID_STATE, 0);
                                    break;
                                }

                                // During an asynchronous accept, the flag in cmdArgs[0] alone
                                // decides the result.
                                blResult = (bool)cmdArgs[0];
                                break;
                            default:
                                eArgs = new ErrorOccurredEventArgs(0x40A, Properties.Resources.CTRL_BUSY, 0);
                                break;
                        }
                        break;
                    case CommandType.RollbackAcceptCash:
                        switch (executingCommand)
                        {
                            case CommandType.NA:
                                // With nothing running, a rollback needs the CIM accept status to
                                // be 2. Any other value reports 0x411.
                                var as2 = ExtractCIMAcceptCashStatus();
                                if (as2.wStatus != 2)
                                {
                                    eArgs = new ErrorOccurredEventArgs(0x411, Properties.Resources.UNIT_STATE, 0);
                                }
                                break;
                            // During an accept, a rollback is allowed only in asynchronous
                            // execution. Any other running command refuses it as busy.
                            case CommandType.AcceptCash:
                                if (!asyncExecution)
                                {
                                    eArgs = new ErrorOccurredEventArgs(0x40A, Properties.Resources.INVALID_STATE, 0);
                                    break;
                                }
                                break;
                            default:
                                eArgs = new ErrorOccurredEventArgs(0x411, Properties.Resources.CTRL_BUSY, 0);
                                break;
                        }

                        // The rollback result comes entirely from whether an error was recorded in
                        // the nested switch.
                        blResult = (eArgs == null);
                        break;
                    case CommandType.RejectCash:
                        // Reject, retract and present share the busy rule, and each reports its
                        // own code when refused.
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x43F, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.RetractCash:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x437, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.PresentCash:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x438, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    // Media scanning is never allowed on this model and sets no error.
                    case CommandType.ScanMedia:
                        blResult = false;
                        break;
                    // State, cash-unit and IO-port queries are always allowed while connected,
                    // even when a command is running.
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                        blResult = true;
                        break;
                    case CommandType.GetP6NoteImages:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x427, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.ExtractTransactions:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x40F, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.EmptyUnit:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x40C, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.RefillUnit:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x40D, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.ResetUnit:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x406, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.SetDeviceCashUnits:
                        {
                            // Writing cash units uses the same HasBills test as dispensing, but
                            // refuses only when the controller is busy.
                            bool blTwoArgs = Utilities.HasBills(cmdArgs);
                            if (blTwoArgs && executingCommand != CommandType.NA)
                            {
                                eArgs = new ErrorOccurredEventArgs(0x405, Properties.Resources.CTRL_BUSY, 0);
                            }

                            blResult = blTwoArgs && eArgs == null;
                        }
                        break;
                    case CommandType.SetAcceptedNotes:
                        // A busy controller refuses the note list with 0x412, so the result here
                        // is false.
                        if (executingCommand != CommandType.NA)
                        {
                            eArgs = new ErrorOccurredEventArgs(0x412, Properties.Resources.CTRL_BUSY, 0);
                            blResult = (eArgs == null);
                        }
                        else
                        {
                            // With nothing running, cmdArgs[0] must be a Currency array. Each
                            // NoteID is looked up in the bankNotes list known to the CIM service.
                            Currency[] Notes = (Currency[])cmdArgs[0];
                            List<WFSCIM.WFSCIMNOTETYPE> tmpCIMNoteList = new List<WFSCIM.WFSCIMNOTETYPE>();
                            foreach (Currency note in Notes)
                            {
                                // This takes the first bankNotes entry whose usNoteID equals the
                                // requested NoteID.
                                WFSCIM.WFSCIMNOTETYPE tmpCIMNoteType = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                // A lookup whose usNoteID is 0 is skipped, so unknown IDs are
                                // dropped without failing the command.
                                if (tmpCIMNoteType.usNoteID != 0)
                                {
                                    tmpCIMNoteList.Add(tmpCIMNoteType);
                                }
                            }

                            // The command fails only if none of the requested IDs matched. The
                            // list built here is used only for this count.
                            if (tmpCIMNoteList.Count == 0)
                            {
                                eArgs = new ErrorOccurredEventArgs(0x412, Properties.Resources.NOTE_ID_ERROR, 0);
                            }

                            blResult = eArgs == null;
                        }

                        break;
                    case CommandType.CancelLastCommand:
                        // Cancelling needs a device service in progress. With executingService at
                        // 0, it reports 0x40E.
                        if (executingService == 0)
                        {
                            eArgs = new ErrorOccurredEventArgs(0x40E, Properties.Resources.CANCEL_ERROR, 0);
                        }

                        // Even without an error, a cancel returns false when no command is
                        // running, and eoa stays null in that case.
                        blResult = eArgs == null && (executingCommand != CommandType.NA);
                        break;
                    case CommandType.GetNoteSignature:
                        // Note-signature reads share code 0x427 with GetP6NoteImages.
                        // MiniSelfAudit and SelfAudit below also share code 0x42A.
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x427, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.OpenShutter:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x416, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.CloseShutter:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x417, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.MiniSelfAudit:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x42A, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.SelfAudit:
                        eArgs = (executingCommand == CommandType.NA) ? null : new ErrorOccurredEventArgs(0x42A, Properties.Resources.CTRL_BUSY, 0);
                        blResult = (eArgs == null);
                        break;
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        // Log archiving and clearing are allowed whether or not a command is
                        // running.
                        blResult = true;
                        break;
                    default:
                        break;
                }
            }
            else if (cmdType == CommandType.Connect || cmdType == CommandType.ArchiveLogs || cmdType == CommandType.ClearLogs)
            {
                // While disconnected, only Connect and the two log commands are allowed. Every
                // other command returns false with no error args.
                blResult = true;
            }

            // eoa is always overwritten, so a caller's previous value never survives this call.
            eoa = eArgs;
            return blResult;
        }

        /// <summary>
        /// Ejecuta un comando hacia del dispositivo.
        /// </summary>
        /// <param name="cmdType">Comando a ejecutar</param>
        /// <param name="blAsync">True si se ejecuta asynchronously.</param>
        /// <param name="cmdArgs">Parámetros del comando</param>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            object result = null;

            // OpenShutter and CloseShutter take a ShutterMode from cmdArgs[0]. These three
            // commands return null, and every other command returns whatever the base
            // ExecuteCommand gives back.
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
                    result = base.ExecuteCommand(cmdType, blAsync,  cmdArgs);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Apertura del Shutter.
        /// </summary>
        /// <param name="mode">Modo de apertura.</param>
        /// <param name="blAsync">True si se ejecuta asynchronously.</param>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                // This busy check is repeated here, so a direct call while a command runs is
                // reported through the events rather than thrown to the caller.
                if (executingCommand != CommandType.NA)
                {
                    throw new System.Exception(Properties.Resources.CTRL_BUSY);
                }

                // Dispense mode uses the CDM service. Every other mode uses the CIM service.
                if (mode == ShutterMode.Dispense)
                {
                    // A zero application handle means the CDM service is not open. This is
                    // reported with the busy message.
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        // The error code is cleared and the command marked as running before the
                        // service call, so the sync path below reports the code that the call
                        // leaves behind.
                        usLastError = 0;
                        executingCommand = CommandType.OpenShutter;
                        executingService = 0;
                        executingRequest = 0;
                        // In async mode, no CommandExecuted event is raised here. In sync mode, it
                        // is raised right after the call, carrying usLastError.
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCDM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(true);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new System.Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
                else
                {
                    // The same sequence, against the CIM handle and CIM service calls.
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.OpenShutter;
                        executingService = 0;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncOpenCloseShutterCIM(true);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCIM(true);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new System.Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including a busy controller or a closed service, is reported as
                // 0x416 with the exception message. ErrorOccurred is raised first and then
                // CommandExecuted, in both sync and async mode.
                usLastError = 0x416;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Cierre del Shutter.
        /// </summary>
        /// <param name="mode">Modo de cirre.</param>
        /// <param name="blAsync">True si se ejecuta asynchronously.</param>
        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                // Mirrors OpenShutter, but passes false to the service calls and marks
                // CloseShutter as the running command.
                if (executingCommand != CommandType.NA)
                {
                    throw new System.Exception(Properties.Resources.CTRL_BUSY);
                }

                // Dispense mode uses the CDM service. Every other mode uses the CIM service.
                if (mode == ShutterMode.Dispense)
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.CloseShutter;
                        executingService = 0;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            // In async mode, no completion event is raised here. The sync branch
                            // raises it with usLastError.
                            ServiceAsyncOpenCloseShutterCDM(false);
                        }
                        else
                        {
                            ServiceOpenCloseShutterCDM(false);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new System.Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
                else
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
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new System.Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure is reported as 0x417, with ErrorOccurred followed by
                // CommandExecuted.
                usLastError = 0x417;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError, blAsync));
            }
        }
    }
}
