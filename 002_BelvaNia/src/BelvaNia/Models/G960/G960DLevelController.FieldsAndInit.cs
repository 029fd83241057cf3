/*
 * Declares the state a controller for one device model keeps, and shows how the controller is
 * built and how commands are checked before they run. The constructor captures the calling
 * thread's dispatcher and stores the fixed encryption key before calling Init. Init builds the
 * lookup tables, loads settings and maintenance data, creates the driver, subscribes to its
 * completion, error and progress events, and passes encryption keys to the driver when a fixed key
 * was given. CanExecuteCommand decides whether a command may start. It reads the shared
 * executingCommand, cashUnits, supportedNotes, kcIssued and asyncExecution state, returns a flag
 * and hands any refusal back through its ref argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using System.Security.Cryptography;
using DLib;

using BelvaNia.Properties;

#pragma warning disable 1591

namespace BelvaNia.Models.G960
{
    /// <summary>
    /// Class that implements the control of G960D-Level device.
    /// </summary>
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region Private Definitions

        /// <summary>
        /// Driver created in Init; its three events are routed to this controller's handlers there.
        /// </summary>
        private G960DLevelDriver dLevel = null;

        /// <summary>
        /// Notes the device supports; SetAcceptedNotes validation looks requested notes up here by
        /// NoteID.
        /// </summary>
        private List<Currency> supportedNotes = new List<Currency>();
        private List<Currency> availableNotes = new List<Currency>();
        /// <summary>
        /// Current cash units; before dispense, accept, empty and refill are allowed, this list is
        /// searched for any unit whose status is Manipulated.
        /// </summary>
        private List<CashUnit> cashUnits = new List<CashUnit>();
        private List<CashUnit> cashUnitsDispensed = new List<CashUnit>();   // Handles dispensing

        private DeviceState deviceState;
        private NoteLocation[] acceptedDestinations = null;

        private CashUnitPosition[] unitPositions = null;
        private CashUnitPosition[] presentUnits = null;

        private const byte REPORT_LEVEL = 0x81;

        /// <summary>
        /// Fixed key comes from the constructor argument; the session key is generated in Init only
        /// when the fixed key is non-null.
        /// </summary>
        private byte[] encryptionKeyFixed = null;
        private byte[] encryptionKeySession = null;
        private byte[] encryptionKeyFixedTemp = null;

        private Dictionary<string, UploadChunk> fwUpload;

        /// <summary>
        /// Paired lookups in both directions, between currency strings and byte codes and between
        /// float denominations and byte codes.
        /// </summary>
        private Dictionary<string, byte> listCurrencyToCode = new Dictionary<string, byte>();
        private Dictionary<byte, string> listCodeToCurrency = new Dictionary<byte, string>();
        private Dictionary<float, byte> listDenominationToCode = new Dictionary<float, byte>();
        private Dictionary<byte, float> listCodeToDenomination = new Dictionary<byte, float>();

        private List<ProcessedNote> processedNotes;
        private NoteSignature processedSignature = null;

        private List<byte[]> bvInfo;
        private List<byte[]> logInfo;
        private List<byte> sensorlLevelValue = new List<byte>();
        private List<string> transactionlessCommands;

        private List<PartInfo> partsRequiringService = new List<PartInfo>();
        private List<NoteDenominationAmount> cashedInNotes = new List<NoteDenominationAmount>();
        private List<NoteDenominationAmount> dispensedNotes = new List<NoteDenominationAmount>();
        private List<NoteDenominationAmount> replenishedNotes = new List<NoteDenominationAmount>();

        private byte[] ioPortReading = null;

        private byte[] maintRequired = null;

        private bool blUnitsChanded = true;

        private List<NoteSignature> signatures = null;

        private string strLogError = String.Empty;

        // Used to respond to 'Accept' commands.
        private Dictionary<string, DParameter> responseAcceptCash = null;

        private ushort usAcceptCashError = 0;
        private CashUnit[] appliedCashUnits = null;
        private uint uiRejectedNotes = 0;
        private uint uiBVBlockNumber = 0;

        private bool blIDCallRequired = false;
        private bool blExtractLog = false;
        private bool blLogExtracted = false;
        private bool blUploadingFW = false;

        private bool blCashInAbortFinish = false;

        private List<CommandExecutionEntry> configurationQueue = new List<CommandExecutionEntry>();

        private Timer timerRASControl = null;
        private ManualResetEvent eventRASRunning;

        private object objLock = new Object();

        private Dictionary<string, SensorInfo> sensorsToWatch = new Dictionary<string,SensorInfo>();
        private Timer timerUnitStateWatch = null;
        private byte[] previousModuleState = null;
        private byte[] previousNearEndState = null;
        private ManualResetEvent eventSuspendTimer;
        private ManualResetEvent eventUnitStateAvailable;

        private ManualResetEvent eventExtractingMaintenanceLogs;

        private DParameter f0UnitState;
        private DParameter i3DevInfo;
        private DParameter pa2 = new DParameter("A2", (byte[])null);
        private DParameter pa5 = new DParameter("A5", (byte[])null);

        private CommandQueueEntry cqeHeartbeat = null;
        #endregion

        #region Variables used for multi-threading

        private Thread threadMainControl = null;
        private ManualResetEvent eventExitMainThread;
        private ManualResetEvent eventMainThreadExited;

        private ManualResetEvent eventExecutingCommand;   // Signaled when executing a command
        private ManualResetEvent eventCommandExecuted;    // Command executed callback event.
        private ManualResetEvent eventErrorExecuting;     // Error executing the command

        private ManualResetEvent eventQueueAdded;
        private ManualResetEvent eventHeartbeat;

        /// <summary>
        /// Reports the same model whatever model value is passed to Init.
        /// </summary>
        public override SupportedModel SelectedModel
        {
            get { return SupportedModel.G960_DL; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Class constructor.
        /// </summary>
        public G960DLevelController(byte[] encryptionKey)
        {
            // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread, creating
            // one if that thread has none, so the constructing thread's dispatcher is the one
            // captured.
            disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Must be stored before Init runs, because Init checks this field to decide whether
            // the driver gets encryption keys.
            this.encryptionKeyFixed = encryptionKey;
            Init(SupportedModel.G960_DL);
        }

        #region Methods

        /// <summary>
        /// Class destructor. Finalises the instance of the class.
        /// </summary>
        ~G960DLevelController()
        {
            // Free managed objects.
            if (dLevel != null)
            {
                // The finalizer only clears the reference; it does not unsubscribe the driver
                // events or otherwise release the driver.
                dLevel = null;
            }
        }

        /// <summary>
        /// Method implementation to initialize the instance of the controller.
        /// </summary>
        /// <param name="model">Device model used to instantiate the class.</param>
        public override void Init(SupportedModel model)
        {
            // The position, currency-map and transactionless-command helpers run before settings,
            // maintenance and the driver are set up.
            InitializePositions();
            InitializeCurrencyMaps();
            InitializeTransactionlessComands();

            // Settings are created, initialised for the model and only then read, so ReadSettings
            // sees a model-specific instance.
            unitSettings = new Settings();
            unitSettings.Init(model);

            unitSettings.ReadSettings();

            unitMaintenance = new Maintenance();
            unitMaintenance.Init(model);

            // Each Init call creates a fresh driver and attaches the handlers to that new
            // instance.
            dLevel = new G960DLevelDriver();

            // Command completions, errors and progress from the driver reach the controller only
            // through these three subscriptions.
            dLevel.CommandExecuted += new CommandCompletedDelegate(dLevel_CommandExecuted);
            dLevel.ErrorOccurred += new DLib.ErrorOccurredDelegate(dLevel_ErrorOccurred);
            dLevel.ProgressReceived += new ProgressReceivedDelegate(dLevel_ProgressReceived);

            if (encryptionKeyFixed != null)
            {
                // The session key is the 16 bytes of a new GUID, so every Init call produces a
                // different session key; with no fixed key, no keys are passed to the driver at
                // all.
                encryptionKeySession = Guid.NewGuid().ToByteArray();
                dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
            }
        }

        /// <summary>
        /// Method implementation to determine if the controller can process the received command.
        /// </summary>
        /// <param name="cmdType">Command to be processed.</param>
        /// <param name="eoa">Specific error response. If the command cannot be processed and the environment doesn't allowce it, this parameter indicates an event can be fired to response to the command.</param>
        /// <param name="cmdArgs">Command specific arguments.</param>
        /// <returns>True if the command can be processed and executed. False otherwise.</returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // Starts as false, so any command type not named in the connected switch returns false
            // with eoa left null.
            bool blValid = false;
            ErrorOccurredEventArgs eoaError = null;

            if (IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        {
                            // Disconnect and Reconnect are refused with CMD_EXECUTING while any
                            // command is running.
                            eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs((ushort)ErrorCodesG.CMD_EXECUTING, Resources.CTRL_BUSY) : null;
                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.DispenseCash:
                        {
                            // When HasBills reports no bills, the result is false and no error
                            // args are produced.
                            bool hasBills = Utilities.HasBills(cmdArgs);
                            if (hasBills)
                            {
                                if (executingCommand != CommandType.None)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.DISP_CMD_EXECUTING, Resources.CTRL_BUSY);
                                }
                                else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.DISP_INVALID_CU_STATE, Resources.INVALID_CU_STATE);
                                }
                            }
                            
                            blValid = hasBills && eoaError == null;
                        }
                        break;

                    case CommandType.AcceptCash:
                        {
                            // AcceptCash from idle is refused if any unit is Manipulated.
                            // Otherwise it is allowed only if VerifyInitialConditionsForCommand
                            // passes; on failure the error code is read from the usErrorCode
                            // field.
                            if (executingCommand == CommandType.None)
                            {
                                if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ACCEPT_INVALID_CU_STATE, Resources.INVALID_CU_STATE);
                                }
                                else if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, true))
                                {
                                    blValid = true;
                                }
                                else
                                {
                                    eoaError = new ErrorOccurredEventArgs(usErrorCode, Resources.INVALID_STATE);
                                }
                            }
                            else if (((ulong)executingCommand & (ulong)CommandType.AcceptCash) > 0
                                || ((ulong)executingCommand & (ulong)CommandType.CancelLastCommand) > 0)
                            {
                                if (!asyncExecution)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ACCEPT_NOT_ASYNC_EXEC, Resources.INVALID_STATE);
                                }
                                else
                                {
                                    // The caller's first argument decides the result and must be a
                                    // bool. For example, with executingCommand = AcceptCash,
                                    // asyncExecution true and cmdArgs {false}, the method returns
                                    // false and eoa stays null.
                                    blValid = (bool)cmdArgs[0];
                                }
                            }
                            else
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ACCEPT_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }
                        }
                        break;

                    // Same structure as AcceptCash, without the cash-unit check. While an accept
                    // or cancel runs asynchronously, rollback is allowed with no further
                    // condition.
                    case CommandType.RollbackAcceptCash:
                        {
                            if (executingCommand == CommandType.None)
                            {
                                if (!VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, true))
                                {
                                    eoaError = new ErrorOccurredEventArgs(usErrorCode, Resources.INVALID_STATE);
                                }
                            }
                            else if (((ulong)executingCommand & (ulong)CommandType.AcceptCash) > 0
                                || ((ulong)executingCommand & (ulong)CommandType.CancelLastCommand) > 0)
                            {
                                if (!asyncExecution)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ROLLBACK_NOT_ASYNC_EXEC, Resources.INVALID_STATE);
                                }
                            }
                            else
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ROLLBACK_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.ScanMedia:
                        {
                            if (executingCommand == CommandType.None)
                            {
                                // cmdArgs[0] must be a non-null string, since Trim is called on
                                // it. A whitespace-only path is treated as empty and gives
                                // FILE_EMPTY_ERROR.
                                string strDirectory = (string)cmdArgs[0];

                                if (!String.IsNullOrEmpty(strDirectory.Trim()))
                                {
                                    // Check if the directory exist
                                    DirectoryInfo di = new DirectoryInfo(strDirectory);
                                    // The folder must exist and be neither hidden nor a system
                                    // folder; any of these conditions gives SCAN_FOLDER_ERROR.
                                    if (!di.Exists || ((di.Attributes & FileAttributes.Hidden) != 0 || (di.Attributes & FileAttributes.System) != 0))
                                    {
                                        eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.SCAN_FOLDER_ERROR, Resources.FOLDER_EXIST_ERROR);
                                    }
                                }
                                else
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.SCAN_FOLDER_ERROR, Resources.FILE_EMPTY_ERROR);
                                }
                            }
                            else
                            {
                                // Reached only while a command is running, so SCAN_CMD_EXECUTING
                                // is always set here.
                                eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs((ushort)ErrorCodesG.SCAN_CMD_EXECUTING, Resources.CTRL_BUSY) : null;
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    // This and the following query and maintenance cases only require the
                    // controller to be idle, each reporting its own busy code.
                    case CommandType.GetState:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.GET_STATUS_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.GetDeviceCashUnits:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.GET_REF_UNIT_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.GetIOPort:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.PORTIO_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.GetNoteSignature:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.NOTE_SIGNATURE_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;

                        }
                        break;

                    case CommandType.ExtractTransactions:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.EXTRACT_TRN_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    // Emptying a unit also requires that no cash unit is in Manipulated state.
                    case CommandType.EmptyUnit:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.EMPTY_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }
                            else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.EMPTY_INVALID_CU_STATE, Resources.INVALID_CU_STATE);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    // Refilling is refused on the same two conditions as emptying, with
                    // replenish-specific codes.
                    case CommandType.RefillUnit:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.REPLENISH_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }
                            else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.REPLENISH_INVALID_CU_STATE, Resources.INVALID_CU_STATE);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.ResetUnit:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.RESET_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.SetDeviceCashUnits:
                        {
                            bool hasBills = Utilities.HasBills(cmdArgs);

                            // The busy check applies only when bills are present; with no bills
                            // the result is false and eoa stays null.
                            if (hasBills && executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.SET_UNIT_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = hasBills && eoaError == null;
                        }
                        break;

                    case CommandType.SetAcceptedNotes:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ACCEPTED_NOTES_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }
                            else
                            {
                                // cmdArgs[0] must be a Currency array. Each requested NoteID is
                                // matched against supportedNotes, and the matches are collected
                                // only to be counted.
                                Currency[] argNotes = (Currency[])cmdArgs[0];
                                List<Currency> listNotes = new List<Currency>();

                                foreach (Currency note in argNotes)
                                {
                                    // Find the right currency via ID
                                    Currency currency = supportedNotes.FirstOrDefault(b => b.NoteID == note.NoteID);
                                    // A match counts only if its NoteID is non-zero.
                                    if (currency.NoteID != 0)
                                    {
                                        // Currency found, add it to the list
                                        listNotes.Add(currency);
                                    }
                                }

                                // The request is accepted when at least one requested note
                                // matched. For example, requests {5, 7} with only 5 supported and
                                // non-zero give a count of 1, so the request is valid.
                                if (listNotes.Count == 0)
                                {
                                    eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.ACCEPTED_NOTES_ERROR, Resources.NOTE_ID_ERROR);
                                }
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.CancelLastCommand:
                        {
                            if (!IsConnected)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.CANCEL_NOT_POSSIBLE, Resources.CANCEL_ERROR);
                            }
                            else
                            {
                                // Cancel is allowed only when the last issued known command,
                                // kcIssued, is one of the nine listed. Any other value returns
                                // false without error args.
                                switch (kcIssued)
                                {
                                    case KnownCommands.ST:
                                    case KnownCommands.TO:
                                    case KnownCommands.IV:
                                    case KnownCommands.WC:
                                    case KnownCommands.RS:
                                    case KnownCommands.PN:
                                    case KnownCommands.S3:
                                    case KnownCommands.TC:
                                    case KnownCommands.WP:
                                        blValid = true;
                                        break;
                                }
                            }
                        }
                        break;

                    case CommandType.UpdateFirmware:
                        {
                            // Firmware update needs an idle controller, with cmdArgs[0] equal to
                            // this controller's model and cmdArgs[1] a directory path. A busy
                            // controller or another model returns false with eoa null.
                            if (executingCommand == CommandType.None && (SupportedModel)cmdArgs[0] == SupportedModel.G960_DL)
                            {
                                DirectoryInfo di = new DirectoryInfo((string)cmdArgs[1]);
                                // The directory must exist and be neither hidden nor system, the
                                // same rule ScanMedia applies.
                                eoaError = di.Exists && ((di.Attributes & FileAttributes.Hidden) == 0 && (di.Attributes & FileAttributes.System) == 0) ? null : new ErrorOccurredEventArgs((ushort)ErrorCodesG.UPDATEFW_DIRECTORY_ERROR, Resources.FOLDER_EXIST_ERROR);
                                blValid = eoaError == null;
                            }
                        }
                        break;

                    case CommandType.OpenShutter:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.OPEN_SHUTTER_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.CloseShutter:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.CLOSE_SHUTTER_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.ExtractDeviceLog:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.EXTRACT_DEVICE_LOG_CMD_EXECUTING, Resources.CTRL_BUSY);
                            }

                            blValid = eoaError == null;
                        }
                        break;

                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                    case CommandType.SetEncryptionKey:
                        // These three are accepted while connected even when another command is
                        // executing.
                        blValid = true;
                        break;
                }
            }
            else
            {
                // Only Connect, Disconnect, ArchiveLogs and ClearLogs pass without a connection;
                // SetEncryptionKey and all others get NO_CONNECTION.
                switch (cmdType)
                {
                    case CommandType.Connect:
                    case CommandType.Disconnect:
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                        blValid = true;
                        break;

                    default:
                        eoaError = new ErrorOccurredEventArgs((ushort)ErrorCodesG.NO_CONNECTION, Resources.NO_CONNECTION_ERROR);
                        break;
                }
            }

            // eoa is always assigned, including null, so the caller's earlier value never survives
            // the call.
            eoa = eoaError;
            return blValid;
        }

        #endregion Methods

        #endregion
    }
}
