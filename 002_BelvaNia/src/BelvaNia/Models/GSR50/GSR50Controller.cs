/*
 * Decides, before a command is sent to the GSR50 bill recycler, whether that command may run now.
 * CanExecuteCommand reads state kept by the XFS base class: the connection flag, the command
 * already executing, the async flag, the executing service, the cached cash units, the known bank
 * notes and the settings. It returns a verdict and sets an error code and message that explain a
 * refusal. While disconnected, only Connect, ClearLogs and ArchiveLogs pass. Most commands are
 * refused with CTRL_BUSY and their own code while another command runs, and dispensing also checks
 * stock and a configured maximum.
 */
using System;
using System.Collections.Generic;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;
using System.Linq;
using System.Messaging;
using System.IO;
using Microsoft.Win32;

namespace BelvaNia.Models.GSR50 {
    /// <summary>
    /// Comporta-se como um proxy para o componente de "baixo nível", expondo as suas operações.
    /// </summary>
    class GSR50Controller : BillRecyclerXFSBase {
        #region Constructors
        /// <summary>
        /// Construtor. Cria uma instância do proxy XFS para GSR50.
        /// </summary>
        public GSR50Controller() {
            // Selects the GSR50 model in the base class so later service calls target this device.
            Init(SupportedModel.GSR50_SP);
        }
        #endregion

        #region Controller API methods
        /// <summary>
        /// Returns true only when the command may start now; eoa is always overwritten, with null
        /// when no error was found. A false result can come with a null eoa, for example for
        /// invalid dispense arguments, an AcceptCash refused by the unit status, or a cancel with
        /// nothing executing.
        /// </summary>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null) {
            bool bCanExecuteCommand = false;
            ErrorOccurredEventArgs errorInfo = null;
            // Command types not listed in this switch, including Connect while already connected,
            // leave the result false with no error.
            if(IsConnected)
                switch(cmdType) {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect: {
                            // Disconnect and Reconnect are refused while any command is executing.
                            errorInfo = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1026, Properties.Resources.CTRL_BUSY) : null;
                            bCanExecuteCommand = (errorInfo == null);
							}
                        break;

