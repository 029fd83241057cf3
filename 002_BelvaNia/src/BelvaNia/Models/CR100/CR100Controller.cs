/*
 * Drives a coin device through the CCTalk command set by turning public commands (connect, accept,
 * dispense, empty, reset, tests and firmware upload) into ordered lists of device commands. Public
 * methods and internal handlers append CCTCommandExecutionEntry lists to configurationQueue and
 * signal eventQueueAdded. MainControlThread then sends one device command at a time to the DLevel
 * driver and waits for eventCommandExecuted before it sends the next. Each completion arrives
 * through dLevel_CommandCompleted on a new thread, where ProcessCommandExecutedEvent updates
 * deviceState and cashUnits, may queue follow-up commands, and reports a command finished only
 * when IsLastCommandInQueue finds no foreground entries left. executingCommand is a bit set of the
 * public commands in progress, and InvokeCommandExecutedEvent clears their bits and releases
 * synchronous callers. Two timers add background entries of type None: a 900 ms poll when idle and
 * a 200 ms cash-in read while coins are being accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.IO;
using System.Xml;

using BelvaNia.Properties;

namespace BelvaNia.Models.CR100
{
    /// <summary>
    /// Pelvitia CR100 Series Controller Class
    /// </summary>
    internal class CR100Controller : DeviceControllerCCTalkBase
    {
        #region CR100 Variables

        /// <summary>
        /// Low-level driver that sends raw command bytes and raises CommandCompleted and
        /// ErrorOccurred. It is created and wired in Init, so every other method assumes Init has
        /// already run.
        /// </summary>
        private DLib.CR100DLevelDriver dLevel;
        /// <summary>
        /// Settings are read in Init and again in SetDeviceCashUnits. COMName, LimitLogDay,
        /// RepeatAcceptMode and AllowRollbackByAmount are resolved late-bound because the field is
        /// dynamic, so a misspelt member fails only at run time.
        /// </summary>
        private dynamic unitSettings;
        /// <summary>
        /// Supplies part descriptions for the motor and solenoid lists and decodes opto sensor
        /// bytes for GetState and GetIOPort.
        /// </summary>
        private Maintenance unitMaintenance;
        /// <summary>
        /// Binary log of sent commands, responses and raised events. It is created in
        /// StartMainControlThread, disposed in StopMainControlThread and recreated after ClearLogs,
        /// so it can be null between a disconnect and the next connect.
        /// </summary>
        private Logger logger;

        /// <summary>
        /// Dispatcher of the thread that built the controller. Driver errors are marshalled onto it
        /// with a blocking Invoke, so error delivery waits for as long as that thread is not
        /// processing its dispatcher queue.
        /// </summary>
        private Dispatcher disp;

        /// <summary>
        /// Coin channel (1 to 16, from the GetCoinID requests) to denomination, filled by
        /// ExtractCoinIDs. AcceptCash pairs its keys and values by position to turn an accepted
        /// denomination back into a channel enable bit.
        /// </summary>
        Dictionary<int, double> coinMap = new Dictionary<int, double>();
        /// <summary>
        /// Channel byte to denomination. Entries are added only while Connect, Reconnect or
        /// GetState is in progress, and an existing entry is never replaced.
        /// </summary>
        Dictionary<byte, double> denomMap = new Dictionary<byte, double>();
        /// <summary>
        /// Channel to the raw ASCII coin ID string returned by GetCoinID. It maps a hopper's UnitID
        /// back to a channel for CoinsAccepted audits, skips unprogrammed channels in cash box
        /// audits and picks the channel for coin-set firmware files.
        /// </summary>
        Dictionary<int, String> coinIDs = new Dictionary<int, String>();
        /// <summary>
        /// Denomination to cash unit position. The first distinct denomination seen becomes Bin1,
        /// the next Bin2 and so on, so coins of the same denomination share one position.
        /// </summary>
        Dictionary<double, CashUnitPosition> binMap = new Dictionary<double, CashUnitPosition>();
        /// <summary>
        /// File name to the remaining upload state, ordered by priority then name. The head entry
        /// is the file being sent, and it is removed once its buffer is used up.
        /// </summary>
        Dictionary<string, UploadChunk> fwUpload;

        /// <summary>
        /// Time of the last coin seen, or of every cash-in poll in repeat-accept mode. The cash-in
        /// session ends when the gap since this time exceeds the current accept timeout.
        /// </summary>
        DateTime lastDepositedTime = DateTime.Now;
        /// <summary>
        /// Refreshed on every SimplePoll completion, whatever its result.
        /// </summary>
        DateTime lastPingedTime = DateTime.Now;

        /// <summary>
        /// Last error from VerifyControllerConnected or UpdateFirmware. It is kept apart from the
        /// base usErrorCode, which carries device command results.
        /// </summary>
        protected ushort usLastError = 0;
        protected String strLastError = String.Empty;

        /// <summary>
        /// Seconds allowed before the first coin of a session; after a coin the three-second limit
        /// below applies. Example: with no coin, a cash-in poll 10.2 s after the channels opened
        /// ends the session; after a coin, 3.2 s without another coin ends it.
        /// </summary>
        private const double ACCEPT_TIMEOUT_INITIAL = 10.0;
        private const double ACCEPT_TIMEOUT_AFTER_INSERT = 3.0;

        #region CR100 Variables - Track State

        /// <summary>
        /// Fixed model identity used by callers to select this controller.
        /// </summary>
        public override SupportedModel SelectedModel
        {
            get
            {
                return SupportedModel.CR100;
            }
        }

        /// <summary>
        /// Reports this controller as a coin device; CanExecuteCommand and DispenseCash use the
        /// same type to filter coin entries.
        /// </summary>
        public override ControllerDeviceType DeviceType
        {
            get
            {
                return ControllerDeviceType.Coin;
            }
        }

        /// <summary>
        /// Snapshot returned by GetState and at the end of Connect. It is rebuilt on Connect and
        /// Reconnect and then filled piece by piece by completions: name, versions, status, motors,
        /// solenoids, currencies and sensors.
        /// </summary>
        private DeviceState deviceState;
        /// <summary>
        /// Currencies discovered through GetCoinID during connect. SetAcceptedNotes,
        /// SetDeviceCashUnits and CanExecuteCommand validate requests against it.
        /// </summary>
        private List<Currency> supportedCoins = new List<Currency>();
        /// <summary>
        /// One Note per coin detected in the current cash-in. The final audit of the session's
        /// balance refresh groups it into acceptedCoins.
        /// </summary>
        private List<Note> processedCoins = new List<Note>();
        /// <summary>
        /// Result of the last completed accept session, grouped by currency and denomination; it is
        /// also returned to synchronous AcceptCash callers.
        /// </summary>
        private List<NoteDenominationAmount> acceptedCoins = new List<NoteDenominationAmount>();
        /// <summary>
        /// Coins collected across accept sessions, used by RollbackAcceptCash to plan how many
        /// coins to purge back. A purge during dispense or rollback clears it, as does AcceptCash
        /// with finish.
        /// </summary>
        private List<NoteDenominationAmount> depositedCoins = new List<NoteDenominationAmount>();
        /// <summary>
        /// Cash unit values taken before accept, dispense, empty or rollback. ExtractUpdatedUnits
        /// and ExtractUpdatedCoins compare current units with it by Number.
        /// </summary>
        private List<CashUnit> preCommandBalance;
        /// <summary>
        /// Live cash unit table keyed by position. Entries are read, changed and written back as
        /// whole values, which is the pattern every extract method follows.
        /// </summary>
        private Dictionary<CashUnitPosition, CashUnit> cashUnits = new Dictionary<CashUnitPosition, CashUnit>();
        /// <summary>
        /// Positions the device reported, either as coin bins or as the cash box;
        /// SetDeviceCashUnits rejects any other position.
        /// </summary>
        private List<CashUnitPosition> presentUnits;
        /// <summary>
        /// Target counts requested by EmptyUnit(CashUnit[]). Each PurgeHopper completion copies the
        /// matching target into the live unit.
        /// </summary>
        private List<CashUnit> emptyingUnits;

        /// <summary>
        /// True from opening an accept session until it is closed. While it is true the main thread
        /// keeps the poll timer suspended, and CanExecuteCommand lets an async finish request
        /// through.
        /// </summary>
        private bool blAcceptingCash = false;
        /// <summary>
        /// Set by a finish request or by the accept timeout. It switches GetCashIn completions from
        /// counting coins to starting the balance refresh.
        /// </summary>
        private bool blFinishingCashIn = false;
        /// <summary>
        /// Whether any coin arrived in this session; it selects between the two accept timeouts.
        /// </summary>
        private bool blInserted = false;
        /// <summary>
        /// Set when CancelLastCommand hits a cash-in poll. It stops deposit times from being
        /// refreshed so the timeout ends the session, and it adds a CancelLastCommand report after
        /// the accept result.
        /// </summary>
        private Boolean blCancelling;
        /// <summary>
        /// True from ResetDevice until the post-reset activity check finds the device idle; it
        /// keeps polling suspended for that whole time.
        /// </summary>
        private Boolean blResetting = false;
        /// <summary>
        /// Set when a rollback interrupts an open accept session. The activity handler then drops
        /// the AcceptCash bit silently instead of reading a last cash-in.
        /// </summary>
        private bool blCashInAbortFinish = false;
        /// <summary>
        /// Cleared when the inhibit-all response closes an accept session and set again by any
        /// DispenseCash completion. An idle activity result queues CheckLastCashIn only while it is
        /// clear, so the zero-amount dispense inside the balance refresh does not restart cash-in
        /// reading.
        /// </summary>
        private bool blFlushing = true;
        /// <summary>
        /// True while RollbackAcceptCash waits for its preliminary cash unit refresh. The last
        /// audit of that refresh then only wakes the waiter and does not report RollbackAcceptCash
        /// as finished.
        /// </summary>
        private bool blRefreshing = false;

        /// <summary>
        /// Both solenoid selector bytes packed with BitConverter, so the solenoid timer can rebuild
        /// the same test command for each repeat.
        /// </summary>
        private ushort usSolenoid;
        /// <summary>
        /// Milliseconds left in a motor or solenoid test; each one-second timer tick subtracts
        /// 1000.
        /// </summary>
        private long lDuration = 0;
        /// <summary>
        /// Requested test length. Zero means a single command with no repeat timer, and this
        /// changes when the TestSolenoids and TestMotors completions report.
        /// </summary>
        private long lOriginalDuration = 0;
        /// <summary>
        /// Motor code of the last RunMotor call; StopMotorTimer reuses it to send the stop command
        /// to the same motor.
        /// </summary>
        private string strExercisingMotor = String.Empty;

        #endregion

        #region CR100 Variables - CCTalk Commands

        /// <summary>
        /// Running deposit total from the previous GetCashIn reading. It is zeroed together with
        /// ClearCounts at session start, so each change in the total counts as one coin.
        /// </summary>
        private UInt32 uiLastDeposit = 0;
        /// <summary>
        /// Bytes from GetOptoStates and GetInputLines responses, appended in arrival order. It is
        /// reset to empty before each GetState or GetIOPort so readings do not pile up.
        /// </summary>
        private byte[] ioPortReading;
        /// <summary>
        /// Status bits that must all read clear in an activity response before the device counts as
        /// idle. Whoever calls CheckActivity sets it first.
        /// </summary>
        private ushort usActivityMask = new ushort();
        /// <summary>
        /// Ordered pending entries, each with a command type, a list of device commands and an
        /// optional finished event. The list is also the lock object for every access from the main
        /// thread, timers, completion threads and callers.
        /// </summary>
        private List<CCTCommandExecutionEntry> configurationQueue = new List<CCTCommandExecutionEntry>();
        /// <summary>
        /// Command type to the AutoResetEvent a synchronous caller waits on. Connect and Disconnect
        /// add theirs directly; for other commands the main thread adds it when it first pops the
        /// entry. InvokeCommandExecutedEvent removes it.
        /// </summary>
        private Dictionary<CommandType, AutoResetEvent> finishedEvents = new Dictionary<CommandType, AutoResetEvent>();
        /// <summary>
        /// Command type to the blAsync value given when the command started. It is passed as the
        /// last argument of each CommandExecutedEventArgs and removed when the command is reported.
        /// </summary>
        private Dictionary<CommandType, Boolean> syncFlags = new Dictionary<CommandType, Boolean>();
        /// <summary>
        /// SimplePoll command reused by every state-watch tick; StartStateWatchTimer replaces it on
        /// each call.
        /// </summary>
        private CCTCommand commandUnitState;
        /// <summary>
        /// GetCashIn command reused by every cash-in watch tick; it is built once in
        /// InitCashInWatchTimer.
        /// </summary>
        private CCTCommand commandCashInWatch;

        #endregion

        #region CR100 Variables - Threads

        /// <summary>
        /// Runs MainControlThread. StartMainControlThread creates it only when it is null, and
        /// StopMainControlThread joins it and sets it back to null.
        /// </summary>
        private Thread threadMainControl = null;
        /// <summary>
        /// 900 ms poll timer. The idle activity path also checks whether it exists to decide
        /// whether polling must be started.
        /// </summary>
        private System.Threading.Timer timerUnitStateWatch = null;
        /// <summary>
        /// Set by StopMainControlThread to end MainControlThread. As index 0 of the wait array it
        /// wins over the other two signals.
        /// </summary>
        private ManualResetEvent eventExitMainThread = null;
        /// <summary>
        /// Set by MainControlThread as its last act, so StopMainControlThread can wait for the loop
        /// to finish before joining.
        /// </summary>
        private ManualResetEvent eventMainThreadExited = null;
        /// <summary>
        /// Set while a device command is outstanding. The queue-added path sends nothing while it
        /// is set, so at most one command is on the wire at a time.
        /// </summary>
        private ManualResetEvent eventExecutingCommand = null;
        /// <summary>
        /// Set at the end of every completion; it lets the main thread send the next queued
        /// command.
        /// </summary>
        private ManualResetEvent eventCommandExecuted = null;
        /// <summary>
        /// Set when a completion failed. The main thread then discards the rest of the head entry
        /// if that entry belongs to a flagged command.
        /// </summary>
        private ManualResetEvent eventErrorExecuting = null;
        /// <summary>
        /// Set whenever an entry is queued; it wakes the main thread when nothing is in flight.
        /// </summary>
        private ManualResetEvent eventQueueAdded = null;
        /// <summary>
        /// Set means the state-watch poll is suspended. Sending any command sets it, and the main
        /// thread resets it when the queue runs dry and the device is neither accepting nor
        /// resetting.
        /// </summary>
        private ManualResetEvent eventSuspendTimer = null;
        /// <summary>
        /// Created, reset and discarded together with the state-watch timer.
        /// </summary>
        private ManualResetEvent eventUnitStateAvailable = null;
        /// <summary>
        /// Set by CheckActivity, so the next activity status response is handled as an idle check
        /// rather than as a plain status read.
        /// </summary>
        private ManualResetEvent eventCheckingActivity = null;
        private ManualResetEvent eventDeviceReady = null;

        /// <summary>
        /// One-second timer shared by motor and solenoid tests, so only one such test runs at a
        /// time.
        /// </summary>
        private System.Threading.Timer timerMechanicalTest = null;
        /// <summary>
        /// When set, the solenoid timer stops queuing repeats.
        /// </summary>
        private ManualResetEvent eventSuspendSolenoidTimer = null;

        /// <summary>
        /// 200 ms timer that queues GetCashIn reads while the accept channels are open.
        /// </summary>
        private System.Threading.Timer timerCashInWatch = null;
        /// <summary>
        /// When set, cash-in watch ticks queue nothing. It starts set and is reset only by
        /// StartCashInWatchTimer.
        /// </summary>
        private ManualResetEvent eventSuspendCashInWatchTimer = null;

        #endregion

        #region CR100 Variables - Enums

        /// <summary>
        /// Audit counter selectors sent as the first data byte of GetAuditCounter and
        /// ClearAuditCounter. ExtractAuditData parses the byte back with Enum.Parse on its numeric
        /// text, so a value outside this list is ignored by the switch rather than rejected.
        /// </summary>
        private enum AuditType : int
        {
            MotorStarts = 20,
            MotorStalls = 21,
            MotorJams = 22,
            TotalAccepted = 23,
            TotalDispensed = 26,
            TotalJams = 27,
            TotalEmpty = 28,
            TotalFaults = 29,
            TotalFull = 30,
            TotalCoinsPurged = 31,
            TotalNewSerials = 33,
            TotalCashBoxIns = 34,
            TotalCashBoxSessionIns = 35,
            SingStarts = 40,
            SingStalls = 41,
            SingJams = 42,
            ConveyorStarts = 50,
            ConveyorStalls = 51,
            ConveyorJams = 52,
            CarouselStarts = 60,
            CarouselStalls = 61,
            CarouselJams = 62,
            CoinsAccepted = 70,
            HopperDispensed = 80,
            HopperJams = 81,
            HopperEmpty = 82,
            HopperFaults = 83,
            HopperNewSerials = 84,
            HopperFull = 85,
            HopperCoinsPurged = 87,
            CashBoxCashIns = 92,
            CashBoxSessionCashIns = 93,
        }

        /// <summary>
        /// Field selectors sent as the second data byte of GetControllerManifest, after a target
        /// byte that is the hopper number plus 2.
        /// </summary>
        private enum ManifestType : int
        {
            SWRevision = 1,
            ManufacturerID = 2,
            EquipmentCategoryID = 3,
            ProductCode = 4,
            SerialNUmber = 5,
            HighLowStatus = 6,
            HopperCoinID = 7,
            HopperCapacity = 8,
            BootloaderRevision = 9,
            HopperType = 10,
            DatabaseVersion = 11,
        }

        #endregion

        #endregion CR100 Variables

        #region CR100 Methods


        #region CR100 Methods - Management

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="encryptionKey"></param>
        public CR100Controller( byte[] encryptionKey )
        {
            // Captures the dispatcher of the creating thread for dLevel_ErrorOccurred; this is
            // done before Init creates the driver whose events use it.
            this.disp = Dispatcher.CurrentDispatcher;
            
            Init(SupportedModel.CR100);
        }

        /// <summary>
        /// Destructor method
        /// </summary>
        ~CR100Controller()
        {
            // Only drops the driver reference. The main thread, timers and driver connection are
            // shut down by Disconnect, not here.
            if (this.dLevel != null)
            {
                this.dLevel = null;
            }
        }

        /// <summary>
        /// Performs initialization
        /// </summary>
        /// <param name="model"></param>
        public override void Init(SupportedModel model)
        {
            // Order matters: the currency maps and cash-in watch objects come first, settings are
            // read before the driver is built, and the handlers are attached before any connect
            // can produce a completion.
            InitializeCurrencyMaps();
            InitCashInWatchTimer();

            // Settings and maintenance objects are initialised for the model passed in, although
            // the constructor always passes CR100.
            this.unitSettings = new Settings();
            this.unitSettings.Init(model);
            this.unitSettings.ReadSettings();

            this.unitMaintenance = new Maintenance();
            this.unitMaintenance.Init(model);

            // Replaces the driver; handlers are attached to the new instance only.
            this.dLevel = new DLib.CR100DLevelDriver();
            this.dLevel.CommandCompleted += dLevel_CommandCompleted;
            this.dLevel.ErrorOccurred += dLevel_ErrorOccurred;
        }

        /// <summary>
        /// Checks if command can be executed
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="eoa"></param>
        /// <param name="cmdArgs"></param>
        /// <returns>True/False</returns>
        public override Boolean CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, Object[] cmdArgs = null)
        {
            // Decides whether a command may start now and returns any refusal reason through eoa.
            // A false result with a null eoa is a refusal without a reason, for example an async
            // AcceptCash call that is not a finish, or UpdateFirmware for another model.
            Boolean retVal = false;
            ErrorOccurredEventArgs localEoa = null;

            // executingCommand is a flag set; a negative value is reset to None before the
            // comparisons below.
            if (this.executingCommand < 0)
            {
                this.executingCommand = CommandType.None;
            }

            // While disconnected only Connect passes this gate; Disconnect, ResetUnit and
            // Reconnect skip it and are judged by the switch.
            if (!cmdType.Equals(CommandType.Disconnect) && cmdType != CommandType.ResetUnit && cmdType != CommandType.Reconnect && !this.IsConnected)
            {
                if (cmdType.Equals(CommandType.Connect))
                {
                    retVal = true;
                }
                else
                {
                    localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.NoControl, Resources.NO_CONNECTION_ERROR, 0);
                }
            }
            else
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        // Most commands are refused with Busy while any flag is set, because the
                        // device handles one command sequence at a time.
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.DispenseCash:
                        if (this.executingCommand != CommandType.None)
                        {
                            localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        }
                        else
                        {
                            // The third argument drops units whose capacity reads Empty.
                            // GetDeviceCashUnits(false) first runs a full synchronous refresh
                            // through the queue, so this check blocks until the device answers.
                            Boolean blExcludeLowAndEmpty = (Boolean)cmdArgs[2];
                            List<CashUnit> cashOnDevice = ((CashUnit[])GetDeviceCashUnits(false)).Where(g => g.Position != CashUnitPosition.CashBox && g.Count > 0 && g.Status == CashUnitStatus.OK && (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true)).ToList();

                            // By denomination: each coin entry must be covered by the summed
                            // counts of usable units with the same currency and denomination.
                            // Example: asking for 5 coins of 0.20 from hoppers holding 3 and 1
                            // fails.
                            if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                            {
                                foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Coin))
                                {
                                    if (cashOnDevice.Where(g => g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination)).Sum(g => (long)g.Count) < nda.Amount)
                                    {
                                        localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.ParameterError, Resources.CANOT_DISPENSE_AMOUNT, 0);
                                        break;
                                    }
                                }
                            }
                            else if (cmdArgs[0].GetType().Equals(typeof(String)))
                            {
                                // By amount: the total value of usable units in that currency must
                                // reach the amount. Example: 10 coins of 0.50 plus 4 of 1.00 make
                                // 9.00, so 10.00 is refused.
                                String cur = cmdArgs[0].ToString();
                                Double amount = (Double)cmdArgs[1];
                                if (cashOnDevice.Where(g => g.Currency.CurrencyCode.Equals(cur)).Sum(g => g.Currency.Denomination * g.Count) < amount)
                                {
                                    localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.ParameterError, Resources.CANOT_DISPENSE_AMOUNT, 0);
                                }
                            }
                        }
                        retVal = localEoa == null;
                        break;
                    case CommandType.AcceptCash:
                        // An idle controller always accepts AcceptCash.
                        if (this.executingCommand == CommandType.None)
                        {
                            retVal = true;
                        }
                        else
                        {
                            // An accept session is already open. A synchronous session cannot take
                            // a second call; an async session takes only a call whose first
                            // argument is true (finish) while coins are being accepted.
                            if (((Int64)executingCommand & (Int64)CommandType.AcceptCash) > 0)
                            {
                                if (!this.asyncExecution)
                                {
                                    localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.InvalidState, Resources.INVALID_STATE, 0);
                                }
                                else
                                {
                                    if (this.blAcceptingCash)
                                    {
                                        retVal = (Boolean)cmdArgs[0];
                                    }
                                }
                            }
                            else
                            {
                                localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0);
                            }
                        }
                        break;
                    case CommandType.RollbackAcceptCash:
                        // Rollback is allowed when idle or during an accept session, which it
                        // closes first.
                        if (this.executingCommand == CommandType.None || ((Int64)executingCommand & (Int64)CommandType.AcceptCash) > 0)
                        {
                            retVal = true;
                        }
                        else
                        {
                            localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0);
                        }
                        break;
                    case CommandType.GetState:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.GetDeviceCashUnits:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.GetIOPort:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.EmptyUnit:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.ResetUnit:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.SetDeviceCashUnits:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.SetAcceptedNotes:
                        if (this.executingCommand != CommandType.None)
                        {
                            localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0);
                        }
                        else
                        {
                            // Each requested note is looked up by NoteID in supportedCoins, and a
                            // match counts only if its NoteID is positive. When none match, the
                            // request fails with NOTE_ID_ERROR under the Busy code.
                            Currency[] notes = (Currency[])cmdArgs[0];

                            List<Currency> availableCoins = new List<Currency>();
                            foreach (Currency c in notes)
                            {
                                Currency cnl = supportedCoins.FirstOrDefault(b => b.NoteID == c.NoteID);
                                if (cnl.NoteID > 0)
                                {
                                    availableCoins.Add(cnl);
                                }
                            }
                            if (availableCoins.Count == 0)
                            {
                                localEoa = new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.NOTE_ID_ERROR, 0);
                            }
                        }
                        retVal = localEoa == null;
                        break;
                    case CommandType.ExerciseMotor:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.ExerciseSolenoid:
                        localEoa = (this.executingCommand != CommandType.None ? new ErrorOccurredEventArgs((ushort)CommandExecutionError.Busy, Resources.CTRL_BUSY, 0) : null);
                        retVal = localEoa == null;
                        break;
                    case CommandType.UpdateFirmware:
                        // Firmware update needs an idle controller and a CR100 model in the first
                        // argument; otherwise it is refused with no eoa.
                        if (this.executingCommand == CommandType.None && (SupportedModel)cmdArgs[0] == SupportedModel.CR100)
                        {
                            DirectoryInfo di = new DirectoryInfo((String)cmdArgs[1]);
                            // The folder in the second argument must exist and be neither hidden
                            // nor system.
                            localEoa = (di.Exists && (di.Attributes & FileAttributes.Hidden) == 0 && (di.Attributes & FileAttributes.System) == 0) ? null : new ErrorOccurredEventArgs((ushort)CommandExecutionError.ParameterError, Resources.FOLDER_EXIST_ERROR, 0);
                            retVal = localEoa == null;
                        }
                        break;
                    case CommandType.CancelLastCommand:
                        // Cancel is only accepted while some command is flagged.
                        retVal = this.executingCommand != CommandType.None;
                        break;
                    case CommandType.ArchiveLogs:
                        retVal = true;
                        break;
                    case CommandType.ClearLogs:
                        retVal = true;
                        break;
                }
            }

            // eoa is always overwritten, so any value the caller passed in is lost.
            eoa = localEoa;

            return retVal;
        }

        /// <summary>
        /// Executes commands
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="blAsync"></param>
        /// <param name="cmdArgs"></param>
        /// <returns>Object</returns>
        public override Object ExecuteCommand(CommandType cmdType, Boolean blAsync = true, Object[] cmdArgs = null)
        {
            Object retVal = null;

            // cmdArgs positions per command: AcceptCash [finish]; SetDeviceCashUnits [units];
            // SetAcceptedNotes [currencies]; DispenseCash [notes or currency, then a flag or
            // amount, then a flag]; ResetUnit [type]; ExerciseMotor [code, direction, duration];
            // ExerciseSolenoid [code, duration]; UpdateFirmware [model, folder]; ArchiveLogs and
            // ClearLogs [folder, ...]. Values are cast without checks.
            switch (cmdType)
            {
                case CommandType.Connect:
                    Connect(blAsync);
                    break;
                case CommandType.Disconnect:
                    Disconnect(blAsync);
                    break;
                case CommandType.Reconnect:
                    Reconnect(blAsync);
                    break;
                case CommandType.GetState:
                    retVal = GetDeviceState(blAsync);
                    break;
                case CommandType.GetDeviceCashUnits:
                    retVal = GetDeviceCashUnits(blAsync);
                    break;
                case CommandType.SetDeviceCashUnits:
                    SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.GetIOPort:
                    retVal = GetIOPortReading(blAsync);
                    break;
                case CommandType.AcceptCash:
                    retVal = AcceptCash((Boolean)cmdArgs[0], blAsync);
                    break;
                case CommandType.SetAcceptedNotes:
                    SetAcceptedNotes((Currency[])cmdArgs[0], blAsync);
                    break;
                case CommandType.RollbackAcceptCash:
                    RollbackAcceptCash(blAsync);
                    break;
                case CommandType.DispenseCash:
                    // The DispenseCash overload is picked from the runtime type of the first
                    // argument. Any other type leaves retVal null and reports nothing.
                    if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                    {
                        retVal = DispenseCash((NoteDenominationAmount[])cmdArgs[0], (Boolean)cmdArgs[1], (Boolean)cmdArgs[2], blAsync);
                    }
                    else if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(String)))
                    {
                        retVal = DispenseCash((String)cmdArgs[0], (Double)cmdArgs[1], (Boolean)cmdArgs[2], blAsync);
                    }
                    break;
                case CommandType.ResetUnit:
                    ResetDevice((ResetType)cmdArgs[0], blAsync);
                    break;
                case CommandType.ExerciseMotor:
                    ExerciseMotor((String)cmdArgs[0], (RotationDirection)cmdArgs[1], (long)cmdArgs[2]);
                    break;
                case CommandType.ExerciseSolenoid:
                    ExerciseSolenoid((String)cmdArgs[0], (long)cmdArgs[1]);
                    break;
                case CommandType.CancelLastCommand:
                    CancelLastCommand();
                    break;
                case CommandType.UpdateFirmware:
                    // Only the folder, at index 1, is passed on; the model at index 0 is checked
                    // in CanExecuteCommand.
                    UpdateFirmware((String)cmdArgs[1]);
                    break;
                case CommandType.EmptyUnit:
                    // With no arguments every non-empty hopper is purged completely. With a
                    // CashUnit[] each listed hopper is purged down to its given count.
                    if (cmdArgs == null || cmdArgs.Length == 0)
                    {
                        EmptyUnit(blAsync, false, PurgeMode.StackersOnly);
                    }
                    else
                    {
                        EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                    }
                    break;
                case CommandType.ArchiveLogs:
                    ArchiveControllerLogs((String)cmdArgs[0], (String)cmdArgs[1]);
                    break;
                case CommandType.ClearLogs:
                    // The logger is disposed first so the current log file is closed while files
                    // matching the pattern are cleared; a fresh logger then reopens it.
                    if (this.logger != null)
                    {
                        this.logger.Dispose();
                        this.logger = null;
                    }
                    ClearControllerLogs((String)cmdArgs[0], "CR100Log*.dat");

                    if(logger == null)
                        this.logger = new Logger();
                    if ( !this.logger.Initialized )
                        // Initialize the device logger
                        this.logger.InitializeLogger( "CR100Log.dat", 4194304, unitSettings.LimitLogDay );
                    break;
                default:
                    //If the control does not support the command
                    this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)CommandExecutionError.NotSupported, String.Empty, 0));
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (UInt32)CommandExecutionError.NotSupported, blAsync));
                    break;
            }

            return retVal;
        }

        #endregion

        #region CR100 Methods - Main Thread

        /// <summary>
        /// Creates a thread to execute commands
        /// </summary>
        private void StartMainControlThread()
        {
            // Each object is created only when missing, so a second call leaves a running thread
            // in place. The logger is opened first so the first command sent can be logged.
            if (this.logger == null)
                this.logger = new Logger();
            if ( !this.logger.Initialized )
                // Initialize the device logger
                this.logger.InitializeLogger( "CR100Log.dat", 4194304, unitSettings.LimitLogDay );

            // All events exist before the thread starts, because MainControlThread copies three of
            // them into its wait array on entry and reads the rest directly.
            if (this.eventExecutingCommand == null)
                this.eventExecutingCommand = new ManualResetEvent(false);

            if (this.eventExitMainThread == null)
                this.eventExitMainThread = new ManualResetEvent(false);

            if (this.eventMainThreadExited == null)
                this.eventMainThreadExited = new ManualResetEvent(false);

            if (this.eventQueueAdded == null)
                this.eventQueueAdded = new ManualResetEvent(false);

            if (this.eventCommandExecuted == null)
                this.eventCommandExecuted = new ManualResetEvent(false);

            if (this.eventErrorExecuting == null)
                this.eventErrorExecuting = new ManualResetEvent(false);

            if (this.eventDeviceReady == null)
                this.eventDeviceReady = new ManualResetEvent(false);

            if (this.eventCheckingActivity == null)
                this.eventCheckingActivity = new ManualResetEvent(false);

            // Started last: an event created after the thread has built its wait array would never
            // be waited on.
            if (this.threadMainControl == null)
            {
                this.threadMainControl = new Thread(new ThreadStart(this.MainControlThread));
                this.threadMainControl.Start();
            }
        }

        /// <summary>
        /// Stops thread
        /// </summary>
        private void StopMainControlThread()
        {
            try
            {
                // Signals exit, waits for the exited event and joins the thread. It then drops
                // every event and pending entry so the next StartMainControlThread builds fresh
                // ones. It is called from completion threads and from Disconnect, never from the
                // main thread itself, so the join cannot wait on its own thread.
                if (this.eventMainThreadExited != null)
                {
                    this.eventExitMainThread.Set();
                    this.eventMainThreadExited.WaitOne();
                    this.threadMainControl.Join();
                    this.eventExitMainThread = null;
                }

                this.eventExecutingCommand = null;
                this.eventMainThreadExited = null;
                this.eventQueueAdded = null;
                this.eventCommandExecuted = null;
                this.eventErrorExecuting = null;
                this.eventDeviceReady = null;
                this.eventCheckingActivity = null;

                this.threadMainControl = null;

                // Pending entries are discarded without any report to their waiters.
                lock (this.configurationQueue) this.configurationQueue.Clear();

                // The logger is closed with the thread; any failure during shutdown is swallowed.
                if (this.logger != null)
                {
                    this.logger.Dispose();
                    this.logger = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Thread to execute commands
        /// </summary>
        private void MainControlThread()
        {
            // WaitAny returns the lowest signalled index, so exit (0) beats a completion (1), and
            // a completion beats a new entry (2).
            WaitHandle[] hQueue = { this.eventExitMainThread, this.eventCommandExecuted, this.eventQueueAdded };
            Int32 hIndex = -1;
            CCTCommandQueueEntry cq = null;

            while ((hIndex = WaitHandle.WaitAny(hQueue)) >= 0)
            {
                switch (hIndex)
                {
                    case 0:
                        /*
                         * Exits main thread
                         */
                        break;
                    case 1:
                        /*
                         * Issues next command
                         */
                        this.eventCommandExecuted.Reset();

                        // After a failed command the rest of the head entry is dropped only when
                        // its command bit is still flagged, so the remainder of a failed sequence
                        // is not sent.
                        if (this.eventErrorExecuting.WaitOne(0))
                        {
                            this.eventErrorExecuting.Reset();

                            lock (this.configurationQueue)
                            if (this.configurationQueue.Count > 0 && ((CommandType)this.configurationQueue.ElementAt(0).CommandType & this.executingCommand) > 0)
                            {
                                this.configurationQueue.RemoveAt(0);
                            }
                        }

                        cq = null;
                        lock (this.configurationQueue)
                        if (this.configurationQueue.Count > 0)
                        {
                            // Marks a command as in flight from here until the next completion.
                            this.eventExecutingCommand.Set();

                            CCTCommandExecutionEntry cl = this.configurationQueue.ElementAt(0);
                            // CancelLastCommand entries never add their bit to executingCommand.
                            if (cl.CommandType != CommandType.CancelLastCommand)
                            {
                                this.executingCommand |= cl.CommandType;
                            }
                            // The entry's finished event is added on the first pop. The entry is
                            // then rebuilt with a null event, so later pops do not add it again.
                            if (cl.FinishedEvent != null && !this.finishedEvents.ContainsKey(cl.CommandType))
                            {
                                this.finishedEvents.Add(cl.CommandType, cl.FinishedEvent);
                            }

                            try
                            {
                                // ElementAt throws when the entry holds no command. The catch then
                                // drops the entry and reports its command finished through
                                // DropEmptyEntry.
                                cq = cl.Queue.ElementAt(0);
                                if (cl.Queue.Count > 0)
                                {
                                    cl.Queue.RemoveAt(0);
                                }

                                if (cl.Queue.Count > 0)
                                {
                                    // The head entry is replaced by its remaining commands, so the
                                    // order of the sequence is kept.
                                    this.configurationQueue[0] = new CCTCommandExecutionEntry(cl.CommandType, cl.Queue, null);
                                }
                                else
                                {
                                    this.configurationQueue.RemoveAt(0);
                                }
                            }
                            catch
                            {
                                this.DropEmptyEntry(cl);
                            }

                            if (cq != null)
                            {
                                // sent below, outside the lock
                            }
                            else if (!this.eventQueueAdded.WaitOne(0) && this.eventSuspendTimer != null)
                            {
                                // Nothing to send: the in-flight flag is cleared and, unless
                                // accepting or resetting, polling resumes. This happens only when
                                // no new entry is pending and the poll timer exists.
                                this.eventExecutingCommand.Reset();

                                if (!this.blAcceptingCash && !this.blResetting)
                                {
                                    this.eventSuspendTimer.Reset();
                                }
                            }
                        }
                        else
                        {
                            this.eventExecutingCommand.Reset();
                            // Queue empty: same resume rule as above, so polling runs only while
                            // the controller is idle.
                            if (!this.eventQueueAdded.WaitOne(0) && this.eventSuspendTimer != null && !this.blAcceptingCash && !this.blResetting)
                            {
                                this.eventSuspendTimer.Reset();
                            }
                        }
                        // The command is sent outside the lock, so completion threads and timers
                        // can queue entries while the driver is called.
                        if (cq != null) SendDLevelCommad(cq);
                        break;
                    case 2:
                        /*
                         * Issues first command
                         */
                        this.eventQueueAdded.Reset();

                        cq = null;
                        // A command is sent only when none is in flight. Otherwise the entry waits
                        // and is sent by the case 1 path after the current completion.
                        lock (this.configurationQueue)
                        if (!this.eventExecutingCommand.WaitOne(0) && this.configurationQueue.Count > 0)
                        {
                            this.eventExecutingCommand.Set();

                            CCTCommandExecutionEntry cl = this.configurationQueue.ElementAt(0);
                            if (cl.CommandType != CommandType.CancelLastCommand)
                            {
                                this.executingCommand |= cl.CommandType;
                            }
                            if (cl.FinishedEvent != null && !this.finishedEvents.ContainsKey(cl.CommandType))
                            {
                                this.finishedEvents.Add(cl.CommandType, cl.FinishedEvent);
                            }

                            try
                            {
                                cq = cl.Queue.ElementAt(0);
                                if (cl.Queue.Count > 0)
                                {
                                    cl.Queue.RemoveAt(0);
                                }

                                if (cl.Queue.Count > 0)
                                {
                                    this.configurationQueue[0] = new CCTCommandExecutionEntry(cl.CommandType, cl.Queue, null);
                                }
                                else
                                {
                                    this.configurationQueue.RemoveAt(0);
                                }
                            }
                            catch
                            {
                                this.DropEmptyEntry(cl);
                            }

                            if (cq != null)
                            {
                                // sent below, outside the lock
                            }
                            else if (!this.eventQueueAdded.WaitOne(0) && this.eventSuspendTimer != null)
                            {
                                this.eventExecutingCommand.Reset();

                                if (!this.blAcceptingCash && !this.blResetting)
                                {
                                    this.eventSuspendTimer.Reset();
                                }
                            }
                        }
                        if (cq != null) SendDLevelCommad(cq);
                        break;
                }

                // Leaves the loop only after the exit signal; the switch alone cannot end it.
                if (hIndex == 0)
                {
                    break;
                }
            }

            // Lets StopMainControlThread proceed to the join.
            this.eventMainThreadExited.Set();
        }

        /// <summary>
        /// Calls DLevel command to send commands
        /// </summary>
        /// <param name="commandToSend">CCT command</param>
        private void SendDLevelCommad(CCTCommandQueueEntry commandToSend)
        {
            CCTCommand commandEntry = commandToSend.Command;
            // kcIssued records the device command on the wire. CancelLastCommand chooses its
            // action from it, and InvokeCommandExecutedEvent clears it.
            this.kcIssued = commandToSend.CommandCode;

            if (this.timerUnitStateWatch != null)
            {
                // Sending any command, a poll included, suspends the poll timer; the main thread
                // resumes it once the queue runs dry.
                this.eventSuspendTimer.Set();
            }

            // Reset before sending, so an earlier signal cannot release the next send before this
            // command completes.
            this.eventCommandExecuted.Reset();

            // Log command data
            if ( ! commandEntry.IsIgnorable )
                logger.LogData( new DLevelLogEntry( BinaryLogPacketType.In, BinaryLogDataType.Cmd, (ushort)commandToSend.CommandCode, commandEntry.GetBytes() ) );
            
            // Hands the bytes to the driver; the result comes back later through
            // dLevel_CommandCompleted.
            this.dLevel.Send(commandEntry.GetBytes());

        }

        /// <summary>
        /// Removes a queue entry without commands and reports its command back
        /// </summary>
        /// <param name="cl">Entry at the head of the queue</param>
        private void DropEmptyEntry(CCTCommandExecutionEntry cl)
        {
            // Called under the queue lock from MainControlThread when the head entry holds no
            // command. It reports the entry's command with the current usErrorCode, wakes any
            // waiter, and sets eventCommandExecuted so the loop moves on at once.
            if (this.configurationQueue.Count > 0)
            {
                this.configurationQueue.RemoveAt(0);
            }
            if (cl.CommandType != CommandType.None)
            {
                AutoResetEvent are = null;
                this.finishedEvents.TryGetValue(cl.CommandType, out are);
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cl.CommandType, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(cl.CommandType) && this.syncFlags[cl.CommandType])));
                if (are != null)
                {
                    are.Set();
                }
            }
            this.eventCommandExecuted.Set();
        }

        #endregion

        #region CR100 Methods - Event Handling

        /// <summary>
        /// Processes error occurred events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dLevel_ErrorOccurred(object sender, DLib.ErrorOccurredEventArgs e)
        {
            // Runs the handler synchronously on the captured dispatcher, so the driver's thread
            // blocks until the handler returns.
            this.disp.Invoke(new Action(() => { ProcessErrorOccurredEvent(e); }));
        }

        /// <summary>
        /// Processes command executed events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dLevel_CommandCompleted(object sender, DLib.CommandCompletedEventArgs e)
        {
            // Each completion is processed on a new thread. The driver's thread returns at once,
            // even though processing may sleep 200 ms in activity checks or 2000 ms in firmware
            // upload.
            new Thread((new ThreadStart(() => { ProcessCommandExecutedEvent((DLib.CcCommandCompletedEventArgs)e); }))).Start();
        }

        /// <summary>
        /// Processes command executed events
        /// </summary>
        /// <param name="e"></param>
        private void ProcessCommandExecutedEvent(DLib.CcCommandCompletedEventArgs e)
        {
            // The first request byte is the command code. A missing or empty request maps to 0,
            // which the None case below handles as the driver's initialisation result.
            CCTCommandType cmdReq = (CCTCommandType)(e.Request == null || e.Request.Length == 0 ? 0 : e.Request[0]);

            // Log command data
            if ( logger != null && e.Response != null && cmdReq != CCTCommandType.SimplePoll)
                logger.LogData( new DLevelLogEntry( BinaryLogPacketType.Out, BinaryLogDataType.Cmd, (ushort)cmdReq, e.Response ) );

            try
            {
                AutoResetEvent are = null;
                CommandExecutedEventArgs ceReply = null;
                CommandExecutedEventArgs ceActivity = null;

                // usErrorCode is overwritten with the driver's result on every completion, polls
                // included.
                this.usErrorCode = (ushort)e.Error.Error;

                if (cmdReq == CCTCommandType.SimplePoll)
                {
                    this.lastPingedTime = DateTime.Now;
                }

                // Success path: each case updates state, may queue follow-ups, and builds a reply
                // only when the running command has nothing left in the queue.
                if (this.usErrorCode == (ushort)CommandExecutionError.Success)
                {
                    switch (cmdReq)
                    {
                        case CCTCommandType.None   /* INIT      */:

                            // Initialisation for Connect or Reconnect rebuilds the state, starts
                            // the main thread and queues discovery: activity status, software and
                            // comms versions, ROM checksum, manufacturer and device IDs, self
                            // check, coin IDs for channels 1 to 16, balances for hoppers 1 to 8,
                            // the cash box value and an inhibit-all.
                            if (((Int64)this.executingCommand & (Int64)CommandType.Connect) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.Reconnect) > 0)
                            {

                                this.deviceState = new DeviceState();
                                this.deviceState.Capabilities.Shutter = true;
                                this.deviceState.Capabilities.ShutterControl = true;

                                this.supportedCoins = new List<Currency>();
                                this.cashUnits = new Dictionary<CashUnitPosition, CashUnit>();
                                this.presentUnits = new List<CashUnitPosition>();
                                this.usErrorCode = (ushort)CommandExecutionError.Success;
                                this.blFirstConnect = true;
                                this.StartMainControlThread();
                                // Marking a command in flight keeps the queue-added path idle. The
                                // first discovery command is sent by the case 1 path when this
                                // handler sets eventCommandExecuted at its end, so it goes out
                                // once.
                                this.eventExecutingCommand.Set();

                                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetActivityStatus, new CCTCommand(CCTCommandType.GetActivityStatus, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetSWVersion, new CCTCommand(CCTCommandType.GetSWVersion, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetCOMVersion, new CCTCommand(CCTCommandType.GetCOMVersion, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetROMChecksum, new CCTCommand(CCTCommandType.GetROMChecksum, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetManufacturerID, new CCTCommand(CCTCommandType.GetManufacturerID, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetDeviceID, new CCTCommand(CCTCommandType.GetDeviceID, null)));
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.RunSelfCheck, new CCTCommand(CCTCommandType.RunSelfCheck, null)));
                                for (Int32 a = 1; a <= 16; a++)
                                {
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetCoinID, new CCTCommand(CCTCommandType.GetCoinID, new byte[] { (byte)a })));
                                }
                                for (Int32 a = 1; a <= 8; a++)
                                {
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetHopperBalance, new CCTCommand(CCTCommandType.GetHopperBalance, new byte[] { (byte)a })));
                                }
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetCashBoxValue, new CCTCommand(CCTCommandType.GetCashBoxValue, null)));
                                // Two zero mask bytes inhibit every channel, so no coin is taken
                                // until AcceptCash opens them.
                                cl.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, new CCTCommand(CCTCommandType.SetInhibitStatus, new byte[2])));

                                // Queued under the current flags, so IsLastCommandInQueue stays
                                // false until the whole sequence has run.
                                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl, null));
                                this.eventQueueAdded.Set();
                            }
                            else if (((Int64)this.executingCommand & (Int64)CommandType.Disconnect) > 0)
                            {
                                // Initialisation result while Disconnect is flagged; this is where
                                // Disconnect is reported finished.
                                ceReply = new CommandExecutedEventArgs(CommandType.Disconnect, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.Disconnect) && this.syncFlags[CommandType.Disconnect]));
                                this.finishedEvents.TryGetValue(CommandType.Disconnect, out are);
                            }
                            break;

                        case CCTCommandType.GetProductCode   /* RESET     */:
                            // GetProductCode closes Disconnect and Reconnect. The main thread and
                            // queue are torn down first, and the driver then disconnects or
                            // reconnects only when that flag alone is set.
                            if (((Int64)this.executingCommand & (Int64)CommandType.Disconnect) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.Reconnect) > 0)
                            {
                                this.kcIssued = CCTCommandType.None;
                                this.StopMainControlThread();

                                if (this.executingCommand == CommandType.Disconnect)
                                {
                                    this.dLevel.Disconnect();
                                }
                                else if (this.executingCommand == CommandType.Reconnect)
                                {
                                    this.dLevel.Reconnect();
                                }
                            }
                            else if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetManufacturerID/* ID        */:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                // Manufacturer text becomes the device name.
                                deviceState.Name = Encoding.ASCII.GetString(e.Response);
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetDeviceID      /* ID2       */:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                // Device ID is appended after a space; the discovery order queries
                                // the manufacturer first.
                                this.deviceState.Name = String.Format("{0} {1}", this.deviceState.Name, Encoding.ASCII.GetString(e.Response));
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetSWVersion     /* SW        */:
                            // Recorded only once; a later query leaves an existing SW entry
                            // unchanged.
                            if (e.Response != null && e.Response.Length > 0
                                && (this.deviceState.Versions == null || this.deviceState.Versions.Where(v => v.Name == "SW").Count() == 0))
                            {
                                List<VersionInfo> verList = this.deviceState.Versions == null ? new List<VersionInfo>() : this.deviceState.Versions.ToList<VersionInfo>();
                                verList.RemoveAll(v => v.Name == "SW");
                                verList.Add(new VersionInfo() { Name = "SW", Version = Encoding.ASCII.GetString(e.Response) });
                                this.deviceState.Versions = verList.ToArray();
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetCOMVersion    /* COM       */:
                            if (e.Response != null && e.Response.Length > 2
                                && (this.deviceState.Versions == null || this.deviceState.Versions.Where(v => v.Name == "COM").Count() == 0))
                            {
                                List<VersionInfo> verList = this.deviceState.Versions == null ? new List<VersionInfo>() : this.deviceState.Versions.ToList<VersionInfo>();
                                verList.RemoveAll(v => v.Name == "COM");
                                // Three bytes printed as dotted decimals; bytes 3, 1 and 0 give
                                // "3.1.0".
                                verList.Add(new VersionInfo() { Name = "COM", Version = String.Format("{0}.{1}.{2}", e.Response[0], e.Response[1], e.Response[2]) });
                                this.deviceState.Versions = verList.ToArray();
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.RunSelfCheck     /* DIAGNOSE  */:
                            if (e.Response != null && e.Response.Length > 1)
                            {
                                // A zero first byte means no fault. Otherwise the first two bytes,
                                // passed through Utilities.ReverseNumber, become the error code,
                                // and the acceptor and dispenser are marked stopped.
                                Byte all_clear = e.Response[0];
                                if (all_clear == 0)
                                {
                                    this.deviceState.Status.Status = "DEVONLINE";
                                    this.deviceState.Status.CoinAcceptor = "WFS_CIM_ACCOK";
                                    this.deviceState.Status.CoinDispenser = "WFS_CDM_DISPOK";
                                }
                                else
                                {
                                    this.usErrorCode = Utilities.ReverseNumber(BitConverter.ToUInt16(e.Response, 0));
                                    this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, String.Empty, 0));
                                    this.deviceState.Status.Status = "DEVONLINE";
                                    this.deviceState.Status.CoinAcceptor = "WFS_CIM_ACCCUSTOP";
                                    this.deviceState.Status.CoinDispenser = "WFS_CDM_DISPCUSTOP";
                                }

                                // Rebuilds the motor and solenoid lists with zero counts. The
                                // motor audits that follow in GetState look motors up in this
                                // list, so the self check must come before them.
                                ExtractMotors(ref this.deviceState);
                                ExtractSolenoids(ref this.deviceState);
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            // Starts polling at connect; the timer starts suspended and only polls
                            // once the main thread finds the queue empty.
                            if (((Int64)this.executingCommand & (Int64)(CommandType.Connect | CommandType.Reconnect)) > 0)
                            {
                                this.StartStateWatchTimer();
                            }
                            break;

                        case CCTCommandType.GetActivityStatus    /* FACILITY  */:
                        case CCTCommandType.TeachModeCountrol    /* TEACH     */:
                            // Activity status and teach mode share this handler. A reply shorter
                            // than two bytes is treated as a failed command.
                            if (e.Response == null || e.Response.Length < 2)
                            {
                                this.usErrorCode = (ushort)CommandExecutionError.CommandFail;
                                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, Resources.UNEXPECTED_RESPONSE, 0));

                                if (IsLastCommandInQueue())
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }

                                break;
                            }

                            Byte or_all_ret_val = e.Response[0];
                            Byte or_all_ret_val_exit = e.Response[1];

                            // An idle check is pending. The reply is compared with usActivityMask,
                            // except that for InhibitStatusChange the second byte is tested
                            // instead of the first.
                            if (this.eventCheckingActivity.WaitOne(0))
                            {
                                if (this.usActivityMask == (Byte)FacilityStatusBit.InhibitStatusChange)
                                {
                                    // Homing condition new coin hopper up level state
                                    or_all_ret_val = or_all_ret_val_exit;
                                }
                                // All masked bits clear means idle. Otherwise the handler waits
                                // 200 ms and queues another check, so checking repeats until the
                                // device settles.
                                if ((or_all_ret_val & this.usActivityMask) == 0)
                                {
                                    this.eventCheckingActivity.Reset();

                                    // Accept session just closed: read the last cash-in, unless a
                                    // balance refresh dispense caused this idle result
                                    // (blFlushing).
                                    if (((Int64)this.executingCommand & (Int64)CommandType.AcceptCash) > 0 && !this.blCashInAbortFinish)
                                    {
                                        if (!this.blFlushing)
                                        {
                                            CheckLastCashIn();
                                        }
                                    }
                                    else if (((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.EmptyUnit) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.RollbackAcceptCash) > 0)
                                    {
                                        // A rollback interrupted the accept session, so the
                                        // AcceptCash bit is dropped without a report.
                                        if (((Int64)this.executingCommand & (Int64)CommandType.AcceptCash) > 0 && this.blCashInAbortFinish)
                                        {
                                            this.executingCommand ^= CommandType.AcceptCash;
                                        }

                                        // After the last purge or dispense step, polling restarts
                                        // and the balance refresh for the running command is
                                        // queued; its final audit reports the result.
                                        if (IsLastCommandInQueue())
                                        {
                                            this.StartStateWatchTimer();
                                            CommandType curCmd = ((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0 ? CommandType.DispenseCash : ((Int64)this.executingCommand & (Int64)CommandType.EmptyUnit) > 0 ? CommandType.EmptyUnit : CommandType.RollbackAcceptCash;
                                            CheckNewBalance(curCmd);
                                        }
                                    }
                                    else if (((Int64)this.executingCommand & (Int64)CommandType.ResetUnit) > 0)
                                    {
                                        // Reset finished: polling may resume, and the reply is
                                        // built below.
                                        this.blResetting = false;

                                        if (this.eventSuspendTimer != null)
                                        {
                                            this.eventSuspendTimer.Reset();
                                        }
                                    }
                                    else
                                    {
                                        // Idle result outside any command: polling starts if it is
                                        // not running. When only one cash unit is known, hopper
                                        // balances 1 to 8 are queued as a background refresh.
                                        if (this.timerUnitStateWatch == null)
                                        {
                                            this.StartStateWatchTimer();
                                            if (this.cashUnits != null && this.cashUnits.Count == 1)
                                            {
                                                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                                                for (Int32 a = 1; a <= 8; a++)
                                                {
                                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetHopperBalance, new CCTCommand(CCTCommandType.GetHopperBalance, new byte[] { (byte)a })));
                                                }

                                                if (cl.Count > 0)
                                                {
                                                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.None, cl, null));
                                                }
                                            }
                                        }
                                    }

                                    // Reports the flagged command only when nothing but background
                                    // entries remains. A refresh just queued by CheckNewBalance
                                    // keeps this false.
                                    if (this.executingCommand != CommandType.None && IsLastCommandInQueue())
                                    {
                                        ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                        this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                    }
                                }
                                else
                                {
                                    Thread.Sleep(200);
                                    this.CheckActivity();
                                }
                            }
                            else
                            {
                                if (IsLastCommandInQueue())
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }
                            }
                            break;

                        case CCTCommandType.GetCoinID        /* ID        */:

                            // Records the coin ID and, for programmed channels, its denomination
                            // and position.
                            ExtractCoinIDs(e.Response, e.Request);

                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetHopperBalance /* BALANCE   */:
                            // Updates the hopper whose denomination is already mapped; other
                            // replies change nothing.
                            ExtractHopperBalance(e.Response, e.Request);

                            if (IsLastCommandInQueue())
                            {
                                // Background balance reads with nothing else running queue a
                                // background audit and manifest pass for each hopper. Otherwise
                                // the cash units are reported to the running command.
                                lock (this.configurationQueue)
                                if (this.executingCommand == CommandType.None && this.configurationQueue.Count() == 0)
                                {
                                    List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                                    foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox))
                                    {
                                        // Per hopper: dispensed audit, coins-accepted audit for
                                        // its coin channel, then capacity, high/low and serial
                                        // manifests. Capacity must come before high/low because
                                        // that handler compares Count with MaximumCount.
                                        cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.HopperDispensed, (byte)cu.Number })));
                                        cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CoinsAccepted, (byte)this.coinIDs.Keys.ElementAt(this.coinIDs.Values.ToList().IndexOf(cu.UnitID)) })));
                                        cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HopperCapacity })));
                                        cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HighLowStatus })));
                                        cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.SerialNUmber })));
                                    }

                                    if (cl.Count > 0)
                                    {
                                        this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.None, cl, null));
                                    }
                                }
                                else
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, this.cashUnits.Values.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }
                            }
                            break;

                        case CCTCommandType.GetCashBoxValue  /* CASHBOX   */:
                            // The cash box is registered as present the first time its value is
                            // read.
                            if (!this.presentUnits.Contains(CashUnitPosition.CashBox))
                            {
                                this.presentUnits.Add(CashUnitPosition.CashBox);
                            }

                            if (!this.cashUnits.ContainsKey(CashUnitPosition.CashBox))
                            {
                                // The cash box gets number 9 when no unit exists, otherwise one
                                // above the highest number; with hoppers numbered 1 to 4 it
                                // becomes 5.
                                this.cashUnits.Add(CashUnitPosition.CashBox, new CashUnit()
                                {
                                    Number = this.cashUnits.Count == 0 ? 9 : this.cashUnits.Values.Select(n => n.Number).Max() + 1,
                                    Mode = CashUnitMode.CashIn,
                                    CashUnitDeviceType = ControllerDeviceType.Coin,
                                    Currency = new Currency(),
                                    Currencies = this.deviceState.SupportedCurrencies,
                                    Position = CashUnitPosition.CashBox,
                                    UnitID = String.Empty,
                                    Capacity = CashUnitCapacityStatus.OK,
                                    Status = CashUnitStatus.OK,
                                    Count = 0,
                                    CashInCount = 0,
                                    MaximumCount = 0,
                                    SerialNumber = String.Empty,
                                    Notes = null
                                });
                            }

                            // Only on the first connect pass: per-hopper audits and manifests are
                            // queued under the connect flags, so the connect report waits until
                            // the last of them completes.
                            if (this.blFirstConnect)
                            {
                                this.blFirstConnect = false;
                                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                                foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox))
                                {
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.HopperDispensed, (byte)cu.Number })));
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CoinsAccepted, (byte)this.coinIDs.Keys.ElementAt(this.coinIDs.Values.ToList().IndexOf(cu.UnitID)) })));
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HopperCapacity })));
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HighLowStatus })));
                                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.SerialNUmber })));
                                }

                                if (cl.Count > 0)
                                {
                                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl, null));
                                }
                            }

                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.cashUnits.Values.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetAuditCounter  /* AUDIT     */:
                            // Stores the counter, then decides which flagged command gets the
                            // result.
                            ExtractAuditData(e.Response, e.Request);

                            if (IsLastCommandInQueue())
                            {
                                // Priority order: GetState, then GetDeviceCashUnits, AcceptCash,
                                // DispenseCash or EmptyUnit, RollbackAcceptCash, and finally the
                                // whole flag set.
                                if (((Int64)this.executingCommand & (Int64)CommandType.GetState) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetState, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetState) && this.syncFlags[CommandType.GetState]));
                                    this.finishedEvents.TryGetValue(CommandType.GetState, out are);
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.GetDeviceCashUnits) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, this.cashUnits.Values.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetDeviceCashUnits) && this.syncFlags[CommandType.GetDeviceCashUnits]));
                                    this.finishedEvents.TryGetValue(CommandType.GetDeviceCashUnits, out are);
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.AcceptCash) > 0)
                                {
                                    // Coins of this session grouped by currency and denomination;
                                    // coins of 0.50, 0.50 and 1.00 become 0.50 × 2 and 1.00 × 1.
                                    this.acceptedCoins = this.processedCoins
                                    .GroupBy(n => new { n.Currency, n.Denomination })
                                    .Select(group => new NoteDenominationAmount
                                    {
                                        CashType = ControllerDeviceType.Coin,
                                        Currency = group.Key.Currency,
                                        Denomination = Math.Round(group.Key.Denomination, 2),
                                        Amount = (uint)group.Count()
                                    }).ToList();

                                    // depositedCoins keeps growing so a later rollback can return
                                    // every session's coins.
                                    this.depositedCoins.AddRange(this.acceptedCoins);

                                    ceReply = new CommandExecutedEventArgs(CommandType.AcceptCash, this.acceptedCoins.ToArray(), 0, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.AcceptCash) && this.syncFlags[CommandType.AcceptCash]));
                                    this.finishedEvents.TryGetValue(CommandType.AcceptCash, out are);

                                    // Only a finishing session clears processedCoins here; a new
                                    // non-finish AcceptCash also clears it when it starts.
                                    if (this.blFinishingCashIn)
                                    {
                                        this.processedCoins = new List<Note>();
                                    }

                                    if (this.blCancelling)
                                    {
                                        // A cancelled session also reports CancelLastCommand,
                                        // after the accept result.
                                        ceActivity = new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)this.usErrorCode, true);
                                    }
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.EmptyUnit) > 0)
                                {
                                    CommandType curCmd = ((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0 ? CommandType.DispenseCash : CommandType.EmptyUnit;
                                    List<CashUnit> updatedUnits = new List<CashUnit>();
                                    // Reports only the units whose count changed since
                                    // preCommandBalance.
                                    ExtractUpdatedUnits(ref updatedUnits);
                                    ceReply = new CommandExecutedEventArgs(curCmd, updatedUnits.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(curCmd) && this.syncFlags[curCmd]));
                                    this.finishedEvents.TryGetValue(curCmd, out are);
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.RollbackAcceptCash) > 0)
                                {
                                    // A normal rollback reports the changed units.
                                    if (!this.blRefreshing)
                                    {
                                        List<CashUnit> updatedUnits = new List<CashUnit>();
                                        ExtractUpdatedUnits(ref updatedUnits);
                                        ceReply = new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, updatedUnits.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.RollbackAcceptCash) && this.syncFlags[CommandType.RollbackAcceptCash]));
                                        this.finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out are);
                                    }
                                    else
                                    {
                                        // Refresh for rollback planning: the waiter is woken
                                        // without a report, and its event is removed so the later
                                        // rollback entry can register a new one.
                                        this.blRefreshing = false;
                                        this.finishedEvents.TryGetValue(CommandType.RollbackAcceptCash, out are);
                                        this.finishedEvents.Remove(CommandType.RollbackAcceptCash);
                                    }
                                }
                                else
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }
                            }
                            break;

                        case CCTCommandType.GetControllerManifest    /* MANIF     */:
                            // Stores the manifest field; the reply rules match the audit case
                            // without the accept and dispense branches.
                            ExtractManifestData(e.Response, e.Request);

                            if (IsLastCommandInQueue())
                            {
                                if (((Int64)this.executingCommand & (Int64)CommandType.GetState) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetState, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetState) && this.syncFlags[CommandType.GetState]));
                                    this.finishedEvents.TryGetValue(CommandType.GetState, out are);
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.GetDeviceCashUnits) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, this.cashUnits.Values.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetDeviceCashUnits) && this.syncFlags[CommandType.GetDeviceCashUnits]));
                                    this.finishedEvents.TryGetValue(CommandType.GetDeviceCashUnits, out are);
                                }
                                else if (this.executingCommand != CommandType.None)
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }
                            }
                            break;

                        case CCTCommandType.ClearAuditCounter /* AUDITCLR  */:
                        case CCTCommandType.SetHopperBalance  /* SETBAL    */:
                            // Balance set and audit clear both answer SetDeviceCashUnits with the
                            // local cash unit table.
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.cashUnits.Values.ToArray(), (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.Reset             /* RESET     */:
                            // A reset during Disconnect or Reconnect tears down like
                            // GetProductCode.
                            if (((Int64)this.executingCommand & (Int64)CommandType.Disconnect) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.Reconnect) > 0)
                            {
                                this.kcIssued = CCTCommandType.None;
                                this.StopMainControlThread();

                                if (this.executingCommand == CommandType.Disconnect)
                                {
                                    this.dLevel.Disconnect();
                                }
                                else if (this.executingCommand == CommandType.Reconnect)
                                {
                                    this.dLevel.Reconnect();
                                    // Reconnect returns here without a report; the initialisation
                                    // result after reconnecting carries the sequence on.
                                    break;
                                }
                            }
                            else
                            {
                                // Plain reset: the driver waits for the device, then activity is
                                // polled until the maintenance and return-action bits clear.
                                this.dLevel.WaitForCommAfterReset();
                                this.usActivityMask = (ushort)(FacilityStatusBit.OptionMaintenanceStatus | FacilityStatusBit.ReturnDeviceActionStatus);
                                this.CheckActivity();
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.SetInhibitStatus  /* INHIBIT   */:
                            // Inhibit during connect ends any accepting state; the connect report
                            // normally comes later from the last manifest.
                            if (((Int64)this.executingCommand & (Int64)CommandType.Connect) > 0)
                            {
                                this.blAcceptingCash = false;
                                if (IsLastCommandInQueue())
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.Connect, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.Connect) && this.syncFlags[CommandType.Connect]));
                                    this.finishedEvents.TryGetValue(CommandType.Connect, out are);
                                }
                            }
                            else if (((Int64)this.executingCommand & (Int64)CommandType.AcceptCash) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.RollbackAcceptCash) > 0)
                            {
                                // Request bytes 1 and 2 are the two channel masks; both zero means
                                // every channel is inhibited, which closes the accept session.
                                if (e.Request != null && e.Request.Length > 2 && e.Request[1] == 0 && e.Request[2] == 0)
                                {
                                    this.blAcceptingCash = false;
                                    this.StopCashInWatchTimer();
                                    // Closing: polling may resume, the cash-in watch is stopped,
                                    // and the device is watched until both idle bits clear.
                                    this.eventSuspendTimer.Reset();
                                    // Clearing blFlushing allows one last cash-in read when the
                                    // device goes idle.
                                    this.blFlushing = false;
                                    this.usActivityMask = (ushort)(FacilityStatusBit.ValidatorIdleStatus | FacilityStatusBit.ChangerIdleStatus);
                                    this.CheckActivity();
                                }
                                else
                                {
                                    // Channels opened: polling is suspended, queued background
                                    // entries are discarded, and the session clock and the 200 ms
                                    // cash-in watch are started.
                                    this.eventSuspendTimer.Set();
                                    if (this.configurationQueue != null)
                                    {
                                        lock (this.configurationQueue) this.configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
                                    }
                                    this.lastDepositedTime = DateTime.Now;
                                    this.StartCashInWatchTimer();
                                }
                            }
                            break;

                        case CCTCommandType.GetCashIn         /* CASHIN    */:
                            if (!this.blFinishingCashIn)
                            {
                                DateTime curTime = DateTime.Now;
                                // In repeat-accept mode every poll refreshes the clock, so the
                                // session ends only through cancel or an explicit finish.
                                if (this.unitSettings.RepeatAcceptMode && !this.blCancelling)
                                {
                                    this.lastDepositedTime = curTime;
                                }

                                if (e.Response != null && e.Response.Length > 3)
                                {
                                    // The reply holds a running total in BitConverter order. Each
                                    // change since the last reading is one coin worth the
                                    // difference divided by 100; readings of 150 then 350 give one
                                    // coin of 2.00.
                                    UInt32 uiDeposit = BitConverter.ToUInt32(e.Response, 0);
                                    if (uiDeposit != this.uiLastDeposit)
                                    {
                                        Note nl = new Note();
                                        nl.Category = NoteCategory.Genuine;
                                        // The currency is always taken from the first supported
                                        // currency.
                                        nl.Currency = this.deviceState.SupportedCurrencies[0].CurrencyCode;

                                        nl.Denomination = (float)Math.Round((float)(uiDeposit - this.uiLastDeposit) / 100, 2);
                                        nl.CurrencyType = ControllerDeviceType.Coin;

                                        this.processedCoins.Add(nl);

                                        this.blInserted = true;
                                        this.uiLastDeposit = uiDeposit;

                                        if (!this.blCancelling)
                                        {
                                            this.lastDepositedTime = curTime;
                                        }

                                        this.InvokeNoteProcessedEvent(new NoteProcessedEventArgs(nl));
                                    }
                                }

                                // Example: with a coin seen, 3.5 s of silence exceeds the 3 s
                                // limit and ends the session.
                                Double acceptTimeout = this.blInserted ? ACCEPT_TIMEOUT_AFTER_INSERT : ACCEPT_TIMEOUT_INITIAL;
                                if ((curTime - this.lastDepositedTime).TotalSeconds > acceptTimeout)
                                {
                                    // Timeout: the session is marked finishing, the watch stopped
                                    // and inhibit-all queued. That entry is sent after this
                                    // completion signals the main thread.
                                    this.blFinishingCashIn = true;
                                    this.StopCashInWatchTimer();
                                    this.CloseShutter(null);
                                }
                            }
                            else
                            {
                                // Final read after the device went idle starts the balance refresh
                                // that produces the accept result.
                                this.CheckNewBalance(CommandType.AcceptCash);
                            }
                            break;

                        case CCTCommandType.DispenseCash      /* DISPENSE  */:
                            // Marks that an idle result following this dispense must not trigger
                            // another cash-in read.
                            blFlushing = true;
                            // A real dispense waits for the return and halfway-eject bits; the
                            // zero dispense of a refresh waits for the inhibit-change bit.
                            this.usActivityMask = (UInt16)((((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0) ? (FacilityStatusBit.ReturnDeviceActionStatus | FacilityStatusBit.HalfwayEjectActionStatus) : FacilityStatusBit.InhibitStatusChange);
                            this.CheckActivity();

                            if (IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.PurgeHopper /* PURGE     */:
                            // Purges complete through the activity check below, never directly.
                            if (((Int64)this.executingCommand & (Int64)CommandType.EmptyUnit) > 0)
                            {
                                if (e.Request != null && e.Request.Length > 1)
                                {
                                    // request[1] is the hopper number; its count becomes the
                                    // target requested by EmptyUnit(CashUnit[]).
                                    CashUnit purged = this.cashUnits.Values.First(c => c.Number == e.Request[1]);
                                    CashUnit emptied = this.emptyingUnits.FirstOrDefault<CashUnit>(c => c.Position == purged.Position);
                                    purged.Count = emptied.Count;
                                    this.cashUnits[purged.Position] = purged;
                                }
                            }
                            else if (((Int64)this.executingCommand & (Int64)CommandType.DispenseCash) > 0 || ((Int64)this.executingCommand & (Int64)CommandType.RollbackAcceptCash) > 0)
                            {
                                // Coins have left the device, so there is nothing left to roll
                                // back.
                                depositedCoins = new List<NoteDenominationAmount>();
                            }
                            // Waits for return and halfway-eject to clear before the next step.
                            this.usActivityMask = (UInt16)(FacilityStatusBit.ReturnDeviceActionStatus | FacilityStatusBit.HalfwayEjectActionStatus);
                            this.CheckActivity();
                            break;

                        case CCTCommandType.TestSolenoids  /* SOLNTEST  */:

                            // Reports when the test was a single command or the countdown has run
                            // out; otherwise timer repeats keep the test open.
                            if (this.lOriginalDuration == 0 || this.lDuration <= 0)
                            {
                                StartStateWatchTimer();

                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.TestMotors        /* MOTORTEST */:
                            // Reports when the countdown has run out or the speed byte sent
                            // (request[3]) was zero. A zero speed is the stop command from
                            // StopMotorTimer, which clears both durations before sending it.
                            if ((this.lDuration <= 0 && this.lOriginalDuration != 0) || e.Request[3] == 0)
                            {
                                StartStateWatchTimer();

                                ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetOptoStates     /* OPTO      */:
                            // Readings are appended because GetIOPort sends opto and input
                            // commands in turn.
                            this.ioPortReading = this.ioPortReading.Concat(e.Response).ToArray();
                            this.deviceState.Status.Sensors = this.unitMaintenance.DecodeSensorData(e.Response, null).SensorInfos;
                            // Shutter states come from single opto bits of the first response
                            // byte.
                            this.deviceState.Status.InputShutterState = (e.Response[0] & (Byte)OptoDevice.ShutterClosedOpto) > 0 ? ShutterState.Opened : ShutterState.Closed;
                            this.deviceState.Status.OutputShutterState = (e.Response[0] & (Byte)OptoDevice.DeviceCoinBoxCloseOpto) > 0 ? ShutterState.Closed : ShutterState.Opened;

                            if (this.IsLastCommandInQueue())
                            {
                                if (((Int64)this.executingCommand & (Int64)CommandType.GetIOPort) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetIOPort, this.ioPortReading, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetIOPort) && this.syncFlags[CommandType.GetIOPort]));
                                    this.finishedEvents.TryGetValue(CommandType.GetIOPort, out are);
                                }
                                else if (((Int64)this.executingCommand & (Int64)CommandType.GetState) > 0)
                                {
                                    ceReply = new CommandExecutedEventArgs(CommandType.GetState, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetState) && this.syncFlags[CommandType.GetState]));
                                    this.finishedEvents.TryGetValue(CommandType.GetState, out are);
                                }
                                else
                                {
                                    ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                    this.finishedEvents.TryGetValue(this.executingCommand, out are);
                                }
                            }
                            break;

                        case CCTCommandType.GetInputLines     /* INPUT     */:
                            this.ioPortReading = this.ioPortReading.Concat(e.Response).ToArray();

                            if (this.IsLastCommandInQueue())
                            {
                                ceReply = new CommandExecutedEventArgs(this.executingCommand, this.ioPortReading, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                                this.finishedEvents.TryGetValue(this.executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.CanUpdateFirmware /* CANUPGD   */:
                            // Device agrees: queue the start command for the head file's priority.
                            if (e.Response != null && e.Response.Length > 0 && e.Response[0] == (Byte)FirmwareUpdateStatus.CanUpdateFirmware)
                            {
                                UploadChunk c = this.fwUpload.Values.ToArray()[0];
                                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                                CCTCommand cmdStartUpgd = new CCTCommand(CCTCommandType.StartUpdateFirmware, new byte[] { (byte)c.Priority });
                                cl.Add(new CCTCommandQueueEntry(cmdStartUpgd.CommandType, cmdStartUpgd));
                                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl));
                            }
                            else
                            {
                                StartStateWatchTimer();
                                // Device refused: UpdateFirmware is reported with WrongDevice and
                                // polling resumes.
                                ceReply = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)CommandExecutionError.WrongDevice, true);
                                this.finishedEvents.TryGetValue(CommandType.UpdateFirmware, out are);
                            }
                            break;

                        case CCTCommandType.StartUpdateFirmware /* STARTUPGD */:
                        case CCTCommandType.UploadFirmware    /* UPGRADE   */:
                            // After the start command or each data block, wait 2 s and then queue
                            // the next block.
                            System.Threading.Thread.Sleep(2000);
                            this.ContinueFWUpload();
                            break;

                        case CCTCommandType.StopUpdateFirmware/* FINISHUPGD */:
                            // File finished: report when no files remain, otherwise start the next
                            // file.
                            if (this.fwUpload.Count == 0)
                            {
                                System.Threading.Thread.Sleep(2000);
                                this.InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadEnd));
                                StartStateWatchTimer();
                                ceReply = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)this.usErrorCode, true);
                                this.finishedEvents.TryGetValue(CommandType.UpdateFirmware, out are);
                            }
                            else
                            {
                                this.StartFWUpload();
                            }
                            break;

                        case CCTCommandType.CoinSetProgramming   /* COINPROG  */:
                            if (e.Request != null && e.Request.Length > 1)
                            {
                                // request[1] is the programming subcommand sent.
                                CoinProgramming cp = (CoinProgramming)e.Request[1];
                                switch (cp)
                                {
                                    case CoinProgramming.EndPacketUpload:/*  FINISHUPGD */

                                        if (this.fwUpload.Count == 0)
                                        {
                                            this.InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadEnd));
                                            StartStateWatchTimer();
                                            ceReply = new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)this.usErrorCode, true);
                                            this.finishedEvents.TryGetValue(CommandType.UpdateFirmware, out are);
                                        }
                                        else
                                        {
                                            System.Threading.Thread.Sleep(200);
                                            this.StartFWUpload();
                                        }
                                        break;

                                    case CoinProgramming.StartPacketUploadLongCommand:/* UPGRADE   */
                                    case CoinProgramming.StartPacketUploadShortCommand:/* UPGRADE   */
                                        ContinueFWUpload();
                                        break;
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // Error path.
                    if (cmdReq == CCTCommandType.None && this.usErrorCode == (ushort)CommandExecutionError.LongPollNotSupported)
                    {
                        // An initialisation error of LongPollNotSupported is handled as a reset:
                        // polling stops, and the device is watched until it settles.
                        this.StopStateWatchTimer();

                        this.dLevel.WaitForCommAfterReset();
                        this.usActivityMask = (ushort)(FacilityStatusBit.OptionMaintenanceStatus | FacilityStatusBit.ReturnDeviceActionStatus);
                        this.CheckActivity();
                    }
                    else if (this.executingCommand == CommandType.Connect)
                    {
                        // Connect failure discards the whole discovery sequence and reports
                        // Connect with the error.
                        if (this.eventErrorExecuting != null)
                        {
                            this.eventErrorExecuting.Set();
                        }

                        lock (this.configurationQueue) this.configurationQueue.Clear();

                        ceReply = new CommandExecutedEventArgs(CommandType.Connect, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.Connect) && this.syncFlags[CommandType.Connect]));
                        this.finishedEvents.TryGetValue(CommandType.Connect, out are);
                    }
                    else if (this.executingCommand == CommandType.GetState)
                    {
                        // A state query failure still returns deviceState, marked as a hardware
                        // error when the code equals NotPresent.
                        this.deviceState.Status.Status = this.usErrorCode == (Byte)SpecialCCTReply.NotPresent ? "DEVHWERROR" : "DEVONLINE";
                        this.deviceState.Status.CoinAcceptor = "WFS_CIM_ACCCUSTOP";

                        if (this.eventErrorExecuting != null)
                        {
                            this.eventErrorExecuting.Set();
                        }

                        this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, String.Empty, 0));

                        ceReply = new CommandExecutedEventArgs(CommandType.GetState, this.deviceState, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(CommandType.GetState) && this.syncFlags[CommandType.GetState]));
                        this.finishedEvents.TryGetValue(CommandType.GetState, out are);
                    }
                    else if (this.executingCommand != CommandType.None)
                    {
                        // Any other flagged command is reported with the error; the main thread
                        // drops the rest of its entry.
                        if (this.eventErrorExecuting != null)
                        {
                            this.eventErrorExecuting.Set();
                        }
                        
                        this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, String.Empty, 0));

                        ceReply = new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand]));
                        this.finishedEvents.TryGetValue(this.executingCommand, out are);
                    }
                }


                // Order: result event, then any cancel report, then the synchronous waiter is
                // woken, then the main thread may send. InvokeCommandExecutedEvent has already
                // cleared the command's bit by the time the waiter resumes.
                if (ceReply != null)
                {
                    this.InvokeCommandExecutedEvent(ceReply);
                }
                if (ceActivity != null)
                {
                    this.InvokeCommandExecutedEvent(ceActivity);
                }
                if (are != null)
                {
                    are.Set();
                }
                if (this.eventCommandExecuted != null)
                {
                    this.eventCommandExecuted.Set();
                }
            }
            catch (Exception ex)
            {
                // Any exception flags an error, releases the main thread and reports every flagged
                // command with ProcessingError.
                if (this.eventErrorExecuting != null)
                {
                    this.eventErrorExecuting.Set();
                }
                if (this.eventCommandExecuted != null)
                {
                    this.eventCommandExecuted.Set();
                }
                this.usErrorCode = (ushort)CommandExecutionError.ProcessingError;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, ex.Message, 0));
                if (this.executingCommand != CommandType.None)
                {
                    this.ReportAllCommandBack(this.usErrorCode, ex.Message, this.executingCommand);
                }
            }
        }

        /// <summary>
        /// Processes error occurred events
        /// </summary>
        /// <param name="e"></param>
        private void ProcessErrorOccurredEvent(DLib.ErrorOccurredEventArgs e)
        {
            // Records the driver error as the current code; no command is marked finished here.
            this.usErrorCode = (ushort)e.DLibError.Error;
            this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)e.DLibError.Error, e.DLibError.Description, 0));
        }

        #endregion

        #region CR100 Methods - Timers

        /// <summary>
        /// Function to start timer
        /// </summary>
        private void StartStateWatchTimer()
        {
            // Each call creates a new poll command and a suspension event in the set state. The
            // timer itself is created only once, with a 900 ms due time and period.
            this.commandUnitState = new CCTCommand(CCTCommandType.SimplePoll, null, true);

            // A new set event keeps polling off until the main thread next finds the queue empty
            // and resets it.
            this.eventSuspendTimer = new ManualResetEvent(true);
            if (this.eventUnitStateAvailable == null)
            {
                this.eventUnitStateAvailable = new ManualResetEvent(false);
            }
            if (this.timerUnitStateWatch == null)
            {
                this.timerUnitStateWatch = new System.Threading.Timer(this.UnitStateWatchTimer, null, 900, 900);
            }
        }

        /// <summary>
        /// Function to stop timer
        /// </summary>
        private void StopStateWatchTimer()
        {
            try
            {
                // Suspends, stops and disposes the timer, then removes every queued None entry,
                // background refreshes included, so nothing it queued is sent afterwards.
                if (this.timerUnitStateWatch != null)
                {
                    this.eventSuspendTimer.Set();
                    this.timerUnitStateWatch.Change(0, 0);
                    this.timerUnitStateWatch.Dispose();
                    this.timerUnitStateWatch = null;
                    this.eventUnitStateAvailable = null;
                }

                if (this.configurationQueue != null)
                {
                    lock (this.configurationQueue) this.configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Function that adds non reject command to queue
        /// </summary>
        /// <param name="state"></param>
        private void UnitStateWatchTimer(Object state)
        {
            // An exception escaping a thread-pool timer callback would end the process, so every
            // exception here is swallowed.
            try
            {
                if (this.eventUnitStateAvailable != null && this.eventUnitStateAvailable.WaitOne(0))
                {
                    this.eventUnitStateAvailable.Reset();
                }

                // A poll is queued only while polling is not suspended. It is a None entry, so it
                // never holds back a command report.
                if (this.eventSuspendTimer != null && !this.eventSuspendTimer.WaitOne(0))
                {
                    List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                    cl.Add(new CCTCommandQueueEntry(commandUnitState.CommandType, commandUnitState));
                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.None, cl, null));
                    this.eventQueueAdded.Set();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// One-second repeat of the current solenoid test.
        /// </summary>
        private void StartSolenoidTimer()
        {
            this.eventSuspendSolenoidTimer = new ManualResetEvent(false);
            this.timerMechanicalTest = new Timer(this.SolenoidTimer, null, 1000, 1000);
        }

        private void StopSolenoidTimer()
        {
            if (this.timerMechanicalTest != null)
            {
                this.eventSuspendSolenoidTimer.Set();
                this.timerMechanicalTest.Change(0, 0);
                this.timerMechanicalTest.Dispose();
                this.timerMechanicalTest = null;
                this.eventSuspendSolenoidTimer = null;
            }

            if (this.configurationQueue != null)
            {
                // Drops queued solenoid repeats, resumes polling and reports the running command.
                lock (this.configurationQueue) this.configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.ExerciseSolenoid));

                if (this.executingCommand != CommandType.None)
                {
                    this.StartStateWatchTimer();
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand])));
                }
            }
        }

        private void SolenoidTimer(object state)
        {
            // Example: duration 3000 ticks to 2000 and 1000, queuing a repeat each time. At 0 the
            // timer is stopped, and because its event is then null no repeat is queued on that
            // tick.
            this.lDuration -= 1000;

            if (this.lDuration <= 0)
            {
                this.StopSolenoidTimer();
            }

            if (this.eventSuspendSolenoidTimer != null && !this.eventSuspendSolenoidTimer.WaitOne(0))
            {
                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.TestSolenoids, new CCTCommand(CCTCommandType.TestSolenoids, BitConverter.GetBytes(usSolenoid))));
                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ExerciseSolenoid, cl, null));
                this.eventQueueAdded.Set();
            }
        }

        private void StartMotorTimer()
        {
            // One-second countdown for a motor test; no command is repeated, and the motor runs
            // until the stop command.
            this.timerMechanicalTest = new Timer(this.MotorTimer, null, 1000, 1000);
        }

        private void StopMotorTimer()
        {
            if (this.timerMechanicalTest != null)
            {
                this.timerMechanicalTest.Change(0, 0);
                this.timerMechanicalTest.Dispose();
                this.timerMechanicalTest = null;
                // Both durations are cleared before the stop command, so its TestMotors completion
                // reports through the zero-speed rule.
                this.lDuration = this.lOriginalDuration = 0;
            }

            // The stop command is sent even when the timer was already gone.
            this.RunMotor(this.strExercisingMotor, RotationDirection.Forward, 0, false);
        }

        private void MotorTimer(object state)
        {
            // Subtracts one second's worth of milliseconds per tick.
            this.lDuration -= 1000;

            if (this.lDuration <= 0)
            {
                this.StopMotorTimer();
            }
        }


        private void InitCashInWatchTimer()
        {
            // Runs once from Init; the watch starts suspended.
            this.commandCashInWatch = new CCTCommand(CCTCommandType.GetCashIn, null, true);
            this.eventSuspendCashInWatchTimer = new ManualResetEvent(true);
        }

        private void StartCashInWatchTimer()
        {
            // Creates a new timer on each call; StopCashInWatchTimer disposes the previous one.
            this.eventSuspendCashInWatchTimer.Reset();
            this.timerCashInWatch = new System.Threading.Timer(this.CashInWatchTimer, null, 200, 200);
        }

        private void StopCashInWatchTimer()
        {
            try
            {
                // Stops the watch and removes queued None entries, so stale cash-in reads are not
                // sent.
                if (this.timerCashInWatch != null)
                {
                    this.eventSuspendCashInWatchTimer.Set();
                    this.timerCashInWatch.Change(0, 0);
                    this.timerCashInWatch.Dispose();
                    this.timerCashInWatch = null;
                }

                if (this.configurationQueue != null)
                {
                    lock (this.configurationQueue) this.configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Function that adds check command to queue
        /// </summary>
        /// <param name="state"></param>
        private void CashInWatchTimer(Object state)
        {
            // Queues GetCashIn as a None entry every 200 ms while the watch is on. When sent, its
            // code becomes kcIssued, which lets CancelLastCommand recognise an open cash-in.
            if (this.eventSuspendCashInWatchTimer != null && !this.eventSuspendCashInWatchTimer.WaitOne(0))
            {
                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                cl.Add(new CCTCommandQueueEntry(commandCashInWatch.CommandType, commandCashInWatch));
                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.None, cl, null));
                this.eventQueueAdded.Set();
            }
        }

        #endregion

        #region CR100 Methods - Support Logic Methods


        /// <summary>
        /// Checks the connection state of the components making up the control
        /// </summary>
        /// <param name="blSkipTask"></param>
        /// <returns>True/False</returns>
        private Boolean VerifyControllerConnected(Boolean blSkipTask = false)
        {
            // Checks in order: driver missing gives NotInitialized, driver not connected gives
            // NoControl, busy gives Busy unless blSkipTask is set, otherwise Success. Every
            // failure raises an error event and is stored in usLastError.
            Boolean retVal = false;

            if (this.dLevel == null)
            {
                this.usLastError = (ushort)CommandExecutionError.NotInitialized;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Resources.NO_CONTROL_ERROR, 0));
            }
            else if (!this.dLevel.IsConnected)
            {
                this.usLastError = (ushort)CommandExecutionError.NoControl;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Resources.NO_CONNECTION_ERROR, 0));
            }
            else if (!blSkipTask && this.executingCommand != CommandType.None)
            {
                this.usLastError = (ushort)CommandExecutionError.Busy;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Resources.CTRL_BUSY, 0));
            }
            else
            {
                this.usLastError = (ushort)CommandExecutionError.Success;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Check if last command
        /// </summary>
        /// <returns>True/False</returns>
        private Boolean IsLastCommandInQueue()
        {
            // True when the queue is empty or holds only None entries (timer polls and background
            // refreshes). A queue holding one poll gives true; one holding the rest of an
            // AcceptCash sequence gives false.
            Boolean retVal = true;

            lock (this.configurationQueue)
            if (this.configurationQueue.Count > 0)
            {
                if (this.configurationQueue.Where(q => q.CommandType != CommandType.None).Count() > 0)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks whether the reject is working
        /// </summary>
        private void CheckActivity()
        {
            // Makes the next activity reply count as an idle check against usActivityMask.
            this.eventCheckingActivity.Set();

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetActivityStatus, new CCTCommand(CCTCommandType.GetActivityStatus, null)));

            // Placed at the head so it is the next command sent, before the rest of the current
            // sequence. It is queued under the running command, so it also keeps
            // IsLastCommandInQueue false.
            lock (this.configurationQueue)
            if (this.configurationQueue.Count == 0)
            {
                this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl, null));
            }
            else
            {
                this.configurationQueue.Insert(0, new CCTCommandExecutionEntry(this.executingCommand, cl, null));
            }
            // A 5 ms pause. No queue signal is raised; every caller is a completion handler whose
            // eventCommandExecuted releases the send.
            new ManualResetEvent(false).WaitOne(5);
        }

        /// <summary>
        /// Closes retract gate before finishing cash-in
        /// </summary>
        /// <param name="are">Finish cash in flag</param>
        private void CloseShutter(AutoResetEvent are)
        {
            // Queues inhibit-all for both channel bytes under AcceptCash, carrying the finish
            // caller's event when one is given. The caller provides the queue signal, or leaves it
            // to the current completion.
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            CCTCommand cmdInhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus, new byte[2]);
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, cmdInhibitStatus));

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, cl, are));
        }

        /// <summary>
        /// Check last cash in
        /// </summary>
        private void CheckLastCashIn()
        {
            // Queued under AcceptCash, so its completion, seeing blFinishingCashIn, starts the
            // balance refresh.
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetCashIn, new CCTCommand(CCTCommandType.GetCashIn, null)));
            
            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, cl));
        }

        /// <summary>
        /// Check new cash unit balance
        /// </summary>
        /// <param name="cmd">Current execution command that calls</param>
        private void CheckNewBalance(CommandType cmd)
        {
            // Queues the balance refresh that ends accept, dispense, empty and rollback: a
            // dispense of zero (four zero bytes), then for each hopper its balance, dispensed
            // audit and coins-accepted audit. The last audit completion builds the result for cmd.
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.DispenseCash, new CCTCommand(CCTCommandType.DispenseCash, new byte[4])));

            foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox))
            {
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetHopperBalance, new CCTCommand(CCTCommandType.GetHopperBalance, new byte[] { (byte)cu.Number })));
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.HopperDispensed, (byte)cu.Number })));
                // The coin channel is found by locating the hopper's UnitID among the coinIDs
                // values and taking the key at the same position.
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CoinsAccepted, (byte)this.coinIDs.Keys.ElementAt(this.coinIDs.Values.ToList().IndexOf(cu.UnitID)) })));
            }
            if (cl.Count > 0)
            {
                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(cmd, cl));
            }
        }

        /// <summary>
        /// Report back to all finished events
        /// </summary>
        /// <param name="usError">Error</param>
        /// <param name="strMessage">Message</param>
        /// <param name="cmdExecuting">Command issued</param>
        private void ReportAllCommandBack(UInt16 usError, String strMessage, CommandType cmdExecuting)
        {
            try
            {
                // Every CommandType value that shares a bit with cmdExecuting is reported with the
                // current usErrorCode, and each report clears its bit. None shares no bit and is
                // skipped.
                foreach (CommandType ct in Enum.GetValues(typeof(CommandType)))
                {
                    if (((Int64)cmdExecuting & (Int64)ct) > 0)
                    {
                        this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(ct, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(ct) && this.syncFlags[ct])));
                    }
                }
                // Polling restarts only if the driver is still connected.
                if (this.IsConnected)
                {
                    this.StartStateWatchTimer();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches firmware binaries to be uploaded to device
        /// </summary>
        /// <param name="ds">Present device state</param>
        /// <param name="strFirmwareFolder">Directory with firmware binaries</param>
        /// <returns></returns>
        private Boolean GetFirmwareFilesToUpdate(DeviceState ds, String strFirmwareFolder = null)
        {
            // Rebuilds fwUpload from the folder's .BIN files. Two fixed name prefixes give
            // priorities 1 and 2. Other files whose first 16 bytes, trimmed, equal a fixed marker
            // become coin-set files with priority 3. Any exception stops the scan, and the result
            // tells whether anything was collected.
            this.fwUpload = new Dictionary<String, UploadChunk>();
            if (!String.IsNullOrWhiteSpace(strFirmwareFolder))
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(strFirmwareFolder);
                    foreach (FileInfo fi in di.GetFiles().Where(d => d.Extension.ToUpper().Equals(".BIN")).ToArray())
                    {
                        Byte[] bReadAll = File.ReadAllBytes(fi.FullName);
                        if (fi.Name.ToUpper().StartsWith("PTO-F1"))
                        {
                            this.fwUpload.Add(fi.Name.ToUpper(), new UploadChunk() { Buffer = bReadAll, Priority = 1 });
                        }
                        else if (fi.Name.ToUpper().StartsWith("TOR-F1"))
                        {
                            this.fwUpload.Add(fi.Name.ToUpper(), new UploadChunk() { Buffer = bReadAll, Priority = 2 });
                        }
                        else if (Encoding.ASCII.GetString(bReadAll, 0, 16).Trim().Equals("C Tornado ANY"))
                        {
                            // Coin channel: an exact match of the first six name characters
                            // against a coin ID, else the first ID starting with the first five
                            // characters, else 0.
                            String strCoinIDFull = fi.Name.ToUpper().Substring(0, 6);
                            String strCoinID = fi.Name.ToUpper().Substring(0, 5);
                            Int32 iCoinID = 0;
                            if (this.coinIDs.Values.Contains(strCoinIDFull))
                            {
                                iCoinID = this.coinIDs.FirstOrDefault(v => v.Value == strCoinIDFull).Key;
                            }
                            else if (this.coinIDs.Values.Where(v => v.StartsWith(strCoinID)).Count() > 0)
                            {
                                iCoinID = this.coinIDs.FirstOrDefault(v => v.Value.StartsWith(strCoinID)).Key;
                            }
                            this.fwUpload.Add(fi.Name.ToUpper(), new UploadChunk() { Buffer = bReadAll, BlockNumber = (Byte)(iCoinID), Priority = 3 });
                        }
                    }
                    // Priority 1 files go first, then priority 2, then coin files in name order.
                    this.fwUpload = this.fwUpload.OrderBy(u => u.Value.Priority).ThenBy(u => u.Key).ToDictionary(u => u.Key, u => u.Value);
                }
                catch
                {
                }
            }

            return this.fwUpload.Count > 0;
        }

        /// <summary>
        /// Starts the firmware upload procedure
        /// </summary>
        private void StartFWUpload()
        {
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            // The head file decides the opening command: a can-update query with its priority for
            // priority 1 and 2, or a programming start command for coin files.
            UploadChunk c = (this.fwUpload.Values.ToArray())[0];

            if (c.Priority != 3)
            {
                CCTCommand cmdCanUpgd = new CCTCommand(CCTCommandType.CanUpdateFirmware, new byte[] { (byte)c.Priority });
                cl.Add(new CCTCommandQueueEntry(cmdCanUpgd.CommandType, cmdCanUpgd));
            }
            else
            {
                CCTCommand cmdFWupgd = new CCTCommand(CCTCommandType.CoinSetProgramming, new byte[] { (Byte)CoinProgramming.StartPacketUploadLongCommand });
                cl.Add(new CCTCommandQueueEntry(cmdFWupgd.CommandType, cmdFWupgd));
            }

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl));
            this.eventQueueAdded.Set();
        }

        /// <summary>
        /// Continues upload of firmware
        /// </summary>
        private void ContinueFWUpload()
        {
            CCTCommand cmd = null;
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            // Always works on the head file; it is removed only after its closing command has been
            // queued.
            KeyValuePair<String, UploadChunk> c = this.fwUpload.ElementAt(0);

            if (c.Value.Buffer.Length > 0)
            {
                List<byte> data = new List<byte>();
                if (c.Value.Priority != 3)
                {
                    /*
                     * Upload for CR100
                     */
                    data.Add(c.Value.BlockNumber);
                    data.Add(c.Value.ChunkNumber);

                    // At most 128 bytes per block, prefixed with block and chunk numbers. A
                    // 300-byte file goes out as 128, 128 and 44 bytes; the next call finds an
                    // empty buffer and queues the stop command.
                    Int32 sendBuffer = c.Value.Buffer.Length >= 128 ? 128 : c.Value.Buffer.Length;
                    Byte[] sendArray = new Byte[sendBuffer];

                    // Copy 128 bytes in buffer
                    Buffer.BlockCopy(c.Value.Buffer, 0, sendArray, 0, sendBuffer);

                    data.AddRange(sendArray);

                    Int32 remSize = c.Value.Buffer.Length - sendBuffer;
                    Byte[] remArray = new Byte[remSize];
                    if (remSize > 0)
                    {
                        Buffer.BlockCopy(c.Value.Buffer, sendBuffer, remArray, 0, remSize);
                    }

                    cmd = new CCTCommand(CCTCommandType.UploadFirmware, data.ToArray());

                    // The chunk number wraps after 255 into the next block: block 0 chunk 255 is
                    // followed by block 1 chunk 0.
                    this.fwUpload[c.Key] = new UploadChunk() { BlockNumber = ((c.Value.ChunkNumber + 1) == 256) ? (Byte)(c.Value.BlockNumber + 1) : c.Value.BlockNumber,
                                                               ChunkNumber = ((c.Value.ChunkNumber + 1) == 256) ? (Byte)0 : (Byte)(c.Value.ChunkNumber + 1),
                                                               Buffer = remArray, Priority = c.Value.Priority };
                }
                else
                {
                    /*
                     * Upload for coin set
                     */
                    data.Add((Byte)CoinProgramming.StartPacketUploadShortCommand);

                    // Coin files go out in blocks of at most 249 bytes with no numbering, behind
                    // the short-command subcode.
                    Int32 sendBuffer = c.Value.Buffer.Length >= 249 ? 249 : c.Value.Buffer.Length;
                    Byte[] sendArray = new Byte[sendBuffer];

                    // Copy 249 bytes in buffer
                    Buffer.BlockCopy(c.Value.Buffer, 0, sendArray, 0, sendBuffer);

                    data.AddRange(sendArray);

                    Int32 remSize = c.Value.Buffer.Length - sendBuffer;
                    Byte[] remArray = new Byte[remSize];
                    if (remSize > 0)
                    {
                        Buffer.BlockCopy(c.Value.Buffer, sendBuffer, remArray, 0, remSize);
                    }

                    cmd = new CCTCommand(CCTCommandType.CoinSetProgramming, data.ToArray());

                    this.fwUpload[c.Key] = new UploadChunk() { BlockNumber = c.Value.BlockNumber,
                                                               ChunkNumber = c.Value.ChunkNumber,
                                                               Buffer = remArray, Priority = c.Value.Priority };
                }
                cl.Add(new CCTCommandQueueEntry(cmd.CommandType, cmd));
                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl));
            }
            else
            {
                // Buffer empty: the closing command is queued and the file removed, so the closing
                // completion can tell whether files remain.
                if (c.Value.Priority != 3)
                {
                    cmd = new CCTCommand(CCTCommandType.StopUpdateFirmware, null);
                }
                else
                {
                    cmd = new CCTCommand(CCTCommandType.CoinSetProgramming, new Byte[] { (Byte)CoinProgramming.FinishDownload, c.Value.BlockNumber });
                }
                cl.Add(new CCTCommandQueueEntry(cmd.CommandType, cmd));
                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(this.executingCommand, cl));
                this.fwUpload.Remove(c.Key);
            }

            this.eventQueueAdded.Set();
        }

        #endregion

        #region CR100 Methods - Event methods

        /// <summary>
        /// Invokes command executed event
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            // The command's bits are cleared only when they overlap the flag set; XOR on set bits
            // removes them.
            if (((Int64)this.executingCommand & (Int64)e.CommandType) > 0)
            {
                this.executingCommand ^= e.CommandType;
            }
            // Log event data
            if (this.logger != null)
                this.logger.LogData( new DLevelLogEntry( BinaryLogPacketType.Out, BinaryLogDataType.Event, ASCIIEncoding.ASCII.GetBytes( String.Format("{0} {1}", e.CommandType, e.Error) ) ) );
            // Removing the event here does not stop a handler that already fetched it from setting
            // it afterwards.
            this.finishedEvents.Remove(e.CommandType);
            this.syncFlags.Remove(e.CommandType);

            // Clears the record of the command on the wire once a report is made.
            this.kcIssued = CCTCommandType.None;

            base.InvokeCommandExecutedEvent(e);
        }

        /// <summary>
        /// Invokes unit event
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeUnitEvent(UnitEventArgs e)
        {
            // Log event data
            if (this.logger != null)
                this.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Event, ASCIIEncoding.ASCII.GetBytes(String.Format("{0} {1}", e.Class, e.Type))));

            // Logs the unit event class and type before forwarding it.
            base.InvokeUnitEvent(e);
        }

        #endregion

        #region CR100 Methods - XML Methods

        /// <summary>
        /// Adjusts output configuration to reflect pre-dispense counts if not all notes dispensed
        /// </summary>
        /// <param name="cashUnits"></param>
        private void AdjustCashCounts(CashUnit[] cashUnits)
        {
            try
            {
                // Writes each unit's count into the configuration XML under the common application
                // data folder. The target is the Count child of the entry whose Position text
                // equals the unit's position name, under the second top-level node's first child.
                // Any failure, such as a missing entry, is swallowed before the save, so the file
                // stays unchanged.
                FileInfo fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CR100Configuration.xml"));
                if (fi.Exists)
                {
                    XmlReader reader = XmlReader.Create(fi.FullName);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                    reader.Close();
                    foreach (CashUnit cu in cashUnits)
                    {
                        XmlNode nd = doc.ChildNodes[1].ChildNodes[0].ChildNodes.Cast<XmlNode>().First((x => x.SelectSingleNode("Position").InnerText == cu.Position.ToString())).SelectSingleNode("Count");
                        nd.InnerText = cu.Count.ToString();
                    }
                    doc.Save(fi.FullName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads cash unit configuration from file
        /// </summary>
        /// <returns>Output cash unit configuration in file</returns>
        private CashUnit[] ReadConfigFile()
        {
            List<CashUnit> outConfig = new List<CashUnit>();
            try
            {
                // Reads Position and Count from every Bin element. When the file exists the live
                // cashUnits table is emptied first; a parse error returns the units read so far.
                FileInfo fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CR100Configuration.xml"));
                if (fi.Exists)
                {
                    XmlReader reader = XmlReader.Create(fi.FullName);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                    reader.Close();

                    this.cashUnits.Clear();

                    XmlNodeList nlBins = doc.GetElementsByTagName("Bin");
                    for (Int32 i = 0; i < nlBins.Count; i++)
                    {
                        outConfig.Add(new CashUnit() { Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), nlBins[i].SelectSingleNode("Position").InnerText), Count = Convert.ToUInt32(nlBins[i].SelectSingleNode("Count").InnerText) });
                    }
                }
            }
            catch
            {
            }
            return outConfig.ToArray();
        }

        #endregion

        #region CR100 Methods - Extraction Methods

        /// <summary>
        /// Extracts hopper balance info from balance data
        /// </summary>
        /// <param name="response">Response of balance command</param>
        /// <param name="request">Request of balance command</param>
        private void ExtractHopperBalance(Byte[] response, Byte[] request)
        {
            // Only 8-byte replies whose first two bytes are non-zero are used; the HOPPER layout
            // supplies country, denomination text and count.
            if (response != null && response.Length == 8 && response[0] != 0 && response[1] != 0)
            {
                HOPPER hopper = Utilities.BytesToStructure<HOPPER>(response);

                String strHopperCurr = listCurrencyCodeMap[Encoding.ASCII.GetString(hopper.Country)];
                // Denomination text is in hundredths: "050" gives 0.5.
                double dblHopperDenom = Convert.ToDouble(Encoding.ASCII.GetString(hopper.Denomination))/100.0;
                // Channel of the first coin ID starting with the country text followed by the
                // denomination text.
                Byte btID = (byte)coinIDs.FirstOrDefault(c => c.Value.StartsWith(Encoding.ASCII.GetString(hopper.Country) + Encoding.ASCII.GetString(hopper.Denomination))).Key;

                // Only denominations already mapped by ExtractCoinIDs update a unit; other replies
                // are ignored.
                if (binMap.ContainsKey(dblHopperDenom))
                {
                    CashUnitPosition cup = binMap[dblHopperDenom];
                    CashUnit targetUnit = new CashUnit();
                    cashUnits.TryGetValue(cup, out targetUnit);

                    // request[1] is the hopper number asked for, which becomes the unit's Number
                    // used by later audits and manifests.
                    targetUnit.Number = request[1];
                    // UnitID is the first six reply bytes with NUL characters removed.
                    targetUnit.UnitID = Encoding.ASCII.GetString(response.Take(6).ToArray()).Replace("\0", String.Empty);
                    targetUnit.Mode = CashUnitMode.Recycle;
                    targetUnit.CashUnitDeviceType = ControllerDeviceType.Coin;
                    targetUnit.Currency = new Currency(strHopperCurr, dblHopperDenom, btID);
                    targetUnit.Currencies = deviceState.SupportedCurrencies != null ? deviceState.SupportedCurrencies.Where(c => c.CurrencyCode == strHopperCurr && c.Denomination == dblHopperDenom).ToArray() : null;
                    targetUnit.Position = cup;
                    targetUnit.Count = hopper.Count;
                    targetUnit.Status = CashUnitStatus.OK;
                    cashUnits[cup] = targetUnit;
                }
            }
        }

        /// <summary>
        /// Extract coin ID info from coin ID data if previous execution is detection command or control command
        /// </summary>
        /// <param name="response">Response of right bin query command</param>
        /// <param name="request">Request of right bin query command</param>
        private void ExtractCoinIDs(Byte[] response, Byte[] request)
        {
            // request[1] is the channel asked for, and the whole reply is stored as that channel's
            // coin ID.
            if (response != null && request != null && response.Length > 4 && request.Length > 0)
            {
                Byte[] country = new Byte[2];
                Byte[] denomination = new Byte[3];

                Buffer.BlockCopy(response, 0, country, 0, 2);

                coinIDs[request[1]] = Encoding.ASCII.GetString(response);

                // Channels whose first byte is 0 or 46 are kept in coinIDs but get no denomination
                // or position.
                if (country[0] != 0 && country[0] != 46)
                {
                    Buffer.BlockCopy(response, 2, denomination, 0, 3);
                    double dblDenom = Convert.ToDouble(Encoding.ASCII.GetString(denomination)) / 100.0;
                    // The position name comes from the map size: with two denominations mapped, a
                    // new one becomes Bin3, while a denomination already mapped keeps its
                    // position.
                    CashUnitPosition cup = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), String.Format("Bin{0}", binMap.Count + 1));
                    if (binMap.ContainsKey(dblDenom))
                    {
                        cup = binMap[dblDenom];
                    }
                    else
                    {
                        binMap[dblDenom] = cup;
                    }

                    coinMap[request[1]] = dblDenom;

                    if (!presentUnits.Contains(cup))
                    {
                        presentUnits.Add(cup);
                    }

                    String strCurr = listCurrencyCodeMap[Encoding.ASCII.GetString(country)];
                    Byte btID = request[1];

                    // During connect, reconnect or state queries the coin joins supportedCoins
                    // once per channel, and both currency arrays are replaced.
                    if (((Int64)executingCommand & (Int64)(CommandType.Connect | CommandType.Reconnect | CommandType.GetState)) > 0)
                    {
                        if (supportedCoins.Where(s => s.NoteID == btID).Count() == 0)
                        {
                            supportedCoins.Add(new Currency(strCurr, dblDenom, btID));
                        }
                        this.deviceState.AvailableCurrencies = supportedCoins.ToArray();
                        this.deviceState.SupportedCurrencies = supportedCoins.ToArray();
                        
                        if (!denomMap.ContainsKey(btID))
                            denomMap.Add(btID, dblDenom);
                    }
                    else if (((Int64)executingCommand & (Int64)CommandType.GetDeviceCashUnits) > 0)
                    {
                        // During a cash unit query the unit at this position is rebuilt, keeping
                        // counts, maximum, serial and notes from the existing entry and numbered
                        // one above the table size.
                        CashUnit targetUnit = new CashUnit();
                        cashUnits.TryGetValue(cup, out targetUnit);
                        
                        this.cashUnits[cup] = new CashUnit()
                        {
                            Number = (uint)(this.cashUnits.Count + 1),
                            Mode = CashUnitMode.Recycle,
                            CashUnitDeviceType = ControllerDeviceType.Coin,
                            Currency = new Currency(strCurr, dblDenom, btID),
                            Currencies = deviceState.SupportedCurrencies != null ? deviceState.SupportedCurrencies.Where(c => c.CurrencyCode == strCurr && c.Denomination == dblDenom).ToArray() : null,
                            Position = cup, 
                            UnitID = Encoding.ASCII.GetString(response),
                            Capacity = CashUnitCapacityStatus.OK,
                            Status = CashUnitStatus.OK,
                            Count = targetUnit.Count,
                            CashInCount = targetUnit.CashInCount,
                            MaximumCount = targetUnit.MaximumCount,
                            SerialNumber = targetUnit.SerialNumber,
                            Notes = targetUnit.Notes == null ? (NoteIDCount[])Array.CreateInstance(typeof(NoteIDCount), 0) : targetUnit.Notes
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Extracts motor activation counts and unit state from test command response
        /// </summary>
        /// <param name="devState">Current device state</param>
        private void ExtractMotors(ref DeviceState devState)
        {
            // Four motors with zero counts. The MotorStarts, SingStarts, ConveyorStarts and
            // CarouselStarts audits later fill the counts by part code; without a maintenance
            // object the list is empty.
            List<MotorInfo> parts = new List<MotorInfo>();

            if (this.unitMaintenance != null)
            {
                parts.Add(new MotorInfo() { PartInfo = this.unitMaintenance.GetPartInfo("SNGLB", false), ActivationTimes = (ulong)0, NearLife = false });
                parts.Add(new MotorInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CONVB", false), ActivationTimes = (ulong)0, NearLife = false });
                parts.Add(new MotorInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL", false), ActivationTimes = (ulong)0, NearLife = false });
                parts.Add(new MotorInfo() { PartInfo = this.unitMaintenance.GetPartInfo("ROTR", false), ActivationTimes = (ulong)0, NearLife = false });
            }

            devState.Status.Motors = parts.ToArray();
        }

        /// <summary>
        /// Extracts solenoid activation counts and unit state from test command response
        /// </summary>
        /// <param name="devState">Current device state</param>
        private void ExtractSolenoids(ref DeviceState devState)
        {
            // Eleven solenoids with zero counts, one per code accepted by ExerciseSolenoid;
            // without a maintenance object the list is empty.
            List<SolenoidInfo> parts = new List<SolenoidInfo>();

            if (this.unitMaintenance != null)
            {
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("ACCPT", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("EFLAP", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CBOX", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL1", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL2", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL3", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL4", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL5", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL6", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL7", false), OperationTimes = 0, NearLife = false });
                parts.Add(new SolenoidInfo() { PartInfo = this.unitMaintenance.GetPartInfo("CRSL8", false), OperationTimes = 0, NearLife = false });
            }

            devState.Status.Solenoids = parts.ToArray();
        }

        /// <summary>
        /// Extracts audit data from response and request
        /// </summary>
        /// <param name="response">Response from audit command</param>
        /// <param name="request">Request issued to audit command</param>
        private void ExtractAuditData(byte[] response, byte[] request)
        {
            // request[1] is the audit type, request[2] the hopper number or coin channel, and the
            // first four reply bytes are the counter.
            if (response != null && request != null && response.Length > 3 && request.Length > 2)
            {
                AuditType at = (AuditType)Enum.Parse(typeof(AuditType), request[1].ToString());
                switch (at)
                {
                    case AuditType.CoinsAccepted:/*  COIN_AC        */
                        // CoinsAccepted finds the unit whose UnitID equals the channel's coin ID
                        // string.
                        CashUnit cuToModify1 = this.cashUnits.Values.First(g => g.UnitID == this.coinIDs[request[2]]);
                        cuToModify1.CashInCount = BitConverter.ToUInt32(response, 0);
                        this.cashUnits[cuToModify1.Position] = cuToModify1;
                        break;
                    case AuditType.HopperDispensed:/*     COIN_DISP      */
                        CashUnit cuToModify2 = this.cashUnits.Values.First(g => g.Number == request[2]);
                        cuToModify2.DispensedCount = BitConverter.ToUInt32(response, 0);
                        this.cashUnits[cuToModify2.Position] = cuToModify2;
                        break;
                    case AuditType.CashBoxCashIns:/*       CASHBOX_FINO   */
                        // Each CashBoxCashIns reply appends one channel entry, and the cash box
                        // count becomes the sum of all entries; FillCashUnitCommandSequence
                        // empties Notes first. Channel 1 with 5 and channel 3 with 7 give Count
                        // 12.
                        if (this.cashUnits.ContainsKey(CashUnitPosition.CashBox) && !String.IsNullOrWhiteSpace(this.coinIDs[request[2]]))
                        {
                            CashUnit cuCashBox = this.cashUnits[CashUnitPosition.CashBox];
                            List<NoteIDCount> ncs = cuCashBox.Notes == null ? new List<NoteIDCount>() : cuCashBox.Notes.ToList<NoteIDCount>();
                            ncs.Add(new NoteIDCount() { Category = NoteCategory.Genuine, NoteID = request[2], Count = BitConverter.ToUInt32(response, 0) });
                            cuCashBox.Notes = ncs.ToArray();
                            cuCashBox.Count = (uint)ncs.Sum(n => (long)n.Count);
                            cuCashBox.CashInCount = cuCashBox.Count;
                            this.cashUnits[CashUnitPosition.CashBox] = cuCashBox;
                        }
                        break;
                    case AuditType.MotorStarts:/*              ROTOR_RUN      */
                        // Motor counters replace the matching entry in the list built by
                        // ExtractMotors.
                        MotorInfo rotor = this.deviceState.Status.Motors.First(m => m.PartInfo.Code.Equals("ROTR"));
                        Int32 rotor_index = this.deviceState.Status.Motors.ToList().IndexOf(rotor);
                        rotor.ActivationTimes = BitConverter.ToUInt32(response, 0);
                        this.deviceState.Status.Motors[rotor_index] = rotor;
                        break;
                    case AuditType.SingStarts:/*             SNGLTUR_RUN    */
                        MotorInfo snglt = this.deviceState.Status.Motors.First(m => m.PartInfo.Code.Equals("SNGLB"));
                        Int32 snglt_index = this.deviceState.Status.Motors.ToList().IndexOf(snglt);
                        snglt.ActivationTimes = BitConverter.ToUInt32(response, 0);
                        this.deviceState.Status.Motors[snglt_index] = snglt;
                        break;
                    case AuditType.ConveyorStarts:/*             CONVEYOR_RUN   */
                        MotorInfo convb = this.deviceState.Status.Motors.First(m => m.PartInfo.Code.Equals("CONVB"));
                        Int32 convb_index = this.deviceState.Status.Motors.ToList().IndexOf(convb);
                        convb.ActivationTimes = BitConverter.ToUInt32(response, 0);
                        this.deviceState.Status.Motors[convb_index] = convb;
                        break;
                    case AuditType.CarouselStarts:/*               CAROUSEL_RUN   */
                        MotorInfo crsl = this.deviceState.Status.Motors.First(m => m.PartInfo.Code.Equals("CRSL"));
                        Int32 crsl_index = this.deviceState.Status.Motors.ToList().IndexOf(crsl);
                        crsl.ActivationTimes = BitConverter.ToUInt32(response, 0);
                        this.deviceState.Status.Motors[crsl_index] = crsl;
                        break;
                }
            }
        }

        /// <summary>
        /// Extracts manifest data from response and request
        /// </summary>
        /// <param name="response">Manifest response</param>
        /// <param name="request">Manifest request</param>
        private void ExtractManifestData(byte[] response, byte[] request)
        {
            if (response != null && request != null && response.Length > 1 && request.Length > 2)
            {
                // request[1] is the hopper number plus 2, and request[2] is the manifest field.
                ManifestType mt = (ManifestType)Enum.Parse(typeof(ManifestType), request[2].ToString());
                switch (mt)
                {
                    case ManifestType.HopperCoinID:/*     GET_STR_OPR_CARRIER  */
                        break;
                    case ManifestType.HopperCapacity:/*     GET_LIM_CNT_ALL_OPR_CARRY  */
                        CashUnit cuD = this.cashUnits.Values.First(c => c.Number == request[1] - 2);
                        // Capacity is a 16-bit value from the first two reply bytes.
                        cuD.MaximumCount = BitConverter.ToUInt16(response, 0);
                        this.cashUnits[cuD.Position] = cuD;
                        break;
                    case ManifestType.HighLowStatus:/*     GET_HI_LO_STATUS_OPR_CARRY  */
                        CashUnit cuC = this.cashUnits.Values.First(c => c.Number == request[1] - 2);
                        // Count decides first: zero is Empty, and at or above MaximumCount is
                        // Full. Otherwise the low two bits of the device byte pick Low (1), High
                        // (2) or OK; byte 0x06 has low bits 2, so High.
                        if (cuC.Count == 0)
                        {
                            cuC.Capacity = CashUnitCapacityStatus.Empty;
                        }
                        else if (cuC.Count >= cuC.MaximumCount)
                        {
                            cuC.Capacity = CashUnitCapacityStatus.Full;
                        }
                        else
                        {
                            switch (response[0] & 3)
                            {
                                case 1:/*  LEVEL_LOW       */
                                    cuC.Capacity = CashUnitCapacityStatus.Low;
                                    break;
                                case 2:/*  LEVEL_FULL      */
                                    cuC.Capacity = CashUnitCapacityStatus.High;
                                    break;
                                default:/*  STS_EMPTY       */
                                    cuC.Capacity = CashUnitCapacityStatus.OK;
                                    break;
                            }
                        }
                        this.cashUnits[cuC.Position] = cuC;
                        break;
                    case ManifestType.SerialNUmber:/*  GET_INFO_CRRY      */
                        CashUnit cuB = this.cashUnits.Values.First(c => c.Number == request[1] - 2);
                        // Serial as uppercase hex with no separators; bytes 0x12 0xAB give "12AB".
                        cuB.SerialNumber = BitConverter.ToString(response).Replace("-", String.Empty);
                        this.cashUnits[cuB.Position] = cuB;
                        break;
                }
            }
        }

        /// <summary>
        /// Extracts updated cash unit from current cash unit list
        /// </summary>
        /// <param name="coins">Out collection of coin denominatioacns withs amount updated</param>
        private void ExtractUpdatedCoins(ref List<NoteDenominationAmount> coins)
        {
            // For each unit whose CashInCount differs from its value before the command, matched
            // by Number, adds one entry with the size of the change; 40 before and 43 now give
            // Amount 3.
            foreach (CashUnit modified in this.cashUnits.Values)
            {
                CashUnit pre = this.preCommandBalance.First(p => p.Number == modified.Number);

                if (modified.CashInCount != pre.CashInCount)
                {
                    coins.Add(new NoteDenominationAmount()
                    {
                        CashType = ControllerDeviceType.Coin,
                        Currency = modified.Currency.CurrencyCode,
                        Denomination = modified.Currency.Denomination,
                        Amount = (UInt32)Math.Abs(modified.CashInCount - pre.CashInCount)
                    });
                }
            }
        }

        /// <summary>
        /// Extracts updated cash unit from current cash unit list
        /// </summary>
        /// <param name="units">Out collection of coin denominatioacns withs amount updated</param>
        private void ExtractUpdatedUnits(ref List<CashUnit> units)
        {
            // Returns clones of units whose Count changed since preCommandBalance. Each clone's
            // DispensedCount is replaced by the change in the dispensed counter; count 50 to 45
            // with dispensed 100 to 105 gives a clone with DispensedCount 5.
            foreach (CashUnit modified in this.cashUnits.Values.Where(c => c.Count != this.preCommandBalance.First(p => p.Number == c.Number).Count).ToArray())
            {
                CashUnit cashUnit = (CashUnit)modified.Clone();
                cashUnit.DispensedCount = (uint)Math.Abs(modified.DispensedCount - this.preCommandBalance.First(p => p.Number == modified.Number).DispensedCount);
                units.Add(cashUnit);
            }
        }

        #endregion

        #region Part B commands

        #region CR100 Methods - Core Functionality

        /// <summary>
        /// Connects to device
        /// </summary>
        /// <param name="blAsync"></param>
        protected override void Connect(Boolean blAsync = true)
        {
            // Does nothing when already connected; a synchronous caller waits until the connect
            // sequence is reported.
            if (!this.IsConnected)
            {
                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                if (are != null && !this.finishedEvents.ContainsKey(CommandType.Connect))
                {
                    this.finishedEvents.Add(CommandType.Connect, are);
                }
                if (!this.syncFlags.ContainsKey(CommandType.Connect))
                {
                    // Kept only if absent, so a stale entry from an unfinished earlier connect
                    // wins.
                    this.syncFlags.Add(CommandType.Connect, blAsync);
                }

                // Maps and units are reset so discovery rebuilds them from scratch.
                this.deviceState = new DeviceState();
                this.supportedCoins = new List<Currency>();
                this.binMap = new Dictionary<double, CashUnitPosition>();
                this.coinMap = new Dictionary<int, double>();
                this.cashUnits.Clear();

                this.usErrorCode = (ushort)CommandExecutionError.Success;
                this.blFirstConnect = true;
                this.blConnectedOK = false;

                // Assigned, not OR-ed: the connect flag replaces any earlier flags.
                this.executingCommand = CommandType.Connect;
                this.kcIssued = CCTCommandType.None;
                // The result arrives as an initialisation completion handled by the None case,
                // which starts the main thread and the discovery sequence.
                this.dLevel.Connect(this.unitSettings.COMName);
                
                if (are != null)
                {
                    are.WaitOne();
                }
            }
        }

        /// <summary>
        /// Disconnects device
        /// </summary>
        /// <param name="blAsync"></param>
        protected override void Disconnect(Boolean blAsync = true)
        {
            // Ignored while a disconnect is already running.
            if (this.executingCommand != CommandType.Disconnect)
            {
                // Both timers stop first, so no polls are queued behind the closing command.
                this.StopCashInWatchTimer();
                this.StopStateWatchTimer();

                if (this.IsConnected)
                {
                    AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                    if (are != null && !this.finishedEvents.ContainsKey(CommandType.Disconnect))
                    {
                        this.finishedEvents.Add(CommandType.Disconnect, are);
                    }
                    if (!this.syncFlags.ContainsKey(CommandType.Disconnect))
                    {
                        this.syncFlags.Add(CommandType.Disconnect, blAsync);
                    }
                    this.usErrorCode = (ushort)CommandExecutionError.Success;

                    List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                    // A single GetProductCode command. Its completion tears down the main thread
                    // and disconnects the driver; Disconnect is reported when the next
                    // initialisation result arrives with Disconnect flagged.
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetProductCode, new CCTCommand(CCTCommandType.GetProductCode, null)));

                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.Disconnect, cl, are));
                    this.eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    // Without a connection, only the thread is stopped and the disconnect is
                    // reported at once.
                    this.StopMainControlThread();
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)this.usErrorCode, blAsync));
                }
            }
        }

        /// <summary>
        /// Reconnects a previously connected device
        /// </summary>
        /// <param name="blAsync"></param>
        protected override void Reconnect(Boolean blAsync = true)
        {
            // Stops the timers, then either runs the closing sequence on a live connection or asks
            // the driver to reconnect from scratch.
            AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.Reconnect))
            {
                this.syncFlags.Add(CommandType.Reconnect, blAsync);
            }

            this.StopCashInWatchTimer();
            this.StopStateWatchTimer();

            // Connected: as with Disconnect, GetProductCode ends the session and the driver
            // reconnects; the caller's event travels in the entry.
            if (this.IsConnected)
            {
                this.usErrorCode = (ushort)CommandExecutionError.Success;

                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetProductCode, new CCTCommand(CCTCommandType.GetProductCode, null)));

                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.Reconnect, cl, are));
                this.eventQueueAdded.Set();
            }
            else
            {
                // Not connected: this behaves like Connect but asks the driver to reconnect. A
                // synchronous caller's event is registered under Connect because that sequence
                // reports under the connect flag.
                if (are != null && !this.finishedEvents.ContainsKey(CommandType.Connect))
                {
                    this.finishedEvents.Add(CommandType.Connect, are);
                }

                this.deviceState = new DeviceState();
                this.supportedCoins = new List<Currency>();
                this.binMap = new Dictionary<double, CashUnitPosition>();
                this.coinMap = new Dictionary<int, double>();
                this.cashUnits.Clear();

                this.usErrorCode = (ushort)CommandExecutionError.Success;
                this.blFirstConnect = true;
                this.blConnectedOK = false;

                this.executingCommand = CommandType.Connect;
                this.kcIssued = CCTCommandType.None;
                this.dLevel.Reconnect();
            }

            if (are != null)
            {
                are.WaitOne();
            }
        }

        /// <summary>
        /// Checks for a physical connection to the device
        /// </summary>
        /// <returns>True/False</returns>
        public override bool IsConnected
        {
            get
            {
                // True only when a driver exists and reports a connection.
                return (this.dLevel != null && this.dLevel.IsConnected);
            }
        }

        /// <summary>
        /// Retrieves the device state information
        /// </summary>
        /// <param name="blAsync"></param>
        /// <returns></returns>
        protected override Object GetDeviceState(Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;
            // Cleared because the opto handler appends to it.
            this.ioPortReading = new List<byte>().ToArray();

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.GetState))
            {
                this.syncFlags.Add(CommandType.GetState, blAsync);
            }

            // The self check comes first because it rebuilds the motor list that the four motor
            // audits update. Opto states come last, and their completion reports GetState.
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.RunSelfCheck, new CCTCommand(CCTCommandType.RunSelfCheck, null)));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.MotorStarts, 0x00 })));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.SingStarts, 0x00 })));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.ConveyorStarts, 0x00 })));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CarouselStarts, 0x00 })));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetOptoStates, new CCTCommand(CCTCommandType.GetOptoStates, null)));

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.GetState, cl, are));
            this.eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
                // Clears the GetState bit if it is still set after the wake.
                if (((Int64)this.executingCommand & (Int64)CommandType.GetState) > 0)
                {
                    this.executingCommand ^= CommandType.GetState;
                }
            }

            // Async callers get their state through the executed event instead of the return
            // value.
            return blAsync ? null : this.deviceState;
        }

        /// <summary>
        /// Retrieves device cash unit information
        /// </summary>
        /// <param name="blAsync"></param>
        /// <returns></returns>
        protected override Object GetDeviceCashUnits(Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.GetDeviceCashUnits))
            {
                this.syncFlags.Add(CommandType.GetDeviceCashUnits, blAsync);
            }
            // Per-hopper queries followed by the cash box queries; the final completion reports
            // the units.
            this.FillCashUnitCommandSequence(ref cl);

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.GetDeviceCashUnits, cl, are));
            this.eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();

                if (((Int64)this.executingCommand & (Int64)CommandType.GetDeviceCashUnits) > 0)
                {
                    this.executingCommand ^= CommandType.GetDeviceCashUnits;
                }
            }

            // Sync result is the whole live table.
            return blAsync ? null : this.cashUnits == null ? null : this.cashUnits.Values.ToArray();
        }

        /// <summary>
        /// Adds cash device inquiry commands to be called and processed along with operations
        /// </summary>
        /// <param name="cmdArray">List of commands to add to</param>
        private void FillCashUnitCommandSequence(ref List<CCTCommandQueueEntry> cmdArray)
        {
            // Six queries per hopper, in the order the manifest handlers depend on: capacity
            // before high/low.
            foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox))
            {
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetHopperBalance, new CCTCommand(CCTCommandType.GetHopperBalance, new byte[] { (byte)cu.Number })));
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.HopperDispensed, (byte)cu.Number })));
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CoinsAccepted, (byte)this.coinIDs.Keys.ElementAt(this.coinIDs.Values.ToList().IndexOf(cu.UnitID)) })));
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HopperCapacity })));
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.HighLowStatus })));
                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetControllerManifest, new CCTCommand(CCTCommandType.GetControllerManifest, new byte[] { (byte)((byte)cu.Number + 2), (byte)ManifestType.SerialNUmber })));
            }
            if (this.cashUnits.ContainsKey(CashUnitPosition.CashBox))
            {
                CashUnit cuCashBox = this.cashUnits[CashUnitPosition.CashBox];
                // Cash box notes are emptied so the per-channel audits rebuild them instead of
                // adding to old entries.
                cuCashBox.Notes = new List<NoteIDCount>().ToArray();
                this.cashUnits[CashUnitPosition.CashBox] = cuCashBox;

                cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetCashBoxValue, new CCTCommand(CCTCommandType.GetCashBoxValue, null)));
                for (Int32 a = 1; a <= 16; a++)
                {
                    // Channels whose coin ID starts with '.' are skipped; coinIDs must hold all 16
                    // channels for this loop.
                    if (this.coinIDs[a][0] != '.')
                    {
                        cmdArray.Add(new CCTCommandQueueEntry(CCTCommandType.GetAuditCounter, new CCTCommand(CCTCommandType.GetAuditCounter, new byte[] { (byte)AuditType.CashBoxCashIns, (byte)a })));
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the device IO Port reading
        /// </summary>
        /// <param name="blAsync"></param>
        /// <returns></returns>
        protected override Object GetIOPortReading(Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;
            // Cleared so the opto and input bytes make up the whole reading.
            this.ioPortReading = new List<byte>().ToArray();

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.GetIOPort))
            {
                this.syncFlags.Add(CommandType.GetIOPort, blAsync);
            }

            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetOptoStates, new CCTCommand(CCTCommandType.GetOptoStates, null)));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.GetInputLines, new CCTCommand(CCTCommandType.GetInputLines, null)));
            
            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.GetIOPort, cl, are));
            this.eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
            }

            // Returned in both modes; an async caller gets whatever has been gathered so far.
            return this.ioPortReading;
        }

        /// <summary>
        /// Sets the device cash unit information
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <param name="cashUnits">Cash unit information</param>
        /// <param name="blAsync"></param>
        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;

            try
            {
                // Only coin units other than the cash box are validated and set.
                CashUnit[] changedUnits = cashUnits.Where(u => u.CashUnitDeviceType == ControllerDeviceType.Coin && u.Position != CashUnitPosition.CashBox).ToArray();

                Boolean blUnsupported = false;
                // Each unit's currency code and denomination must appear among supportedCoins,
                // checked separately; an empty code also fails.
                foreach (Currency c in (changedUnits.Select(u => u.Currency)).ToArray())
                {
                    if (!String.IsNullOrEmpty(c.CurrencyCode))
                    {
                        if (this.supportedCoins.Select(c1 => c1.CurrencyCode).Contains(c.CurrencyCode))
                        {
                            if (this.supportedCoins.Select(c1 => c1.Denomination).Contains(c.Denomination))
                            {
                                continue;
                            }
                        }
                    }
                    blUnsupported = true;
                    break;
                }

                // Any position not reported by the device rejects the whole request before
                // anything is sent.
                CashUnitPosition[] unsupportedUnits = changedUnits.Where(p => !this.presentUnits.Contains(p.Position)).Select(p => p.Position).ToArray();
                if (unsupportedUnits != null && unsupportedUnits.Length > 0)
                {
                    throw new System.Exception(Resources.UNSUPPORTED_POSITION);
                }
                else if (blUnsupported)
                {
                    throw new System.Exception(Resources.UNSUPPORTED_CURRENCY);
                }

                // Settings are read again before the update is built.
                this.unitSettings.ReadSettings();

                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);

                if (!this.syncFlags.ContainsKey(CommandType.SetDeviceCashUnits))
                {
                    this.syncFlags.Add(CommandType.SetDeviceCashUnits, blAsync);
                }

                foreach (CashUnit cu in cashUnits.Where(u => u.Position != CashUnitPosition.CashBox && u.CashUnitDeviceType == ControllerDeviceType.Coin))
                {
                    CashUnit cuTarget = this.cashUnits.Values.First(c => c.Position == cu.Position);
                    // The count is sent as two bytes, low first, so 300 becomes 44 and 1.
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.SetHopperBalance, new CCTCommand(CCTCommandType.SetHopperBalance, new byte[] { (byte)cuTarget.Number, (byte)cu.Count, (byte)(cu.Count >> 8) })));
                    // The local count changes before the device confirms it.
                    cuTarget.Count = cu.Count;
                    this.cashUnits[cu.Position] = cuTarget;
                }

                if (this.cashUnits.ContainsKey(CashUnitPosition.CashBox))
                {
                    if (cashUnits.Where(c => c.Position == CashUnitPosition.CashBox).Count() > 0)
                    {
                        // A different cash box count clears the two cash box audit counters and
                        // zeroes the local cash box, whatever count was asked for.
                        if (this.cashUnits[CashUnitPosition.CashBox].Count != cashUnits.First(c => c.Position == CashUnitPosition.CashBox).Count)
                        {
                            cl.Add(new CCTCommandQueueEntry(CCTCommandType.ClearAuditCounter, new CCTCommand(CCTCommandType.ClearAuditCounter, new byte[] { (byte)AuditType.TotalCashBoxIns, 0 })));
                            cl.Add(new CCTCommandQueueEntry(CCTCommandType.ClearAuditCounter, new CCTCommand(CCTCommandType.ClearAuditCounter, new byte[] { (byte)AuditType.TotalCashBoxSessionIns, 0 })));

                            CashUnit cuCashBox = this.cashUnits[CashUnitPosition.CashBox];
                            cuCashBox.Count = 0;
                            cuCashBox.Notes = new List<NoteIDCount>().ToArray();
                            this.cashUnits[CashUnitPosition.CashBox] = cuCashBox;
                        }
                    }
                }

                if (cl.Count > 0)
                {
                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.SetDeviceCashUnits, cl, are));
                    this.eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    // A request with nothing to send is reported as ParameterError.
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (UInt32)CommandExecutionError.ParameterError, blAsync));
                }
            }
            catch (System.Exception e)
            {
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)CommandExecutionError.ParameterError, e.Message, 0));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (UInt32)CommandExecutionError.ParameterError, blAsync));
            }
        }

        /// <summary>
        /// Sets the device accepted notes
        /// </summary>
        /// <param name="notes">List of accepted notes</param>
        /// <param name="blAsync"></param>
        protected override void SetAcceptedNotes(Currency[] notes, Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;

            List<Currency> availableCoins = new List<Currency>();
            // Keeps requested currencies that match a supported code and denomination.
            // AvailableCurrencies changes only if at least one matched, and the command always
            // reports success.
            foreach (Currency c in notes.Where(n => this.supportedCoins.Where(s => s.CurrencyCode == n.CurrencyCode && s.Denomination == n.Denomination).Count() > 0))
            {
                availableCoins.Add(c);
            }
            if (availableCoins.Count > 0)
            {
                this.deviceState.AvailableCurrencies = availableCoins.ToArray();
            }

            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, (uint)this.usErrorCode, blAsync));
        }

        /// <summary>
        /// Starts accepting cash
        /// </summary>
        /// <param name="blFinish">Finish cash in</param>
        /// <param name="blAsync"></param>
        /// <returns>Accepted notes if synchronous</returns>
        protected override Object AcceptCash(Boolean blFinish = false, Boolean blAsync = true)
        {
            // The connection is checked but busyness is not, so a finish call can arrive during an
            // open session.
            if (this.VerifyControllerConnected(true))
            {
                this.blCancelling = false;

                this.blFinishingCashIn = blFinish;
                this.blCashInAbortFinish = false;
                this.asyncExecution = blAsync;
                this.usErrorCode = (ushort)CommandExecutionError.Success;
                // Snapshot for comparing balances after the session.
                this.preCommandBalance = this.cashUnits.Values.ToList();

                List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
                if (!blFinish)
                {
                    // A new session starts its deposit total, coin list and result from zero.
                    this.uiLastDeposit = 0;
                    this.acceptedCoins = new List<NoteDenominationAmount>();
                    this.processedCoins = new List<Note>();

                    AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                    if (!this.syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        this.syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }

                    Byte bEnable1 = 0;
                    Byte bEnable2 = 0;
                    // Each available denomination is mapped to its coin channel through coinMap.
                    // The matched value in the working copy is zeroed, so a second currency with
                    // the same denomination takes the next channel.
                    List<double> denom = this.coinMap.Values.ToList<double>();
                    if (this.deviceState.AvailableCurrencies != null)
                    {
                        foreach (Currency c in this.deviceState.AvailableCurrencies)
                        {
                            Int32 index = this.coinMap.Keys.ToList<Int32>().ElementAt(denom.IndexOf(c.Denomination));
                            denom[denom.IndexOf(c.Denomination)] = 0;
                            // Channels 1 to 8 set bits 0 to 7 of the first mask and channels 9 to
                            // 16 bits 0 to 7 of the second; channel 3 sets 0x04 in the first byte
                            // and channel 10 sets 0x02 in the second.
                            if (index < 9)
                            {
                                bEnable1 |= (Byte)(1 << (index - 1));
                            }
                            else
                            {
                                bEnable2 |= (Byte)(1 << (index - 9));
                            }
                        }
                    }
                    
                    this.blAcceptingCash = true;
                    this.blInserted = false;

                    // ClearCounts zeroes the device's deposit total to match uiLastDeposit; the
                    // enable response starts the cash-in watch.
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.ClearCounts, new CCTCommand(CCTCommandType.ClearCounts, null)));
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, new CCTCommand(CCTCommandType.SetInhibitStatus, new byte[] { bEnable1, bEnable2 })));

                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, cl, are));
                    this.eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    // Finish: closes the channels and waits for the session's result;
                    // depositedCoins starts empty, so only this session's coins are counted
                    // afterwards.
                    this.depositedCoins = new List<NoteDenominationAmount>();
                    AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                    if (!this.syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        this.syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }

                    this.blAcceptingCash = false;
                    this.CloseShutter(are);
                    this.eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (UInt32)this.usErrorCode, blAsync));
            }

            // Sync callers get the grouped coins of the session.
            return blAsync ? null : this.acceptedCoins == null ? null : this.acceptedCoins.ToArray();
        }

        /// <summary>
        /// Initiates transaction rollback
        /// </summary>
        /// <param name="blAsync"></param>
        protected override void RollbackAcceptCash(Boolean blAsync = true)
        {
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            Dictionary<Byte, Byte> dWithdrawalPlan = new Dictionary<Byte, Byte>();
            UInt16 usEC = (UInt16)CommandExecutionError.Success;

            // With coins deposited, a synchronous cash unit refresh runs first so the plan uses
            // current counts. blRefreshing makes its last audit wake this thread without a report.
            if (this.depositedCoins.Count > 0)
            {
                this.blRefreshing = true;

                AutoResetEvent are = new AutoResetEvent(false);
                this.FillCashUnitCommandSequence(ref cl);

                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.RollbackAcceptCash, cl, are));
                this.eventQueueAdded.Set();

                are.WaitOne();

                foreach (NoteDenominationAmount nda in this.depositedCoins)
                {
                    UInt32 uiWithdrawalNeeded = nda.Amount;
                    // For each deposited denomination, coins are taken from units holding it in
                    // table order until the amount is covered; needing 3 from hoppers holding 2
                    // and 5 plans 2, then 1.
                    foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Count > 0 && c.Currency.Denomination == nda.Denomination).ToArray())
                    {
                        if (cu.Count > uiWithdrawalNeeded)
                        {
                            if (dWithdrawalPlan.ContainsKey((byte)cu.Number))
                            {
                                dWithdrawalPlan[(byte)cu.Number] += (byte)uiWithdrawalNeeded;
                            }
                            else
                            {
                                dWithdrawalPlan.Add((byte)cu.Number, (byte)uiWithdrawalNeeded);
                            }                                
                        }
                        else
                        {
                            if (dWithdrawalPlan.ContainsKey((byte)cu.Number))
                            {
                                dWithdrawalPlan[(byte)cu.Number] += (byte)cu.Count;
                            }
                            else
                            {
                                dWithdrawalPlan.Add((byte)cu.Number, (byte)cu.Count);
                            }
                        }

                        if (dWithdrawalPlan[(byte)cu.Number] <= uiWithdrawalNeeded)
                        {
                            uiWithdrawalNeeded -= dWithdrawalPlan[(byte)cu.Number];
                        }
                        else
                        {
                            uiWithdrawalNeeded = 0;
                        }

                        if (uiWithdrawalNeeded == 0)
                        {
                            break;
                        }
                    }
                }

                // Deposited and planned values are compared after rounding to two decimals.
                double dDepositVal = Math.Round(this.depositedCoins.Sum(d => d.Denomination * d.Amount), 2);
                double dWithdrawalVal = Math.Round(dWithdrawalPlan.Sum(r => r.Value * this.cashUnits.Values.First(c => c.Number == r.Key).Currency.Denomination), 2);

                if (dDepositVal != dWithdrawalVal)
                {
                    if (this.unitSettings.AllowRollbackByAmount)
                    {
                        // The shortfall, in hundredths, is filled greedily from the largest
                        // denomination among dispense or recycle units. A 0.50 shortfall with 0.20
                        // and 0.10 hoppers takes two 0.20 coins, leaving 10, then one 0.10 coin.
                        Int64 i64AmountDiff = Utilities.DoubleToInt(dDepositVal - dWithdrawalVal);

                        foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Count > 0 && (c.Mode == CashUnitMode.Dispense || c.Mode == CashUnitMode.Recycle)).OrderByDescending(c => c.Currency.Denomination))
                        {
                            Int64 i64AddExtra = (Int64)(i64AmountDiff / (cu.Currency.Denomination * 100));

                            if (i64AddExtra > 0)
                            {
                                if (i64AddExtra > cu.Count)
                                {
                                    i64AddExtra = cu.Count;
                                }

                                if (dWithdrawalPlan.ContainsKey((byte)cu.Number))
                                {
                                    if (i64AddExtra > (cu.Count - dWithdrawalPlan[(byte)cu.Number]))
                                    {
                                        i64AddExtra = cu.Count - dWithdrawalPlan[(byte)cu.Number];
                                    }

                                    dWithdrawalPlan[(byte)cu.Number] += (byte)i64AddExtra;
                                }
                                else
                                {
                                    dWithdrawalPlan.Add((byte)cu.Number, (byte)i64AddExtra);
                                }

                                i64AmountDiff -= (Int64)(i64AddExtra * (cu.Currency.Denomination * 100));
                            }

                            if (i64AmountDiff == 0)
                            {
                                break;
                            }
                        }
                        // Any remainder fails the rollback with InsufficientCash.
                        if (i64AmountDiff != 0)
                        {
                            usEC = (UInt16)CommandExecutionError.InsufficientCash;
                        }
                    }
                    else
                    {
                        usEC = (UInt16)CommandExecutionError.InsufficientCash;
                    }
                }
            }

            if (usEC == (UInt16)CommandExecutionError.Success)
            {
                // Polling stops during the purge; the idle activity path restarts it before the
                // balance refresh.
                this.StopStateWatchTimer();

                // New snapshot, taken after the refresh, for reporting the changed units.
                this.preCommandBalance = this.cashUnits.Values.ToList();
                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                cl.Clear();

                // An open accept session is closed first with inhibit-all and marked as aborted,
                // so its completion path does not read a last cash-in.
                if (((Int64)this.executingCommand & (Int64)CommandType.AcceptCash) > 0)
                {
                    this.blCashInAbortFinish = true;

                    CCTCommand cmdInhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus, new byte[2]);
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, cmdInhibitStatus));
                }

                foreach(KeyValuePair<Byte, Byte> ent in dWithdrawalPlan)
                {
                    // One purge per hopper, carrying the hopper number and coin count.
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.PurgeHopper, new CCTCommand(CCTCommandType.PurgeHopper, new byte[] { ent.Key, ent.Value })));
                }

                if (cl.Count > 0)
                {
                    if (!this.syncFlags.ContainsKey(CommandType.RollbackAcceptCash))
                    {
                        this.syncFlags.Add(CommandType.RollbackAcceptCash, blAsync);
                    }
                    lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.RollbackAcceptCash, cl, are));
                    this.eventQueueAdded.Set();
                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    // Nothing to purge reports success at once.
                    this.depositedCoins = new List<NoteDenominationAmount>();
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usEC, blAsync));
                }
            }
            else
            {
                // Failure discards the deposit record as well as reporting the error.
                this.depositedCoins = new List<NoteDenominationAmount>();
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usEC, String.Empty, 0));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (UInt32)usEC, blAsync));
            }
        }

        /// <summary>
        /// Dispenses cash
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <param name="strCurrency">Currency ID</param>
        /// <param name="dblAmount">Amount to dispense</param>
        /// <param name="blAutoPresent">Auto present after dispense</param>
        /// <param name="blAsync"></param>
        /// <returns>Cash units updated</returns>
        protected override Object DispenseCash(String strCurrency, Double dblAmount, Boolean blAutoPresent = true, Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;
            // Snapshot for the changed units returned at the end.
            this.preCommandBalance = this.cashUnits.Values.ToList();

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.DispenseCash))
            {
                this.syncFlags.Add(CommandType.DispenseCash, blAsync);
            }

            // The amount goes through Utilities.DoubleToInt and is sent as four bytes in
            // BitConverter order, after ClearCounts.
            Byte[] bTarget = BitConverter.GetBytes((UInt32)Utilities.DoubleToInt(dblAmount));

            cl.Add(new CCTCommandQueueEntry(CCTCommandType.ClearCounts, new CCTCommand(CCTCommandType.ClearCounts, null)));
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.DispenseCash, new CCTCommand(CCTCommandType.DispenseCash, new Byte[] { bTarget[0], bTarget[1], bTarget[2], bTarget[3] })));

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.DispenseCash, cl, are));
            this.eventQueueAdded.Set();

            List<CashUnit> updatedUnits = new List<CashUnit>();
            if (are != null)
            {
                are.WaitOne();
                // Sync result: units changed since the snapshot, worked out after the final
                // balance refresh.
                this.ExtractUpdatedUnits(ref updatedUnits);
            }

            return blAsync ? null : updatedUnits.ToArray();
        }

        /// <summary>
        /// Dispenses cash
        /// </summary>
        /// <param name="ndaNotes">Notes with specific amounts to present</param>
        /// <param name="blAutoPresent">Auto present after dispense</param>
        /// <param name="blAsync"></param>
        /// <returns>Cash units updated</returns>
        protected override Object DispenseCash(NoteDenominationAmount[] ndaNotes, Boolean blByAmount = false, Boolean blAutoPresent = true, Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;
            this.preCommandBalance = this.cashUnits.Values.ToList();

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            List<CashUnit> updatedUnits = new List<CashUnit>();

            Dictionary<Byte, Byte> dWithdrawalPlan = new Dictionary<Byte, Byte>();

            // Each unit's plan entry is overwritten for each denomination. If any denomination
            // cannot be covered, nothing is sent and InsufficientCash is reported.
            foreach (NoteDenominationAmount nda in ndaNotes.Where(n => n.CashType == ControllerDeviceType.Coin))
            {
                UInt32 uiWithdrawalNeeded = nda.Amount;
                foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Count > 0 && c.Currency.Denomination == nda.Denomination).ToArray())
                {
                    if (cu.Count > uiWithdrawalNeeded)
                    {
                        dWithdrawalPlan[(byte)cu.Number] = (byte)uiWithdrawalNeeded;
                    }
                    else
                    {
                        dWithdrawalPlan[(byte)cu.Number] = (byte)cu.Count;
                    }

                    // Needing 4 from hoppers holding 3 and 6 plans 3, then 1.
                    uiWithdrawalNeeded -= dWithdrawalPlan[(byte)cu.Number];

                    if (uiWithdrawalNeeded == 0)
                    {
                        break;
                    }
                }
                if (uiWithdrawalNeeded > 0)
                {
                    this.usErrorCode = (UInt16)CommandExecutionError.InsufficientCash;
                    break;
                }
            }

            // With a full plan, one purge per hopper is queued; the activity checks and the
            // balance refresh then produce the report.
            if (this.usErrorCode == (UInt16)CommandExecutionError.Success)
            {
                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.DispenseCash))
                {
                    this.syncFlags.Add(CommandType.DispenseCash, blAsync);
                }

                foreach (KeyValuePair<Byte, Byte> ent in dWithdrawalPlan)
                {
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.PurgeHopper, new CCTCommand(CCTCommandType.PurgeHopper, new byte[] { ent.Key, ent.Value })));
                }

                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.DispenseCash, cl, are));
                this.eventQueueAdded.Set();

                if (are != null)
                {
                    are.WaitOne();
                    this.ExtractUpdatedUnits(ref updatedUnits);
                }
            }
            else
            {
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usErrorCode, String.Empty, 0));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (UInt32)this.usErrorCode, blAsync));
            }

            return blAsync ? null : updatedUnits.ToArray();
        }

        /// <summary>
        /// Cancels last command
        /// </summary>
        protected override void CancelLastCommand()
        {
            // Acts on the device command last sent. A motor test gets the stop command and a
            // cancel report; a solenoid test stops its repeats and reports both commands. A
            // cash-in poll gets the cancel flag and a clock moved back one minute. Anything else
            // reports cancel and the running flags at once.
            switch (this.kcIssued)
            {
                case CCTCommandType.TestMotors:
                    this.StopMotorTimer();
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)this.usErrorCode, true));
                    break;
                case CCTCommandType.TestSolenoids:
                    this.StopSolenoidTimer();
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, (this.syncFlags.ContainsKey(this.executingCommand) && this.syncFlags[this.executingCommand])));
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)this.usErrorCode, true));
                    break;
                case CCTCommandType.GetCashIn:
                    this.blCancelling = true;
                    // Even with a coin just seen, the next poll finds more than 60 s elapsed,
                    // above both the 3 s and 10 s limits.
                    this.lastDepositedTime = this.lastDepositedTime.AddMinutes(-1);
                    break;
                default:
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)this.usErrorCode, true));
                    if (this.executingCommand != CommandType.None)
                    {
                        this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)this.usErrorCode, true));
                    }
                    break;
            }
        }

        /// <summary>
        /// Empties device
        /// </summary>
        /// <param name="blAsync"></param>
        /// <param name="blPurge">Purge coins from cups</param>
        /// <param name="pMode">Purge mode</param>
        protected override void EmptyUnit(Boolean blAsync = true, Boolean blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;

            this.preCommandBalance = this.cashUnits.Values.ToList();
            this.emptyingUnits = new List<CashUnit>();
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            // Purge count 0 is sent for every non-empty hopper other than the cash box.
            foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox && c.Count != 0).ToArray())
            {
                cl.Add(new CCTCommandQueueEntry(CCTCommandType.PurgeHopper, new CCTCommand(CCTCommandType.PurgeHopper, new byte[] { (byte)cu.Number, 0x00 })));
            }

            if (cl.Count > 0)
            {
                // Polling stops during the purge; the idle activity path restarts it.
                this.StopStateWatchTimer();

                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    this.syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.EmptyUnit, cl, are));
                this.eventQueueAdded.Set();

                if (are != null)
                {
                    are.WaitOne();
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)this.usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Empties device
        /// </summary>
        /// <param name="cashUnits">Cash units to empty to</param>
        /// <param name="blAsync"></param>
        protected override void EmptyUnit(CashUnit[] cashUnits, Boolean blAsync = true)
        {
            this.usErrorCode = (ushort)CommandExecutionError.Success;

            this.preCommandBalance = this.cashUnits.Values.ToList();
            // Targets kept for the purge completions; a null array falls back to an empty list.
            this.emptyingUnits = cashUnits == null ? new List<CashUnit>() : cashUnits.ToList();
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            // Only listed hoppers holding more than their target are purged, by the difference;
            // count 120 with target 100 purges 20.
            foreach (CashUnit cu in this.cashUnits.Values.Where(c => c.Position != CashUnitPosition.CashBox
                                                                        && cashUnits.Select(p => p.Position).Contains(c.Position)))
            {
                CashUnit cuNeed = cashUnits.First(p => p.Position == cu.Position);
                if (cu.Count > cuNeed.Count)
                {
                    cl.Add(new CCTCommandQueueEntry(CCTCommandType.PurgeHopper, new CCTCommand(CCTCommandType.PurgeHopper, new byte[] { (byte)cu.Number, (byte)(cu.Count - cuNeed.Count) })));
                }
            }

            if (cl.Count > 0)
            {
                this.StopStateWatchTimer();

                AutoResetEvent are = blAsync ? null : new AutoResetEvent(false);
                if (!this.syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    this.syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.EmptyUnit, cl, are));
                this.eventQueueAdded.Set();

                if (are != null)
                {
                    are.WaitOne();
                }
            }
            else
            {
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)this.usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Resets the device
        /// </summary>
        /// <param name="resetType"></param>
        /// <param name="blAsync"></param>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, Boolean blAsync = true)
        {
            // Polling is suspended and stays off until the post-reset activity check clears
            // blResetting.
            this.blResetting = true;
            this.eventSuspendTimer.Set();

            // The call always waits, whatever blAsync says, and ResetUnit is always reported as
            // async.
            AutoResetEvent are = new AutoResetEvent(false);
            if (!this.syncFlags.ContainsKey(CommandType.ResetUnit))
            {
                this.syncFlags.Add(CommandType.ResetUnit, true);
            }

            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.Reset, new CCTCommand(CCTCommandType.Reset, null)));

            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ResetUnit, cl, are));
            this.eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
            }
        }

        /// <summary>
        /// Exercises a motor on the device
        /// </summary>
        /// <param name="motorCode">Motor code</param>
        /// <param name="rotationDir">Rotation direction</param>
        /// <param name="duration">Amount of time to run the motor</param>
        protected override void ExerciseMotor(String motorCode, RotationDirection rotationDir, long duration)
        {
            this.blCancelling = false;
            // Polling stops so no poll overwrites kcIssued, which CancelLastCommand needs to
            // recognise the motor test.
            this.StopStateWatchTimer();
            this.RunMotor(motorCode, rotationDir, duration, true);
        }

        /// <summary>
        /// Excersises a solenoid on the device
        /// </summary>
        /// <param name="solenoidCode">Solenoid code</param>
        /// <param name="duration">Amount of time to run the solenoid</param>
        protected override void ExerciseSolenoid(String solenoidCode, long duration)
        {
            this.blCancelling = false;
            this.StopStateWatchTimer();

            this.usErrorCode = (ushort)CommandExecutionError.Success;
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.ExerciseSolenoid))
            {
                this.syncFlags.Add(CommandType.ExerciseSolenoid, true);
            }

            Byte byte1 = 0;
            Byte byte2 = 0;
            this.lDuration = this.lOriginalDuration = duration;


            // Accept, flap and cash box solenoids are selected in the first byte, carousel
            // solenoids in the second; an unknown code sends two zero bytes.
            switch (solenoidCode)
            {
                case "ACCPT":
                    byte1 = (Byte)TestingDevice.AcceptSol;
                    break;
                case "EFLAP":
                    byte1 = (Byte)TestingDevice.Aflap;
                    break;
                case "CBOX":
                    byte1 = (Byte)TestingDevice.DeviceCoinBoxCloseSol;
                    break;
                case "CRSL1":
                    byte2 = (Byte)TestingDevice.CarouselSol1;
                    break;
                case "CRSL2":
                    byte2 = (Byte)TestingDevice.CarouselSol2;
                    break;
                case "CRSL3":
                    byte2 = (Byte)TestingDevice.CarouselSol3;
                    break;
                case "CRSL4":
                    byte2 = (Byte)TestingDevice.CarouselSol4;
                    break;
                case "CRSL5":
                    byte2 = (Byte)TestingDevice.CarouselSol5;
                    break;
                case "CRSL6":
                    byte2 = (Byte)TestingDevice.CarouselSol6;
                    break;
                case "CRSL7":
                    byte2 = (Byte)TestingDevice.CarouselSol7;
                    break;
                case "CRSL8":
                    byte2 = (Byte)TestingDevice.CarouselSol8;
                    break;
            }

            // Kept for the timer repeats.
            this.usSolenoid = BitConverter.ToUInt16(new Byte[] { byte1, byte2}, 0);
            cl.Add(new CCTCommandQueueEntry(CCTCommandType.TestSolenoids, new CCTCommand(CCTCommandType.TestSolenoids, new Byte[] { byte1, byte2})));
            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ExerciseSolenoid, cl, are));
            this.eventQueueAdded.Set();

            // A zero duration is one command, reported by its completion; otherwise the one-second
            // timer repeats it.
            if (this.lDuration != 0)
            {
                this.StartSolenoidTimer();
            }
        }

        /// <summary>
        /// Runs a motor on the device for testing purposes of the motor
        /// </summary>
        /// <param name="motorCode">Motor code</param>
        /// <param name="rotationDir">Rotation direction</param>
        /// <param name="duration">Amount of time to run the motor</param>
        /// <param name="blRun">Run or stop</param>
        private void RunMotor(String motorCode, RotationDirection rotationDir, long duration, Boolean blRun = true)
        {
            this.strExercisingMotor = motorCode;

            this.usErrorCode = (ushort)CommandExecutionError.Success;
            List<CCTCommandQueueEntry> cl = new List<CCTCommandQueueEntry>();
            AutoResetEvent are = new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.ExerciseMotor))
            {
                this.syncFlags.Add(CommandType.ExerciseMotor, true);
            }

            Byte byte1 = 0;
            // Second byte is 1 for forward, 0 otherwise; third is the run speed, or 0 to stop.
            Byte byte2 = (Byte)(rotationDir == RotationDirection.Forward ? 1 : 0);
            Byte byte3 = (Byte)(blRun ? TestingDevice.RunSpeed : 0);
            this.lDuration = this.lOriginalDuration = duration;


            // An unknown code leaves the motor selector at 0.
            switch (motorCode)
            {
                case "SNGLB":
                    byte1 = (Byte)TestingDevice.SingletonMotor;
                    break;
                case "CONVB":
                    byte1 = (Byte)TestingDevice.ConveyerMotor;
                    break;
                case "CRSL":
                    byte1 = (Byte)TestingDevice.CarouselMotor;
                    break;
                case "ROTR":
                    byte1 = (Byte)TestingDevice.RotorMotor;
                    break;
            }

            cl.Add(new CCTCommandQueueEntry(CCTCommandType.TestMotors, new CCTCommand(CCTCommandType.TestMotors, new Byte[] { byte1, byte2, byte3 })));
            lock (this.configurationQueue) this.configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ExerciseMotor, cl, are));
            this.eventQueueAdded.Set();

            // With a zero duration the motor runs until CancelLastCommand sends the stop command.
            if (this.lDuration != 0)
            {
                this.StartMotorTimer();
            }
        }

        /// <summary>
        /// Performs firmware updates on the device
        /// </summary>
        /// <param name="strFirmwareFolder">Directory of firmware files</param>
        protected override void UpdateFirmware(String strFirmwareFolder)
        {
            try
            {
                // Requires an idle, connected controller and at least one file collected.
                if (VerifyControllerConnected(false) && this.GetFirmwareFilesToUpdate(this.deviceState, strFirmwareFolder))
                {
                    // The flag is assigned directly, so the upload runs under UpdateFirmware
                    // alone.
                    this.executingCommand = CommandType.UpdateFirmware;
                    this.StartFWUpload();
                }
                else
                {
                    // The refusal is reported with the reason stored by the connection check.
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)this.usLastError, false));
                }
            }
            catch (Exception e)
            {
                this.usLastError = (ushort)CommandExecutionError.ParameterError;
                this.strLastError = e.Message;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0));
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)this.usLastError, false));
            }
        }

        #endregion

        #endregion

        #endregion CR100 Methods
    }
}
