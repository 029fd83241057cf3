/*
 * Manages a cash-handling device of the G60 model and decides which commands it may run at any
 * moment. The constructor stores the fixed encryption key and calls Init. Init builds the
 * position, currency and command tables, loads settings and maintenance data, creates the driver,
 * and subscribes to the driver's completion, error and progress events. CanExecuteCommand is the
 * gate callers use before issuing a command. It checks the connection state, whether a command is
 * already running (executingCommand not zero), whether any cash unit is in the Manipulated state,
 * the arguments passed, and for some commands the last issued known command (kcIssued). It returns
 * a yes or no answer, and fills in error details through its ref parameter.
 */
namespace BelvaNia.Models.G60
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using DLib;
    using BelvaNia.Models;

    /// <summary>
    /// D-level controller class for the G60
    /// </summary>
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>Device driver</summary>
        private G60DLevelDriver dLevel = null;

        /// <summary>Encryption key</summary>
        private byte[] encryptionKeyFixed = null;

        /// <summary>Session encryption key</summary>
        private byte[] encryptionKeySession = null;

        /// <summary>
        /// Fixed encryption key temporarily saved when enabling a non-fixed encryption key
        /// </summary>
        private byte[] encryptionKeyFixedTemp = null;

        /// <summary>Device state</summary>
        private DeviceState deviceState;

        /// <summary>List of supported note codes</summary>
        private Dictionary<string, byte> listCurrencyToCode = new Dictionary<string, byte>();

        /// <summary>List of supported note names</summary>
        private Dictionary<byte, string> listCodeToCurrency = new Dictionary<byte, string>();

        /// <summary>List of supported denominations</summary>
        private Dictionary<float, byte> listDenominationToCode = new Dictionary<float, byte>();

        /// <summary>List of supported denominations</summary>
        private Dictionary<byte, float> listCodeToDenomination = new Dictionary<byte, float>();

        /// <summary>List of supported notes</summary>
        private List<Currency> supportedNotes = new List<Currency>();

        /// <summary>List of available notes</summary>
        private List<Currency> availableNotes = new List<Currency>();

        /// <summary>Cash units</summary>
        private List<CashUnit> cashUnits = new List<CashUnit>();

        /// <summary>Cash units dispensed</summary>
        private List<CashUnit> cashUnitsDispensed = new List<CashUnit>();

        /// <summary>Accepted destinations</summary>
        private NoteLocation[] acceptedDestinations = null;

        /// <summary>Unit positions</summary>
        private CashUnitPosition[] unitPositions = null;

        /// <summary>Unit positions found present</summary>
        private CashUnitPosition[] presentUnits = null;

        /// <summary>Storage module sensors readings</summary>
        private List<byte> sensorlLevelValue = new List<byte>();

        /// <summary>List of replaceable parts</summary>
        private List<PartInfo> partsRequiringService = new List<PartInfo>();

        /// <summary>Notes cashed in</summary>
        private List<NoteDenominationAmount> cashedInNotes = new List<NoteDenominationAmount>();

        /// <summary>FW Upload</summary>
        private Dictionary<string, UploadChunk> fwUpload = null;

        /// <summary>Notes processed on acceptance</summary>
        private List<ProcessedNote> processedNotes = null;

        /// <summary>Processed note signature</summary>
        private NoteSignature processedSignature = null;

        /// <summary>Indicates if the cash units changed since last check</summary>
        private bool blUnitsChanded = true;

        /// <summary>Information on the banknote validator</summary>
        private List<byte[]> bvInfo = null;

        /// <summary>Information on the log</summary>
        private List<byte[]> logInfo = null;

        /// <summary>Error that occurred when attempting to extract the logs</summary>
        private string strLogError = string.Empty;

        /// <summary>List of transactionless commands</summary>
        private List<string> transactionlessCommands = null;

        /// <summary>IO port reading</summary>
        private byte[] ioPortReading = null;

        /// <summary>Maintenance required</summary>
        private byte[] maintRequired = null;

        /// <summary>Note signatures</summary>
        private List<NoteSignature> signatures = null;

        /// <summary>Applied cash units</summary>
        private CashUnit[] appliedCashUnits = null;

        /// <summary>Rejected notes by the note validator</summary>
        private uint uiRejectedNotes = 0;

        /// <summary>Number of blocks worth of BV state data</summary>
        private uint uiBVBlockNumber = 0;

        /// <summary>ID call required</summary>
        private bool blIDCallRequired = false;

        /// <summary>Extract log(s)</summary>
        private bool blExtractLog = false;

        /// <summary>Log(s) extracted</summary>
        private bool blLogExtracted = false;

        /// <summary>RAS control timer</summary>
        private Timer timerRASControl = null;

        /// <summary>
        /// Event raised to suspend the RAS timer while SetTransactionMode is executed
        /// </summary>
        private ManualResetEvent eventRASRunning = null;

        /// <summary>
        /// Event raised to signal that the logs are being extracted
        /// </summary>
        private ManualResetEvent eventExtractingMaintenanceLogs = null;

        /// <summary>Unit state watch timer</summary>
        private Timer timerUnitStateWatch = null;

        /// <summary>Previous module state bytes</summary>
        private byte[] previousModuleState = null;

        /// <summary>Previous near-end state bytes</summary>
        private byte[] previousNearEndState = null;

        /// <summary>Event raised to suspend the unit state watch timer</summary>
        private ManualResetEvent eventSuspendTimer = null;

        /// <summary>Event raised when a status is available</summary>
        private ManualResetEvent eventUnitStateAvailable = null;

        /// <summary>F0-state parameter</summary>
        private DParameter f0UnitState = null;

        /// <summary> State renort parameter</summary>
        private DParameter pa2 = new DParameter("A2", null);

        /// <summary> Device information parameter</summary>
        private DParameter pa5 = new DParameter("A5", null);

        /// <summary>Device information parameter</summary>
        private DParameter i3DevInfo = null;

        /// <summary>Command queue entry for the heartbeat command</summary>
        private CommandQueueEntry cqeHeartbeat = null;

        /// <summary>List of commands and command timeouts</summary>
        private List<CommandExecutionEntry> configurationQueue =
            new List<CommandExecutionEntry>();

        /// <summary>List of sensors to watch for changes and propagate when necessary</summary>
        private Dictionary<string, SensorInfo> sensorsToWatch = new Dictionary<string, SensorInfo>();

        /// <summary>Main control thread</summary>
        private Thread threadMainControl = null;

        /// <summary>Event raised to exit the main control thread</summary>
        private ManualResetEvent eventExitMainThread = null;

        /// <summary>Event raised when the main control thread has exited</summary>
        private ManualResetEvent eventMainThreadExited = null;

        /// <summary>Event raised when a command is being executed by the device</summary>
        private ManualResetEvent eventExecutingCommand = null;

        /// <summary>Event raised when a command execution has completed</summary>
        private ManualResetEvent eventCommandExecuted = null;

        /// <summary>Event raised when an error execution is raised</summary>
        private ManualResetEvent eventErrorExecuting = null;

        /// <summary>Event raised when a low-level command is added to the internal queue</summary>
        private ManualResetEvent eventQueueAdded = null;

        /// <summary>Event raised when the heartbeat command needs to be executed</summary>
        private ManualResetEvent eventHeartbeat = null;

        /// <summary>Lock sync</summary>
        private object lockObject = new object();

        /// <summary>
        /// G60DLevelController constructor
        /// </summary>
        /// <param name="encryptionKey">Encryption key</param>
        public G60DLevelController(byte[] encryptionKey)
        {
            // Back UI dispatcher
            disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // The key must be stored before Init runs, because Init reads this field to decide
            // whether to create a session key and hand both keys to the driver. A null key leaves
            // the driver without any keys set.
            encryptionKeyFixed = encryptionKey;

            // The model is fixed to G60_DL, the same value that SelectedModel reports, so settings
            // and maintenance are always loaded for this model.
            Init(SupportedModel.G60_DL);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~G60DLevelController()
        {
            // The finalizer only drops the reference to the driver. It performs no other cleanup.
            if (dLevel != null)
            {
                dLevel = null;
            }
        }

        /// <summary>
        /// Gets the supported model type
        /// </summary>
        public override SupportedModel SelectedModel
        {
            // The value is constant and does not depend on the model argument that was passed to
            // Init.
            get { return SupportedModel.G60_DL; }
        }

        /// <summary>
        /// Initialize 
        /// </summary>
        /// <param name="model"></param>
        public override void Init(SupportedModel model)
        {
            // The three table-building calls run first, before the settings, maintenance and
            // driver objects are created or any driver event is subscribed.
            InitializePositions();
            InitializeCurrencyMaps();
            InitializeTransactionlessComands();

            // The Settings object is created and initialized for the model before ReadSettings is
            // called, so the read happens against the model that was just set.
            unitSettings = new Settings();
            unitSettings.Init(model);
            unitSettings.ReadSettings();

            // Maintenance is initialized for the same model. Nothing is read from it at this
            // point.
            unitMaintenance = new Maintenance();
            unitMaintenance.Init(model);

            // Each call to Init creates a new driver instance. The three handlers attached below
            // are how command completions, errors and progress reports from the driver reach this
            // controller.
            dLevel = new G60DLevelDriver();
            dLevel.CommandExecuted += new CommandCompletedDelegate(dLevel_CommandExecuted);
            dLevel.ErrorOccurred += new ErrorOccurredDelegate(dLevel_ErrorOccurred);
            dLevel.ProgressReceived += new ProgressReceivedDelegate(dLevel_ProgressReceived);

            // A session key is made only when a fixed key was supplied. It is the 16-byte array of
            // a new GUID, so each Init produces a different session key, and both keys are then
            // passed to the driver together.
            if (encryptionKeyFixed != null)
            {
                encryptionKeySession = Guid.NewGuid().ToByteArray();
                dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
            }
        }

        /// <summary>
        /// Determines if the device can execute the command in its current condition
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="cmdArgs">Command arguments</param>
        /// <returns>True if the command can be executed on the device, false otherwise</returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref BelvaNia.ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // These defaults mean that any command type with no matching case is refused with no
            // error details. For example, Connect while already connected falls through the switch
            // and returns false with eoa set to null.
            bool blRet = false;
            BelvaNia.ErrorOccurredEventArgs eoaRet = null;

            // While connected, each command type is judged by its own case. While disconnected,
            // only Connect, Reconnect, ArchiveLogs and ClearLogs are allowed.
            if (IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        {
                            // An executingCommand value of zero means no command is running.
                            // Disconnecting or reconnecting is refused with a busy error while a
                            // command is in progress.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.DisconnectError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = (eoaRet == null);
                            break;
                        }
                    case CommandType.DispenseCash:
                        {
                            // When the arguments hold no bills, the busy and cash-unit checks are
                            // skipped and the result is false with no error details.
                            bool iCount = Utilities.HasBills(cmdArgs);

                            if (iCount)
                            {
                                if (executingCommand != 0)
                                {
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.DispenseError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                }
                                else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                                {
                                    // Even when the controller is idle, a single cash unit in the
                                    // Manipulated state blocks dispensing.
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.DispenseError, BelvaNia.Properties.Resources.INVALID_CU_STATE, 0);
                                }
                            }

                            // Worked example: bills present, idle, and no Manipulated unit gives
                            // true. Bills present while a command runs gives false with a busy
                            // error. No bills at all gives false with a null error.
                            blRet = iCount && eoaRet == null;
                            break;
                        }
                    case CommandType.AcceptCash:
                        {
                            // Async execution (eg: post-acceptance or post re-entry command while accepting)
                            if (executingCommand == 0)
                            {
                                // Acceptance is refused while any cash unit is Manipulated. The
                                // break leaves blRet false with the cash-unit error set.
                                if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                                {
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.AcceptError, BelvaNia.Properties.Resources.INVALID_CU_STATE, 0);
                                    break;
                                }

                                // The initial-conditions check decides the result. On failure, the
                                // reported code is whatever usErrorCode holds at this point.
                                if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, true))
                                {
                                    blRet = true;
                                }
                                else
                                {
                                    // The error code comes from usErrorCode rather than a fixed
                                    // ErrorConditions value, unlike the other refusals in this
                                    // method.
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs(usErrorCode, BelvaNia.Properties.Resources.INVALID_STATE, 0);
                                }
                            }
                            else
                            {
                                // Async execution of post-acceptance commands
                                if (kcIssued == KnownCommands.BD ||
                                    kcIssued == KnownCommands.BZ)
                                {
                                    // While a command runs, acceptance can continue only when the
                                    // last issued known command is BD or BZ and asyncExecution is
                                    // set. Otherwise an invalid-state error is returned.
                                    if (!asyncExecution)
                                    {
                                        eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.AcceptError, BelvaNia.Properties.Resources.INVALID_STATE, 0);
                                        break;
                                    }

                                    // The first argument, cast to bool, becomes the answer
                                    // directly. If cmdArgs is null or its first element is not a
                                    // bool, this line throws instead of returning false.
                                    blRet = (bool)cmdArgs[0];
                                }
                                else
                                {
                                    // Any other running command makes acceptance wait behind it,
                                    // so a busy error is reported.
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.AcceptError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                }
                            }
                            break;
                        }
                    case CommandType.RollbackAcceptCash:
                        {
                            // Rollback follows the acceptance rules but skips the Manipulated
                            // check. The result depends only on whether an error was produced.
                            if (executingCommand == 0)
                            {
                                if (!VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, true))
                                {
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs(usErrorCode, BelvaNia.Properties.Resources.INVALID_STATE, 0);
                                }
                            }
                            else
                            {
                                if (kcIssued == KnownCommands.BD ||
                                    kcIssued == KnownCommands.BZ)
                                {
                                    // BD or BZ running with asyncExecution set leaves eoaRet null,
                                    // so rollback is allowed during those commands.
                                    if (!asyncExecution)
                                    {
                                        eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.RollbackAcceptError, BelvaNia.Properties.Resources.INVALID_STATE, 0);
                                    }
                                }
                                else
                                {
                                    // Any other running command is reported as busy for the
                                    // rollback.
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.RollbackAcceptError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                                }
                            }

                            // Rollback has no extra argument check: no error means true.
                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ScanMedia:
                        {
                            if (executingCommand == 0)
                            {
                                // The first argument is cast to string, so it must be a string
                                // path. Calling Trim on a null path would throw.
                                string file = (string)cmdArgs[0];

                                // A path that is empty or only whitespace is rejected with the
                                // empty-file error instead of being checked on disk.
                                if (!string.IsNullOrEmpty(file.Trim()))
                                {
                                    // The path must be an existing directory that is neither
                                    // hidden nor a system folder. For example, an existing folder
                                    // carrying the Hidden attribute yields the folder error.
                                    // DirectoryInfo.Exists is false for a path that names a file.
                                    DirectoryInfo diFile = new DirectoryInfo(file);
                                    eoaRet = diFile.Exists &&
                                        ((diFile.Attributes & System.IO.FileAttributes.Hidden) == 0) &&
                                        ((diFile.Attributes & System.IO.FileAttributes.System) == 0) ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ScanMediaError, BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR, 0);
                                }
                                else
                                {
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ScanMediaError, BelvaNia.Properties.Resources.FILE_EMPTY_ERROR, 0);
                                }
                            }
                            else
                            {
                                // This branch is reached only while a command is running, so it
                                // produces the busy error.
                                eoaRet = executingCommand != 0 ? new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ScanMediaError, BelvaNia.Properties.Resources.CTRL_BUSY, 0) : null;
                            }

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.GetState:
                        {
                            // State queries need nothing more than an idle controller.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.GetStateError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.GetDeviceCashUnits:
                        {
                            // Reading cash units is likewise allowed only when no command is
                            // running.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.GetCashUnitsError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.GetIOPort:
                        {
                            // Reading the IO port follows the same idle-only rule.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.GetIOPortError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.GetNoteSignature:
                        {
                            // Fetching a note signature is allowed only while idle.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.GetNoteSignatureError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ExtractTransactions:
                        {
                            // Transaction extraction is refused with a busy error while another
                            // command runs.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ExtractTransactionsError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.EmptyUnit:
                        {
                            // Emptying a unit needs both an idle controller and no Manipulated
                            // cash unit. The busy check is made first, so it wins when both
                            // conditions fail.
                            if (executingCommand != 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.EmptyUnitError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                            }
                            else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.EmptyUnitError, BelvaNia.Properties.Resources.INVALID_CU_STATE, 0);
                            }

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.RefillUnit:
                        {
                            // Refilling uses the same two checks in the same order as emptying.
                            if (executingCommand != 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.RefillUnitError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                            }
                            else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.RefillUnitError, BelvaNia.Properties.Resources.INVALID_CU_STATE, 0);
                            }

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ResetUnit:
                        {
                            // Resetting a unit only requires that no command is running.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ResetUnitError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.SetDeviceCashUnits:
                        {
                            // The busy check applies only when bills are supplied.
                            bool blArgs = Utilities.HasBills(cmdArgs);

                            if (blArgs && executingCommand != 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.SetCashUnitError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                            }

                            // Worked example: bills supplied while idle gives true. No bills gives
                            // false with eoa null, even if a command is running.
                            blRet = blArgs && eoaRet == null;
                            break;
                        }
                    case CommandType.SetAcceptedNotes:
                        {
                            // Accepted-note settings are checked against the supported list only
                            // when idle.
                            if (executingCommand != 0)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.SetAcceptedNotesError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);
                            }
                            else
                            {
                                // The first argument must be a Currency array. Each requested note
                                // is matched by NoteID against supportedNotes, and the supported
                                // entry is kept rather than the one passed in.
                                Currency[] configNotes = (Currency[])cmdArgs[0];
                                List<Currency> newConfig = new List<Currency>();

                                foreach (Currency note in configNotes)
                                {
                                    Currency noteSel = supportedNotes.FirstOrDefault(b => b.NoteID == note.NoteID);
                                    // A match whose NoteID is 0 is not added, so requested IDs
                                    // that are not supported do not count.
                                    if (noteSel.NoteID != 0)
                                    {
                                        newConfig.Add(noteSel);
                                    }
                                }

                                // Worked example: requesting IDs 5 and 99 when only 5 is supported
                                // leaves one note, so the request is allowed. Requesting only 99
                                // leaves none and yields the note-ID error.
                                if (newConfig.Count == 0)
                                {
                                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.SetAcceptedNotesError, BelvaNia.Properties.Resources.NOTE_ID_ERROR, 0);
                                }
                            }

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.CancelLastCommand:
                        {
                            if (!IsConnected)
                            {
                                eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.CancelError, BelvaNia.Properties.Resources.CANCEL_ERROR, 0);
                                break;
                            }

                            // Whether a cancel is allowed depends only on the last issued known
                            // command. No error details are set in this switch, so a refused
                            // cancel returns false with eoa null.
                            switch (kcIssued)
                            {
                                case KnownCommands.DP: // Dispense cash
                                case KnownCommands.BK: // Block a cash unit
                                case KnownCommands.DB: // Rollback dispensed cash
                                case KnownCommands.NS: // Set banknote characteristics
                                case KnownCommands.MI: // Exercise modules
                                case KnownCommands.SS: // Reset banknote validator settings (settable)
                                case KnownCommands.MW: // Scan note bundle
                                    // These commands leave blRet false, so they cannot be
                                    // cancelled.
                                    break;
                                case KnownCommands.ST: // Adjust internal states
                                case KnownCommands.TO: // Set mode of operation
                                case KnownCommands.IV: // Swap banknote validator
                                case KnownCommands.WC: // Enter a call
                                case KnownCommands.CL: // Clear unit in accordance with S2 parameters
                                case KnownCommands.RS: // Reaset the unit
                                case KnownCommands.W1: // Change banknote validator settings
                                case KnownCommands.S1: // Update note settings
                                case KnownCommands.PN: // Put in test mode
                                    // These commands can be cancelled.
                                    blRet = true;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        }
                    case CommandType.UpdateFirmware:
                        {
                            // The first argument must be a SupportedModel and the second a folder
                            // path. A busy controller or a different model is refused without
                            // error details.
                            if (executingCommand != 0 || (SupportedModel)cmdArgs[0] != SupportedModel.G60_DL)
                            {
                                break;
                            }

                            // The firmware folder follows the same rules as the scan folder (it
                            // must exist and be neither hidden nor system), but failures report
                            // the invalid-firmware-folder code.
                            DirectoryInfo diFile = new DirectoryInfo((string)cmdArgs[1]);
                            eoaRet = diFile.Exists &&
                                ((diFile.Attributes & System.IO.FileAttributes.Hidden) == 0) &&
                                ((diFile.Attributes & System.IO.FileAttributes.System) == 0) ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.InvalidFWFolder, BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR, 0);

                            blRet = eoaRet == null;

                            break;
                        }
                    case CommandType.OpenShutter:
                        {
                            // Shutter operations are allowed only when idle.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.OpenShutterError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.CloseShutter:
                        {
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.CloseShutterError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ExerciseMotor:
                        {
                            // Exercising motors is refused with a busy error while a command runs.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ExerciseMotorError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ExerciseSolenoid:
                        {
                            // Exercising solenoids follows the same idle-only rule.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ExerciseSolenoidError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ExtractDeviceLog:
                        {
                            // Extracting the device log is allowed only when idle.
                            eoaRet = executingCommand == 0 ? null : new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.ExtractLogError, BelvaNia.Properties.Resources.CTRL_BUSY, 0);

                            blRet = eoaRet == null;
                            break;
                        }
                    case CommandType.ArchiveLogs:
                    case CommandType.ClearLogs:
                    case CommandType.SetEncryptionKey:
                        {
                            // Archiving or clearing logs and setting the encryption key are
                            // allowed whenever connected, even while a command is running.
                            blRet = true;
                            break;
                        }
                }
            }
            else
            {
                // Without a connection, connecting and reconnecting are the only device commands
                // allowed.
                if ((cmdType == CommandType.Connect || cmdType == CommandType.Reconnect))
                {
                    blRet = true;
                }
                else if (cmdType == CommandType.ArchiveLogs ||
                  cmdType == CommandType.ClearLogs)
                {
                    // Log archiving and clearing are also allowed while disconnected, without
                    // touching the device.
                    blRet = true;
                }
                else
                {
                    // Every other command while disconnected gets the no-connection error and a
                    // false result.
                    eoaRet = new BelvaNia.ErrorOccurredEventArgs((ushort)ErrorConditions.NoConnection, BelvaNia.Properties.Resources.NO_CONNECTION_ERROR, 0);
                }
            }
            
            // The ref parameter is assigned on every path that returns, including with null, so
            // the caller's earlier value is never kept.
            eoa = eoaRet;
            // The returned flag and eoa are set independently, so false can come with a null eoa.
            return blRet;
        }
    }
}