                    case CommandType.DispenseCash: {
                            // If HasBills rejects the arguments, the result is false and no error
                            // is reported.
                            bool containsValidArgs = Utilities.HasBills(cmdArgs);
                            if(containsValidArgs) {
                                if(executingCommand != CommandType.None)
                                    errorInfo = new ErrorOccurredEventArgs(1031, Properties.Resources.CTRL_BUSY);
                                else if(cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[]))) {
                                    // Cash units are fetched from both the CDM and CIM services
                                    // only when the cache is null or empty; otherwise the counts
                                    // from the last refresh are reused.
                                    if((cashUnitsGet == null) || (cashUnitsGet.Count == 0)) {
                                        ServiceGetCashUnitsCDM();
                                        ServiceGetCashUnitsCIM();
                                        }
                                    // cmdArgs[2] is read as a bool here, and index 1 is not read
                                    // at all.
                                    bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                    // Keeps units that hold notes, report OK status and dispense
                                    // or recycle; with the flag set, units whose capacity reads
                                    // Empty are dropped too.
                                    var cashUnits = cashUnitsGet.Where(g => (g.Count > 0) && (g.Status == CashUnitStatus.OK) && ((g.Mode == CashUnitMode.Dispense) || (g.Mode == CashUnitMode.Recycle)) &&
                                        (!blExcludeLowAndEmpty || (g.Capacity != CashUnitCapacityStatus.Empty))).ToList();
                                    // Only Bill entries, or entries with cash type 0, are checked.
                                    // For each entry, the counts of every usable unit with the
                                    // same currency and denomination are summed. For example, 5
                                    // notes requested against units holding 3 and 1 gives 4 < 5,
                                    // so error 768 is set and the loop stops.
                                    foreach(var nda in from s in (NoteDenominationAmount[])cmdArgs[0] where s.CashType.Equals(ControllerDeviceType.Bill) || s.CashType.Equals((ControllerDeviceType)0) select s)
                                        if(cashUnits.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => g.Count) < nda.Amount) {
                                            errorInfo = new ErrorOccurredEventArgs(768, Properties.Resources.CANOT_DISPENSE_AMOUNT);
                                            break;
                                            }
                                    // Then the requested bill amounts are totalled and compared
                                    // with wMaxDispenseItems; 30 + 15 = 45 against a maximum of 40
                                    // sets error 1081.
                                    if(errorInfo == null)
                                        if(((NoteDenominationAmount[])cmdArgs[0]).Where(s =>
                                            s.CashType.Equals(ControllerDeviceType.Bill) || s.CashType.Equals((ControllerDeviceType)0)).Sum(n => n.Amount) >
                                            Convert.ToInt64(pelverexSettings.wMaxDispenseItems))
                                            errorInfo = new ErrorOccurredEventArgs(1081, Properties.Resources.CANOT_DISPENSE_AMOUNT);
                                    }
                            }
                            // If cmdArgs[0] is not a NoteDenominationAmount[] and nothing is
                            // executing, no check runs and the command is allowed.
                            bCanExecuteCommand = (containsValidArgs && errorInfo == null);
                            }
                        break;

                    case CommandType.AcceptCash:
                        switch(executingCommand) {
                            case CommandType.None: {
                                    // cmdArgs[0] is a bool; when true, the CIM accept-cash status
                                    // must have wStatus equal to 2, otherwise acceptance is
                                    // allowed outright.
                                    bool blPotentialNote = (bool)cmdArgs[0];
                                    var cimAcceptCashStatus = ExtractCIMAcceptCashStatus();
                                    bCanExecuteCommand = blPotentialNote ? (cimAcceptCashStatus.wStatus == 2) : true;
                                    }
                                break;

                            // A second AcceptCash while one runs is accepted only in async mode,
                            // and then the result simply follows cmdArgs[0].
                            case CommandType.AcceptCash:
                                if(!asyncExecution)
                                    errorInfo =
                                        new ErrorOccurredEventArgs(1034, Properties.Resources.INVALID_STATE);
                                else
                                    bCanExecuteCommand = (bool)cmdArgs[0];
                                break;

                            // bCanExecuteCommand stays false in this case, because the AcceptCash
                            // branch never derives the result from errorInfo.
                            default:
                                errorInfo = new ErrorOccurredEventArgs(1034, Properties.Resources.CTRL_BUSY);
                                break;
                            }
                        break;

                    case CommandType.RollbackAcceptCash:
                        switch(executingCommand) {
                            case CommandType.None: {
                                    var cimAcceptCashStatus = ExtractCIMAcceptCashStatus();
                                    // With nothing executing, rollback requires the same wStatus
                                    // value 2 that AcceptCash checks when its flag is set.
                                    if(cimAcceptCashStatus.wStatus != 2)
                                        errorInfo = 
                                            new ErrorOccurredEventArgs(1041, Properties.Resources.UNIT_STATE);
                                    }
                                break;

                            case CommandType.AcceptCash:
                                // During an async AcceptCash, rollback is allowed and no error is
                                // set.
                                if(!asyncExecution)
                                    errorInfo = 
                                        new ErrorOccurredEventArgs(1041, Properties.Resources.INVALID_STATE);
                                break;

                            default:
                                errorInfo = new ErrorOccurredEventArgs(1041, Properties.Resources.CTRL_BUSY);
                                break;
                            }
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.ScanMedia: {
                            if(executingCommand == CommandType.None) {
                                // cmdArgs[0] is the folder for scans. It must exist and carry
                                // neither the Hidden nor the System attribute; an empty or
                                // whitespace path gets its own message.
                                string scansPath = (string)cmdArgs[0];
                                if(!String.IsNullOrWhiteSpace(scansPath)) {
                                    DirectoryInfo di = new DirectoryInfo(scansPath);
                                    errorInfo = (!di.Exists || ((di.Attributes & FileAttributes.Hidden) > 0) || ((di.Attributes & FileAttributes.System) > 0)) ?
                                        new ErrorOccurredEventArgs(1035, Properties.Resources.FOLDER_EXIST_ERROR) : null;
                                    }
                                else
                                    errorInfo = new ErrorOccurredEventArgs(1035, Properties.Resources.FILE_EMPTY_ERROR);
                                }
                            else
                                errorInfo = new ErrorOccurredEventArgs(1035, Properties.Resources.CTRL_BUSY);
                            bCanExecuteCommand = (errorInfo == null);
                            }
                        break;

                    // Read-only queries are allowed even while another command is executing.
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                        bCanExecuteCommand = true;
                        break;

                    // Busy checks with no further conditions: each of the following cases refuses
                    // only while a command is executing, using a code of its own, and
                    // GetNoteSignature shares code 1063 with this one.
                    case CommandType.GetP6NoteImages:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1063, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;
                        
                    case CommandType.ExtractTransactions:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1039, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.EmptyUnit:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1036, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.RefillUnit:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1037, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.ResetUnit:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1030, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.SetDeviceCashUnits: {
                            bool containsValidArgs = Utilities.HasBills(cmdArgs);
                            // Invalid arguments give false without an error, and the busy error is
                            // reported only when the arguments are valid.
                            if(containsValidArgs && (executingCommand != CommandType.None))
                                errorInfo = new ErrorOccurredEventArgs(1029, Properties.Resources.CTRL_BUSY);
                            bCanExecuteCommand = (containsValidArgs && (errorInfo == null));
                            }
                        break;

                    case CommandType.SetAcceptedNotes:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1042, Properties.Resources.CTRL_BUSY);
                        else {
                            // cmdArgs[0] is read as an array of Currency. Each NoteID is looked up
                            // in bankNotes, and matches whose usNoteID is 0 are skipped. The list
                            // only counts matches, so the command passes if at least one note is
                            // known.
                            Currency[] notes = (Currency[])cmdArgs[0];
                            List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE> types = new List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE>();
                            foreach(Currency note in notes) {
                                WFSImplementation.WFSCIM.WFSCIMNOTETYPE noteType = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                                if(noteType.usNoteID != 0)
                                    types.Add(noteType);
                                }
                            if(types.Count == 0)
                                errorInfo = new ErrorOccurredEventArgs(1042, Properties.Resources.NOTE_ID_ERROR);
                            }
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    case CommandType.CancelLastCommand:
                        // Cancel needs a nonzero executingService to avoid an error, and it also
                        // needs a command in progress; without one it returns false silently.
                        if(executingService == 0)
                            errorInfo = new ErrorOccurredEventArgs(1038, Properties.Resources.CANCEL_ERROR);
                        bCanExecuteCommand = ((errorInfo == null) && (executingCommand != CommandType.None));
                        break;

                    case CommandType.GetNoteSignature:
                        if(executingCommand != CommandType.None)
                            errorInfo = new ErrorOccurredEventArgs(1063, Properties.Resources.CTRL_BUSY);
                        bCanExecuteCommand = (errorInfo == null);
                        break;

                    // Log commands are always allowed while connected, and the else branch below
                    // also allows them while disconnected.
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        bCanExecuteCommand = true;
                        break;
                    }
            else if((cmdType == CommandType.Connect) || (cmdType == CommandType.ClearLogs) ||
                (cmdType == CommandType.ArchiveLogs))
                bCanExecuteCommand = true;
            // Written last so every path hands back the error found, or null.
            eoa = errorInfo;
            return bCanExecuteCommand;
            }
        #endregion
        }
    }
