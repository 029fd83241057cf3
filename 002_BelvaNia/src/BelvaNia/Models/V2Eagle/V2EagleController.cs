/*
 * Controls a coin acceptor by queuing driver commands and turning their responses into device
 * state, cash-unit counts and deposit events for the base controller. Public operations build
 * ordered lists of driver commands and append them to a shared queue. One background thread sends
 * one command at a time, and sends the next only after the previous completion has been handled on
 * its own worker thread. A timer polls buffered credits whenever the queue is idle, and those
 * polls both count inserted coins and keep IsConnected alive. Bin counts persist in an XML
 * configuration file that is read before cash-unit queries and rewritten after deposits, count
 * changes and emptying. Connect must run first, because it starts the send thread, learns the coin
 * channels and starts polling.
 */
using DLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Threading;

namespace BelvaNia.Models.V2Eagle
{
    internal class V2EagleController : DeviceControllerCCTalkBase
    {
        #region Fields

        /// <summary>
        /// Driver that sends raw command bytes; its CommandCompleted and ErrorOccurred events feed
        /// ProcessCommandExecutedEvent and ProcessErrorOccurredEvent.
        /// </summary>
        private V2EagleDLevelDriver dLevel;

        /// <summary>
        /// Settings object used through dynamic dispatch; it is re-read on Connect and on every
        /// AcceptCash, so port and RepeatAcceptMode changes apply without recreating the
        /// controller.
        /// </summary>
        private dynamic unitSettings;

        /// <summary>
        /// Maintenance helper, used here only to produce the solenoid list stored in deviceState.
        /// </summary>
        private Maintenance unitMaintenance;

        /// <summary>
        /// Binary log created by StartMainControlThread and disposed by StopMainControlThread, so
        /// it is null whenever the send thread is not running.
        /// </summary>
        private Logger logger;

        /// <summary>
        /// Dispatcher of the thread that constructed the controller; driver errors are marshalled
        /// onto it with a synchronous Invoke, so that thread must keep processing its dispatcher
        /// queue for error handling to finish.
        /// </summary>
        private Dispatcher disp;

        /// <summary>
        /// True once at least one credit has arrived in the current bunch; in non-continuous mode
        /// it is cleared after ACCEPT_TIMEOUT_SECONDS without new credits, and acceptance is then
        /// closed.
        /// </summary>
        private bool bunchStarted;

        /// <summary>
        /// Copy of the RepeatAcceptMode setting taken at each AcceptCash; when true, a quiet period
        /// never closes acceptance and a cancel does not put code 32000 on the AcceptCash
        /// completion.
        /// </summary>
        private bool isContinuous;

        /// <summary>
        /// Last result of local checks (VerifyControllerConnected, cash-unit and emptying
        /// operations); those operations report it as their result, and a deposit report raises it
        /// as an error when it is not success.
        /// </summary>
        protected ushort usLastError;

        /// <summary>
        /// Quiet period for non-continuous accepts; e.g. last credit at 10.0 s and a poll at 13.2 s
        /// gives 3.2 &gt; 3, so the all-zero inhibit mask is queued.
        /// </summary>
        private const double ACCEPT_TIMEOUT_SECONDS = 3;

        /// <summary>
        /// State object rebuilt on Connect and Reconnect and filled piece by piece from coin ID,
        /// version, status and device ID responses; synchronous GetState returns it.
        /// </summary>
        private DeviceState deviceState;

        /// <summary>
        /// Bin positions seen in coin ID responses, each added only once.
        /// </summary>
        private List<CashUnitPosition> presentUnits;

        /// <summary>
        /// True while coins are enabled; it gates credit counting and makes CancelLastCommand queue
        /// the all-zero inhibit mask instead of raising a plain cancel completion.
        /// </summary>
        private bool blAcceptingCash;

        /// <summary>
        /// Set by AcceptCash when called with the finish flag, and by a cancel; while set, the
        /// quiet-period check does not queue its own inhibit command.
        /// </summary>
        private bool blFinishingCashIn;

        /// <summary>
        /// Set by CancelLastCommand; the next deposit report then adds a CancelLastCommand
        /// completion and, unless continuous, code 32000 on AcceptCash, and clears the flag.
        /// </summary>
        private bool blCancelling;

        /// <summary>
        /// Solenoid code byte sent with TestSolenoids; chosen by ExerciseSolenoid and reused on
        /// every SolenoidTimer tick.
        /// </summary>
        private byte btSolenoid;

        /// <summary>
        /// Remaining exercise time in milliseconds, lowered by 1000 on each SolenoidTimer tick; a
        /// TestSolenoids completion raises ExerciseSolenoid only when it is zero or below.
        /// </summary>
        private long lDuration;

        /// <summary>
        /// Set once coins have been blocked during an accept; the next buffered credit response is
        /// treated as the final one, reported as the AcceptCash result, and the flag is cleared.
        /// </summary>
        private bool bWaitingToReportDeposit;

        /// <summary>
        /// Key given by the caller; when it is null, Init sets no encryption keys on the driver.
        /// </summary>
        private byte[] encryptionKeyFixed;

        /// <summary>
        /// Random 16 bytes from a new Guid, created in Init only when a fixed key exists.
        /// </summary>
        private byte[] encryptionKeySession;

        /// <summary>
        /// The single buffered-credit poll command, created by StartStateWatchTimer and re-queued
        /// on every timer tick.
        /// </summary>
        private CCTCommand commandUnitState;

        /// <summary>
        /// Background thread running MainControlThread, the only code that takes commands off the
        /// queue and sends them.
        /// </summary>
        private Thread threadMainControl;

        /// <summary>
        /// Polling timer: 900 ms normally, switched to 400 ms while waiting for the final credit
        /// report, then back to 900 ms.
        /// </summary>
        private Timer timerUnitStateWatch;

        /// <summary>
        /// Set by StopMainControlThread to make MainControlThread return.
        /// </summary>
        private ManualResetEvent eventExitMainThread;

        /// <summary>
        /// Set by MainControlThread just before it returns; StopMainControlThread waits on it
        /// before joining the thread.
        /// </summary>
        private ManualResetEvent eventMainThreadExited;

        /// <summary>
        /// Set while a command is in flight; while it is set, a queue-added signal sends nothing,
        /// so only a completion advances the queue.
        /// </summary>
        private ManualResetEvent eventExecutingCommand;

        /// <summary>
        /// Set at the end of each completion handling; it wakes MainControlThread to send the next
        /// queued command.
        /// </summary>
        private ManualResetEvent eventCommandExecuted;

        /// <summary>
        /// Set when a completion fails; the next completion pass of MainControlThread drops the
        /// head entry when its flags overlap executingCommand.
        /// </summary>
        private ManualResetEvent eventErrorExecuting;

        /// <summary>
        /// Set each time an entry is appended to configurationQueue.
        /// </summary>
        private ManualResetEvent eventQueueAdded;

        /// <summary>
        /// While set, the polling timer queues nothing; it is set before each command is sent and
        /// reset by MainControlThread when the queue runs empty. It starts set, so polling waits
        /// for the first idle queue.
        /// </summary>
        private ManualResetEvent eventSuspendTimer;

        private ManualResetEvent eventUnitStateAvailable;

        /// <summary>
        /// Timer that queues a TestSolenoids command every second while a timed exercise runs.
        /// </summary>
        private Timer timerSolenoidTest;

        /// <summary>
        /// While set, SolenoidTimer queues nothing; StopSolenoidTimer sets it before disposing the
        /// timer.
        /// </summary>
        private ManualResetEvent eventSuspendSolenoidTimer;

        /// <summary>
        /// Previous buffered credit response; its byte 0 is the event counter compared with the
        /// next response to find how many new credit pairs arrived.
        /// </summary>
        private byte[] lastCreditPoll = new byte[8];

        /// <summary>
        /// Count per coin value for the current accept or count update; cleared by AcceptCash and
        /// SetCashCounts and summarised by getAcceptProgress.
        /// </summary>
        private Dictionary<double, uint> deposited = new Dictionary<double, uint>();

        /// <summary>
        /// Channel number (1-16) to coin value, filled by coin ID reads during Connect, GetState or
        /// SetAcceptedNotes; an existing key is never replaced.
        /// </summary>
        private Dictionary<byte, double> denomMap = new Dictionary<byte, double>();

        /// <summary>
        /// Coin value to bin position; the first channel with a value allocates the next "BinN",
        /// and later channels with the same value share that bin.
        /// </summary>
        private Dictionary<double, CashUnitPosition> binMap = new Dictionary<double, CashUnitPosition>();

        /// <summary>
        /// Channel number to coin value, overwritten on every coin ID read; AcceptCash relies on
        /// the order of its values to find channel numbers.
        /// </summary>
        private Dictionary<int, double> coinMap = new Dictionary<int, double>();

        /// <summary>
        /// Time of the last new credit; the ACCEPT_TIMEOUT_SECONDS quiet-period check measures from
        /// here.
        /// </summary>
        private DateTime lastDepositedTime = DateTime.Now;

        /// <summary>
        /// Refreshed by each queued poll and each credit response; IsConnected turns false once it
        /// is 3000 ms old.
        /// </summary>
        private DateTime lastPingedTime = DateTime.Now;

        protected string strLastError = string.Empty;

        /// <summary>
        /// Coins reported by the device, one per channel ID, built during coin ID reads under
        /// Connect, GetState or SetAcceptedNotes.
        /// </summary>
        private List<Currency> supportedCoins = new List<Currency>();

        /// <summary>
        /// Per-bin units holding counts; reloaded from the XML file, given currency details by coin
        /// ID reads and incremented by credits.
        /// </summary>
        private Dictionary<CashUnitPosition, CashUnit> cashUnits = new Dictionary<CashUnitPosition, CashUnit>();

        /// <summary>
        /// Pending work: each entry is one logical operation with its ordered list of driver
        /// commands. Callers, timers, completion threads and MainControlThread all touch it, so
        /// every access takes a lock on the list.
        /// </summary>
        private List<CCTCommandExecutionEntry> configurationQueue = new List<CCTCommandExecutionEntry>();

        /// <summary>
        /// Per operation, the AutoResetEvent a synchronous caller waits on; it is set after that
        /// operation's completion event has been raised.
        /// </summary>
        private Dictionary<CommandType, AutoResetEvent> finishedEvents = new Dictionary<CommandType, AutoResetEvent>();

        /// <summary>
        /// Per operation, the blAsync value the caller passed (forced to true for ResetUnit,
        /// ExerciseSolenoid and CancelLastCommand); it becomes the last argument of the completion
        /// event args and is removed with it.
        /// </summary>
        private Dictionary<CommandType, bool> syncFlags = new Dictionary<CommandType, bool>();
        #endregion Fields

        #region Constructors

        public V2EagleController(byte[] encryptionKey)
        {
            // The dispatcher is captured before Init so that driver error callbacks have a target
            // as soon as Init subscribes to them.
            disp = Dispatcher.CurrentDispatcher;
            // Must be stored before Init, because Init decides from this field whether to set
            // encryption keys.
            encryptionKeyFixed = encryptionKey;
            Init(SupportedModel.V2Eagle);
        }

        ~V2EagleController()
        {
            // Only drops the driver reference; nothing is disconnected or stopped here.
            if (dLevel != null)
            {
                dLevel = null;
            }
        }

        #endregion Constructors

        #region DeviceControllerBase overrides

        /// <summary>
        /// Gets model handled by this controller
        /// </summary>
        public override SupportedModel SelectedModel
        {
            get
            {
                return SupportedModel.V2Eagle;
            }
        }

        /// <summary>
        /// Initialize device controller and read stored settings.
        /// </summary>
        public override void Init(SupportedModel model)
        {
            InitializeCurrencyMaps();

            //Read current settings
            unitSettings = new Settings();
            unitSettings.Init(model);
            unitSettings.ReadSettings();

            //Initialize maintanance module
            unitMaintenance = new Maintenance();
            unitMaintenance.Init(model);

            //Create object and set encryption keys
            dLevel = new V2EagleDLevelDriver();
            dLevel.CommandCompleted += dLevel_CommandCompleted;
            dLevel.ErrorOccurred += dLevel_ErrorOccurred;

            if (encryptionKeyFixed != null)
            {
                // The session key is regenerated on every Init.
                encryptionKeySession = Guid.NewGuid().ToByteArray();
                dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
            }
        }

        private dynamic GetSettingValue<T>(Settings settingsControl, string settingName)
        {
            // Returns the Value of the first setting named settingName, or default(T) when the
            // settings or the name are missing or reading throws; e.g. an absent RepeatAcceptMode
            // with T = bool gives false.
            dynamic retVal = default(T);
            try
            {
                if (settingsControl != null && settingsControl.CurrentSettings != null &&
                    settingsControl.CurrentSettings.Where(s => s.Name == settingName).Count() > 0)
                {
                    retVal = settingsControl.CurrentSettings.Where(s => s.Name == settingName).First().Value;
                }
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// Checks if ExecuteCommand can be performed
        /// </summary>
        /// <param name="cmdType">Input parameter of type <see cref="CommandType">CommandType</see> which 
        /// specifies device command to execute</param>
        /// <param name="eoa">Output parameter of type <see cref="ErrorOccurredEventArgs">ErrorOccurredEventArgs</see>.
        /// If command cannot be executed it will report <see cref="ErrorOccurredEventArgs">ErrorOccurredEventArgs</see>.</param>
        /// <param name="cmdArgs">Input optional parameters of type object[] which specify optional parameters of <see cref="ExecuteCommand">ExecuteCommand</see> </param>
        /// <returns></returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // retVal stays false unless a case sets it, so unlisted commands such as GetIOPort are
            // refused with no error.
            bool retVal = false;
            ErrorOccurredEventArgs retVeoa = null;

            // Disconnect, ResetUnit and Reconnect are checked even while disconnected; a Connect
            // while connected reaches the switch default and returns false with no error.
            if (cmdType.Equals(CommandType.Disconnect) ||
                cmdType == CommandType.ResetUnit ||
                cmdType == CommandType.Reconnect ||
                this.IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        {
                            // Any executing operation, including an accept in progress, blocks
                            // Disconnect and Reconnect.
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(1026, Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                            }

                            retVal = retVeoa == null;
                        }
                        break;
                    case CommandType.AcceptCash:
                        {
                            if (executingCommand == CommandType.None)
                            {
                                retVal = true;
                            }
                            else
                            {
                                // During an accept, only another AcceptCash from an asynchronous
                                // session is allowed, and only as a finish request: the result is
                                // the caller's finish flag in cmdArgs[0], so a second start is
                                // refused without an error.
                                if ((executingCommand & CommandType.AcceptCash) > 0)
                                {
                                    if (!this.asyncExecution)
                                    {
                                        retVeoa = new ErrorOccurredEventArgs(ErrorCodes.ErrorInvalidState,
                                                    Properties.Resources.INVALID_STATE, SupportedModel.V2Eagle, 0);
                                    }
                                    else
                                    {
                                        retVal = (bool)cmdArgs[0];
                                    }
                                }
                                else
                                {
                                    retVeoa = new ErrorOccurredEventArgs(ErrorCodes.ErrorInvalidState,
                                                Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                                }
                            }
                        }
                        break;
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(ErrorCodes.ErrorCommandBusy,
                                            Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                            }

                            retVal = retVeoa == null;
                        }
                        break;
                    case CommandType.ResetUnit:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(1030,
                                            Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                            }

                            retVal = retVeoa == null;
                        }
                        break;
                    case CommandType.SetDeviceCashUnits:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(1029,
                                            Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                            }

                            retVal = retVeoa == null;
                        }
                        break;
                    case CommandType.SetAcceptedNotes:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(1042,
                                            Properties.Resources.CTRL_BUSY);
                            }
                            else
                            {
                                Currency[] notes = (Currency[])cmdArgs[0];
                                List<Currency> supportedNotes = new List<Currency>();
                                foreach (Currency note in notes)
                                {
                                    // Requested notes are matched against supported coins by
                                    // NoteID; a match counts only when its NoteID is non-zero.
                                    Currency ct = this.supportedCoins.Where(b => b.NoteID == note.NoteID).FirstOrDefault();
                                    if (ct.NoteID != 0)
                                    {
                                        supportedNotes.Add(ct);
                                    }
                                }

                                // The request is refused only when none of the notes match; a
                                // partly supported list passes.
                                if (supportedNotes.Count == 0)
                                {
                                    retVeoa = new ErrorOccurredEventArgs(1042,
                                                Properties.Resources.NOTE_ID_ERROR);
                                }
                            }

                            retVal = retVeoa == null;

                        }
                        break;
                    case CommandType.ExerciseSolenoid:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(1071,
                                            Properties.Resources.CTRL_BUSY, SupportedModel.V2Eagle, 0);
                            }

                            // The first argument must be a string naming a solenoid part code in
                            // deviceState, so a Connect or GetState must already have filled the
                            // solenoid list; otherwise the call is refused with no error.
                            bool blSolenoidExists = cmdArgs != null && cmdArgs.Length > 0 &&
                                        cmdArgs[0].GetType().Equals(typeof(string)) &&
                                        deviceState.Status.Solenoids != null &&
                                        deviceState.Status.Solenoids.Where(s => s.PartInfo.Code.Equals((string)cmdArgs[0])).Count() > 0;

                            retVal = (retVeoa == null) && blSolenoidExists;
                        }
                        break;
                    case CommandType.CancelLastCommand:
                        {
                            // Cancel is possible only while some operation is executing; otherwise
                            // false with no error.
                            retVal = (executingCommand != CommandType.None);
                        }
                        break;
                    case CommandType.EmptyUnit:
                        {
                            if (executingCommand != CommandType.None)
                            {
                                retVeoa = new ErrorOccurredEventArgs(ErrorCodes.ErrorCannotClear, Properties.Resources.CTRL_BUSY);
                            }

                            retVal = retVeoa == null;
                        }
                        break;
                    default:
                        break;
                }
            }
            else if (cmdType.Equals(CommandType.Connect))
            {
                retVal = true;
            }
            else
            {
                // Any other command while disconnected is refused with a no-connection error.
                retVeoa = new ErrorOccurredEventArgs(ErrorCodes.ErrorNoConnection, Properties.Resources.NO_CONNECTION_ERROR);
            }

            //Set error out
            eoa = retVeoa;
            return retVal;
        }

        /// <summary>
        /// Starts execution of device command. Executes only if can be executed base on <see cref="CanExecuteCommand">CanExecuteCommand</see>.
        /// </summary>
        /// <param name="cmdType"><see cref="CommandType">CommandType</see> parameter which indicates
        /// device command to be executed</param>
        /// <param name="blAsync">Indicates if command should be executed asynchronously</param>
        /// <param name="cmdArgs">Input optional parameters of type object// which specify optional parameters</param>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            // Dispatches to the operation methods; GetState, GetDeviceCashUnits and AcceptCash
            // return their result only when run synchronously, and null otherwise.
            object retVal = null;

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
                    retVal = this.GetDeviceState(blAsync);
                    break;
                case CommandType.GetDeviceCashUnits:
                    retVal = this.GetDeviceCashUnits(blAsync);
                    break;
                case CommandType.SetDeviceCashUnits:
                    // cmdArgs[0] must be a CashUnit[]; a missing or wrongly typed argument throws
                    // here before the operation starts.
                    SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.SetAcceptedNotes:
                    SetAcceptedNotes((Currency[])cmdArgs[0], blAsync);
                    break;
                case CommandType.GetIOPort:
                    retVal = this.GetIOPortReading(blAsync);
                    break;
                case CommandType.AcceptCash:
                    // Settings are re-read on every AcceptCash so that isContinuous reflects the
                    // current RepeatAcceptMode before the accept begins.
                    unitSettings.ReadSettings();
                    isContinuous = Convert.ToBoolean(GetSettingValue<bool>(unitSettings, "RepeatAcceptMode"));
                    // cmdArgs[0] is the finish flag: false starts accepting, true closes the
                    // accept.
                    retVal = AcceptCash((bool)cmdArgs[0], blAsync);
                    break;
                case CommandType.ResetUnit:
                    this.ResetDevice((ResetType)cmdArgs[0], blAsync);
                    break;
                case CommandType.ExerciseSolenoid:
                    // The duration must be boxed as a long; an int argument fails the unboxing
                    // cast.
                    this.ExerciseSolenoid((string)cmdArgs[0], (long)cmdArgs[1]);
                    break;
                case CommandType.CancelLastCommand:
                    CancelLastCommand();
                    break;
                case CommandType.EmptyUnit:
                    // Without arguments every bin is emptied; with a CashUnit[] only the given
                    // counts are removed from their bins.
                    if (cmdArgs == null || cmdArgs.Length == 0)
                    {
                        EmptyUnit(blAsync);
                    }
                    else
                    {
                        EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                    }
                    break;
                default:
                    // Unknown commands report ErrorUnsupported both as an error and as a
                    // completion.
                    this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ErrorCodes.ErrorUnsupported, string.Empty));
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, ErrorCodes.ErrorUnsupported, blAsync));
                    break;
            }

            return retVal;
        }

        #endregion DeviceControllerBase overrides

        #region Thread handling

        private void StartMainControlThread()
        {
            // Creates any missing logger and events, then starts the send thread once; calling it
            // while the thread exists only fills in missing pieces.
            if (logger == null)
            {
                logger = new Logger();
            }

            if (!logger.Initialized)
            {
                logger.InitializeLogger("V2EagleLog.dat", 0x400000, unitSettings.LimitLogDay);
            }

            if (eventExecutingCommand == null)
            {
                eventExecutingCommand = new ManualResetEvent(false);
            }

            if (eventExitMainThread == null)
            {
                eventExitMainThread = new ManualResetEvent(false);
            }

            if (eventMainThreadExited == null)
            {
                eventMainThreadExited = new ManualResetEvent(false);
            }

            if (eventQueueAdded == null)
            {
                eventQueueAdded = new ManualResetEvent(false);
            }

            if (eventCommandExecuted == null)
            {
                eventCommandExecuted = new ManualResetEvent(false);
            }

            if (eventErrorExecuting == null)
            {
                eventErrorExecuting = new ManualResetEvent(false);
            }

            // The thread must start after every event exists, because MainControlThread builds its
            // WaitAny array from these fields on entry.
            if (threadMainControl == null)
            {
                threadMainControl = new Thread(MainControlThread);
                threadMainControl.Start();
            }
        }

        private void StopMainControlThread()
        {
            // Signals exit, waits for the thread's own exit signal and joins it; it must not run
            // on the send thread itself, which would then wait for its own exit.
            if (eventMainThreadExited != null)
            {
                eventExitMainThread.Set();

                eventMainThreadExited.WaitOne();

                threadMainControl.Join();
                eventExitMainThread = null;
            }

            // Events are dropped rather than reset, so the next StartMainControlThread creates
            // fresh ones; completion code null-checks eventCommandExecuted and eventErrorExecuting
            // for this window.
            eventExecutingCommand = null;

            eventMainThreadExited = null;

            eventQueueAdded = null;

            eventCommandExecuted = null;

            eventErrorExecuting = null;

            threadMainControl = null;

            // All queued work is discarded together with the thread.
            lock (configurationQueue) configurationQueue.Clear();

            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }

        private void MainControlThread()
        {
            // WaitAny returns the lowest signalled index, so an exit request wins over pending
            // completions and queue additions.
            WaitHandle[] wHandles = { eventExitMainThread, eventCommandExecuted, eventQueueAdded };

            int index = -1;
            CCTCommandQueueEntry cqe = null;
            while ((index = WaitHandle.WaitAny(wHandles)) >= 0)
            {
                switch (index)
                {
                    case 0:
                        eventMainThreadExited.Set();
                        return;

                    //Some of the commands has finished execution so lets try to get new command from queue
                    //and resend or if there are no commands in queue wait for new ones in queue
                    case 1:
                        // Manual-reset events stay signalled, so each one is reset before handling
                        // or WaitAny would return it again at once.
                        eventCommandExecuted.Reset();

                        //Check if error must be reported before executing next command 
                        //and remove current working entry in case executing command is cancelled
                        if (eventErrorExecuting.WaitOne(0))
                        {
                            eventErrorExecuting.Reset();
                            lock (configurationQueue)
                            if (configurationQueue.Count > 0 &&
                                (configurationQueue.ElementAt(0).CommandType & executingCommand) > 0)
                            {
                                configurationQueue.RemoveAt(0);
                            }
                        }

                        //If there is still elements in queue execute it
                        cqe = null;
                        lock (configurationQueue)
                        if (configurationQueue.Count > 0)
                        {
                            // Marks a command as in flight before sending, so a concurrent
                            // queue-added pass does not send a second one.
                            eventExecutingCommand.Set();

                            CCTCommandExecutionEntry cee = configurationQueue.ElementAt(0);
                            // CancelLastCommand entries do not join executingCommand, so the
                            // accept they cancel stays the executing operation and its completion
                            // handling applies.
                            if (cee.CommandType != CommandType.CancelLastCommand)
                            {
                                executingCommand |= cee.CommandType;
                            }

                            // The caller's finished event moves into finishedEvents on the first
                            // dequeue of its entry; the completion handler later looks it up by
                            // executingCommand.
                            if (cee.FinishedEvent != null && !finishedEvents.ContainsKey(cee.CommandType))
                            {
                                finishedEvents.Add(cee.CommandType, cee.FinishedEvent);
                            }

                            // Takes the entry's next driver command and leaves the rest at the
                            // head, so one operation's commands run back to back before later
                            // entries.
                            cqe = cee.Queue.ElementAt(0);
                            cee.Queue.RemoveAt(0);
                            if (cee.Queue.Count > 0)
                            {
                                // The remainder is rewrapped without a finished event, since that
                                // is already registered.
                                configurationQueue[0] = new CCTCommandExecutionEntry(cee.CommandType, cee.Queue);
                            }
                            else
                            {
                                configurationQueue.RemoveAt(0);
                            }
                        }
                        else
                        {
                            // Queue drained: the in-flight mark is cleared and, unless another
                            // entry was just added, the polling timer may queue polls again.
                            eventExecutingCommand.Reset();
                            if (!eventQueueAdded.WaitOne(0) && eventSuspendTimer != null)
                            {
                                eventSuspendTimer.Reset();
                            }
                        }
                        // Sent outside the lock so the driver call does not hold up threads adding
                        // work.
                        if (cqe != null) SendDLevelCommad(cqe);
                        break;

                    //New element has been added to queue so execute it if no other commands are executing
                    case 2:
                        // A command is started only when none is in flight; otherwise the new
                        // entry waits for the next completion pass.
                        eventQueueAdded.Reset();
                        cqe = null;
                        lock (configurationQueue)
                        if (!eventExecutingCommand.WaitOne(0) && configurationQueue.Count > 0)
                        {
                            eventExecutingCommand.Set();

                            CCTCommandExecutionEntry cee = configurationQueue.ElementAt(0);
                            if (cee.CommandType != CommandType.CancelLastCommand)
                            {
                                executingCommand |= cee.CommandType;
                            }

                            if (cee.FinishedEvent != null && !finishedEvents.ContainsKey(cee.CommandType))
                            {
                                finishedEvents.Add(cee.CommandType, cee.FinishedEvent);
                            }

                            cqe = cee.Queue.ElementAt(0);
                            cee.Queue.RemoveAt(0);
                            if (cee.Queue.Count > 0)
                            {
                                configurationQueue[0] = new CCTCommandExecutionEntry(cee.CommandType, cee.Queue);
                            }
                            else
                            {
                                configurationQueue.RemoveAt(0);
                            }
                        }
                        if (cqe != null) SendDLevelCommad(cqe);
                        break;

                    default:
                        break;
                }
            }

            eventMainThreadExited.Set();
            return;
        }

        private void SendDLevelCommad(CCTCommandQueueEntry commandToSend)
        {
            CCTCommand cmd = commandToSend.Command;
            // kcIssued records which driver command the next completion answers; the completion
            // handler switches on it.
            this.kcIssued = commandToSend.CommandCode;

            if (timerUnitStateWatch != null)
            {
                // Polling is paused from the moment any command is sent until MainControlThread
                // finds the queue empty.
                eventSuspendTimer.Set();
            }

            // Cleared before sending so that only this command's completion advances the queue.
            eventCommandExecuted.Reset();

            // Commands marked ignorable are not written to the log.
            if (!cmd.IsIgnorable)
            {
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd,
                    (ushort)commandToSend.CommandCode, cmd.GetBytes()));
            }
            dLevel.Send(cmd.GetBytes());
        }

        #endregion Thread handling

        #region DLevel events

        void dLevel_ErrorOccurred(object sender, DLib.ErrorOccurredEventArgs e)
        {
            // Driver errors are handled synchronously on the constructing thread's dispatcher.
            disp.Invoke((Action)(() =>
            {
                ProcessErrorOccurredEvent(e);
            }));
        }

        void dLevel_CommandCompleted(object sender, DLib.CommandCompletedEventArgs e)
        {
            // Each completion is handled on a new thread, so the driver callback returns at once
            // and handlers may call StopMainControlThread, which joins the send thread.
            new Thread(() =>
            {
                ProcessCommandExecutedEvent((DLib.CcCommandCompletedEventArgs)e);
            }
            ).Start();
        }

        private void ProcessCommandExecutedEvent(DLib.CcCommandCompletedEventArgs e)
        {
            // Responses to buffered-credit polls are left out of the log.
            if (logger != null && kcIssued != CCTCommandType.GetBufferedCredit && e.Response != null)
            {
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Cmd,
                    (ushort)kcIssued, e.Response));
            }

            try
            {
                //Declare local variables which are used when execution of some command finishes
                AutoResetEvent are = null;
                // ceea carries the completion of the executing operation and ceca an extra
                // CancelLastCommand completion; both are raised only after the state updates
                // below.
                CommandExecutedEventArgs ceea = null;
                CommandExecutedEventArgs ceca = null;

                //Set error code as a result of returned command response
                this.usErrorCode = (ushort)e.Error.Error;
                // Final report after coins were blocked: this poll's credits are counted, polling
                // goes back to 900 ms, and the AcceptCash completion is built with the deposit
                // summary.
                if (kcIssued == CCTCommandType.GetBufferedCredit && bWaitingToReportDeposit)
                {
                    //Check if accepted 
                    if (e.Request[0] == 0xE5)
                    {
                        updateDepositedCounts(e.Response);
                    }
                    bWaitingToReportDeposit = false;

                    timerUnitStateWatch.Change(900, 900);

                    if (this.usLastError != ErrorCodes.ErrorSuccess)
                    {
                        this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Properties.Resources.UNSUPPORTED_ERROR));
                    }
                    // Cancelling a non-continuous accept reports code 32000 on AcceptCash;
                    // otherwise the deposit is reported as success.
                    this.usErrorCode = (ushort)(blCancelling && !isContinuous ? 32000 : 0);

                    if (blCancelling)
                    {
                        ceca = new CommandExecutedEventArgs(CommandType.CancelLastCommand, 32000, true);
                    }
                    // The completion carries getAcceptProgress, which is null when no coin was
                    // counted in this accept.
                    ceea = new CommandExecutedEventArgs(CommandType.AcceptCash,
                                getAcceptProgress(), 0, this.usErrorCode,
                                syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);

                    // Counts are written to the XML file on every reported deposit so they survive
                    // a restart.
                    AdjustCashCounts(cashUnits.Values.ToArray());

                    finishedEvents.TryGetValue(executingCommand, out are);

                    // With the error code zero and the accept flags cleared, the success switch
                    // below only stores this poll as lastCreditPoll and does not count it a second
                    // time.
                    this.usErrorCode = 0;
                    this.usLastError = ErrorCodes.ErrorSuccess;
                    blAcceptingCash = blCancelling = false;
                }

                if (this.usErrorCode == ErrorCodes.ErrorSuccess)
                {
                    switch (kcIssued)
                    {
                        case CCTCommandType.None:
                            // kcIssued None means the driver finished connecting: state is
                            // rebuilt, the send thread started and the identification sequence
                            // queued under the executing Connect or Reconnect flag.
                            if ((executingCommand & CommandType.Connect) > 0 ||
                                (executingCommand & CommandType.Reconnect) > 0)
                            {
                                deviceState = new DeviceState();
                                supportedCoins = new List<Currency>();
                                cashUnits = new Dictionary<CashUnitPosition, CashUnit>();
                                presentUnits = new List<CashUnitPosition>();

                                this.usErrorCode = ErrorCodes.ErrorSuccess;
                                blFirstConnect = true;

                                StartMainControlThread();
                                // Marked in flight before queuing, so the queue-added signal sends
                                // nothing; the eventCommandExecuted set at the end of this handler
                                // starts the first command instead.
                                eventExecutingCommand.Set();

                                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                                // Reads coin IDs for channels 1 to 16, one request each, with the
                                // channel number as the data byte.
                                for (int i = 1; i <= 16; i++)
                                {
                                    cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetCoinID,
                                                    new CCTCommand(CCTCommandType.GetCoinID, new byte[] { (byte)i })));
                                }
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetSWVersion, new CCTCommand(CCTCommandType.GetSWVersion)));
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetDBVersion, new CCTCommand(CCTCommandType.GetDBVersion)));
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetCOMVersion, new CCTCommand(CCTCommandType.GetCOMVersion)));
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetStatus, new CCTCommand(CCTCommandType.GetStatus)));
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetDeviceID, new CCTCommand(CCTCommandType.GetDeviceID)));
                                // Ends with SetMasterInhibitStatus 0x01 and a SetInhibitStatus
                                // whose two mask bytes are zero, the same mask that ends an
                                // accept; that SetInhibitStatus completion finishes Connect.
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.SetMasterInhibitStatus, new CCTCommand(CCTCommandType.SetMasterInhibitStatus, new byte[] { 0x01 })));
                                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, new CCTCommand(CCTCommandType.SetInhibitStatus, new byte[] { 0x00, 0x00 })));
                                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(executingCommand, cmds));
                                eventQueueAdded.Set();
                            }
                            else if ((executingCommand & CommandType.Disconnect) > 0)
                            {
                                // Disconnect completes here when the driver reports back after the
                                // disconnect.
                                ceea = new CommandExecutedEventArgs(CommandType.Disconnect,
                                    this.usErrorCode, syncFlags.ContainsKey(CommandType.Disconnect) ? syncFlags[CommandType.Disconnect] : false);
                                finishedEvents.TryGetValue(CommandType.Disconnect, out are);
                            }
                            break;
                        case CCTCommandType.GetSorterPaths:
                            break;
                        case CCTCommandType.GetDeviceID:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                // The device ID response is stored as ASCII text, and the solenoid
                                // list is filled at the same time.
                                deviceState.Name = Encoding.ASCII.GetString(e.Response);
                                FillDeviceSolenoids(ref deviceState);
                            }

                            // For GetState this is the final command, so the state is delivered
                            // here; during Connect the inhibit commands still follow, so it is
                            // not.
                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                deviceState, this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }

                            // Polling starts once identification reaches the device ID during
                            // Connect or Reconnect.
                            if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                StartStateWatchTimer();
                            }

                            break;
                        case CCTCommandType.GetCoinID:
                            // Response layout used: bytes 0-1 a two-character country code, bytes
                            // 2-4 three ASCII digits of the value in hundredths; e.g. digits "025"
                            // give 25 / 100 = 0.25.
                            byte[] cnCoin = new byte[2];
                            byte[] cvCoin = new byte[3];

                            Buffer.BlockCopy(e.Response, 0, cnCoin, 0, 2);
                            // A first byte of 0 or '.' marks an unused channel, which adds no
                            // coin, bin or map entry.
                            if (cnCoin[0] != 0 && cnCoin[0] != '.')
                            {
                                Buffer.BlockCopy(e.Response, 2, cvCoin, 0, 3);
                                double cvl = Convert.ToDouble(Encoding.ASCII.GetString(cvCoin)) / 100;

                                // The candidate bin is Bin(n+1) for n values already mapped, e.g.
                                // after two distinct values the third gets Bin3; a value already
                                // mapped keeps its existing bin.
                                CashUnitPosition cp1 = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition),
                                                                String.Format("Bin{0}", binMap.Count + 1));

                                if (binMap.ContainsKey(cvl))
                                {
                                    cp1 = binMap[cvl];
                                }
                                else
                                {
                                    binMap[cvl] = cp1;
                                }

                                // Request byte 1 is the channel number that was sent with the
                                // request.
                                coinMap[(int)e.Request[1]] = cvl;

                                if (!presentUnits.Contains(cp1))
                                {
                                    presentUnits.Add(cp1);
                                }

                                // The country code is turned into a currency code through
                                // listCurrencyCodeMap; a code missing from it throws and ends
                                // handling in the catch below.
                                string ccCode = listCurrencyCodeMap[Encoding.ASCII.GetString(cnCoin)];

                                byte btID = e.Request[1];

                                if ((executingCommand & CommandType.Connect) > 0 ||
                                    (executingCommand & CommandType.GetState) > 0 ||
                                    (executingCommand & CommandType.SetAcceptedNotes) > 0)
                                {
                                    // A coin is added only once per channel ID.
                                    if (supportedCoins.Where(s => s.NoteID == btID).Count() == 0)
                                    {
                                        supportedCoins.Add(new Currency(ccCode, cvl, btID));
                                    }

                                    // SetAcceptedNotes reads refresh SupportedCurrencies but leave
                                    // the caller's AvailableCurrencies selection as it is.
                                    if ((executingCommand & CommandType.Connect) > 0 || (executingCommand & CommandType.GetState) > 0)
                                        deviceState.AvailableCurrencies = supportedCoins.ToArray();

                                    deviceState.SupportedCurrencies = supportedCoins.ToArray();

                                    // denomMap keeps the first value seen for a channel; later
                                    // reads do not update it.
                                    if (!denomMap.ContainsKey(btID))
                                        denomMap.Add(btID, cvl);

                                }
                                else if ((executingCommand & CommandType.GetDeviceCashUnits) > 0)
                                {
                                    CashUnit currCu;
                                    currCu = new CashUnit();
                                    // Counts, maximum and serial number carry over from the bin's
                                    // existing unit as loaded from the XML file, while currency
                                    // and ID details are refreshed.
                                    cashUnits.TryGetValue(cp1, out currCu);

                                    cashUnits[cp1] = new CashUnit()
                                    {
                                        Number = (uint)(cashUnits.Count + 1),
                                        Mode = CashUnitMode.CashIn,
                                        CashUnitDeviceType = ControllerDeviceType.Coin,
                                        Currency = new Currency(ccCode, cvl, btID),
                                        Position = cp1,
                                        UnitID = Encoding.ASCII.GetString(e.Response),
                                        Capacity = CashUnitCapacityStatus.OK,
                                        Status = CashUnitStatus.OK,
                                        Count = currCu.Count,
                                        CashInCount = currCu.CashInCount,
                                        MaximumCount = currCu.MaximumCount,
                                        SerialNumber = currCu.SerialNumber,
                                        Notes = currCu.Notes == null ? new NoteIDCount[] { } : currCu.Notes,
                                    };
                                }
                            }

                            // When no other operation's work is queued, the operation completes:
                            // GetDeviceCashUnits delivers one aggregated cash box, other
                            // operations a plain result.
                            if (IsLastCommandInQueue())
                            {
                                if ((executingCommand & CommandType.GetDeviceCashUnits) > 0)
                                {
                                    List<CashUnit> retArr = new List<CashUnit>();
                                    retArr.Add(AddEagleCashBox());
                                    ceea = new CommandExecutedEventArgs(executingCommand,
                                                    retArr.ToArray(),
                                                    this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                }
                                else
                                {
                                    ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                }
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.GetDataBlock:
                            // A data block completion delivers every current bin unit when it is
                            // the last queued command.
                            if (IsLastCommandInQueue())
                            {
                                List<CashUnit> cUnits = new List<CashUnit>();
                                cUnits.AddRange(cashUnits.Values);

                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                cUnits.ToArray(), this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.SetDataBlock:
                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.Reset:
                            // During Disconnect or Reconnect the Reset response tears down the
                            // send thread, then the driver disconnects or reconnects; Reconnect
                            // leaves early because it completes through the reconnected driver's
                            // next report.
                            if ((executingCommand & CommandType.Disconnect) > 0 || (executingCommand & CommandType.Reconnect) > 0)
                            {
                                // Cleared before the driver call so the driver's next completion
                                // is handled as a connection report.
                                this.kcIssued = CCTCommandType.None;

                                StopMainControlThread();

                                // These are exact comparisons, so the driver call is made only
                                // when Disconnect or Reconnect is the sole executing operation.
                                if (executingCommand == CommandType.Disconnect)
                                {
                                    dLevel.Disconnect();
                                }

                                else if (executingCommand == CommandType.Reconnect)
                                {
                                    dLevel.Reconnect();
                                    break;
                                }
                            }
                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.SetMasterInhibitStatus:
                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.SetInhibitStatus:
                            // Only a Connect or Reconnect running alone completes here; this ends
                            // the connect sequence.
                            if (executingCommand == CommandType.Connect || executingCommand == CommandType.Reconnect)
                            {
                                blAcceptingCash = false;

                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);

                            }
                            else if (executingCommand == CommandType.AcceptCash)
                            {
                                // Request bytes 1 and 2 are the two mask bytes: any enabled
                                // channel means accepting has started, while an all-zero mask
                                // means coins are now blocked and the next poll, at 400 ms, gives
                                // the final report.
                                if (e.Request != null && e.Request.Length > 2 &&
                                    (e.Request[1] != 0 || e.Request[2] != 0))
                                {
                                    blAcceptingCash = true;
                                }
                                else
                                {
                                    bWaitingToReportDeposit = true;
                                    timerUnitStateWatch.Change(400, 400);

                                }
                            }
                            break;
                        case CCTCommandType.GetSWVersion:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                // Each version kind is recorded only once; later reads leave an
                                // existing SW entry unchanged.
                                if (deviceState.Versions == null ||
                                    deviceState.Versions.Where(v => v.Name == "SW").Count() == 0)
                                {
                                    List<VersionInfo> vInfoList = deviceState.Versions == null ? new List<VersionInfo>() : deviceState.Versions.ToList();
                                    vInfoList.RemoveAll(v => v.Name == "SW");
                                    vInfoList.Add(new VersionInfo { Name = "SW", Version = Encoding.ASCII.GetString(e.Response) });
                                    deviceState.Versions = vInfoList.ToArray();
                                }
                            }

                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.GetDBVersion:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                if (deviceState.Versions == null ||
                                    deviceState.Versions.Where(v => v.Name == "DB").Count() == 0)
                                {
                                    List<VersionInfo> vInfoList = deviceState.Versions == null ? new List<VersionInfo>() : deviceState.Versions.ToList();
                                    vInfoList.RemoveAll(v => v.Name == "DB");
                                    // The DB version is the first response byte written as a
                                    // decimal number.
                                    vInfoList.Add(new VersionInfo { Name = "DB", Version = String.Format("{0}", e.Response[0]) });
                                    deviceState.Versions = vInfoList.ToArray();
                                }
                            }

                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.GetCOMVersion:

                            if (e.Response != null && e.Response.Length > 2)
                            {
                                if (deviceState.Versions == null ||
                                    deviceState.Versions.Where(v => v.Name == "COM").Count() == 0)
                                {
                                    List<VersionInfo> vInfoList = deviceState.Versions == null ? new List<VersionInfo>() : deviceState.Versions.ToList();
                                    vInfoList.RemoveAll(v => v.Name == "COM");
                                    // The COM version joins the first three response bytes with
                                    // dots; e.g. bytes 2, 4 and 1 give "2.4.1".
                                    vInfoList.Add(new VersionInfo { 
                                        Name = "COM", 
                                        Version = String.Format("{0}.{1}.{2}", e.Response[0], e.Response[1], e.Response[2]) });
                                    deviceState.Versions = vInfoList.ToArray();
                                }
                            }

                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.GetStatus:
                            if (e.Response != null && e.Response.Length > 0)
                            {
                                // Only status bytes 0 and 1 change the reported state; other
                                // values keep the previous strings.
                                switch (e.Response[0])
                                {
                                    case 0:
                                        deviceState.Status.Status = "DEVONLINE";
                                        deviceState.Status.CoinAcceptor = "WFS_CIM_ACCOK";
                                        break;
                                    case 1:
                                        deviceState.Status.Status = "DEVONLINE";
                                        deviceState.Status.CoinAcceptor = "WFS_CIM_ACCCUSTOP";
                                        break;
                                    default:
                                        break;
                                }
                            }

                            if (IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;
                        case CCTCommandType.TestSolenoids:
                            // A timed exercise completes only after its duration has run out; a
                            // zero-duration exercise completes on its single test.
                            if ((executingCommand & CommandType.ExerciseSolenoid) > 0)
                            {
                                if (lDuration <= 0)
                                {
                                    ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                    finishedEvents.TryGetValue(executingCommand, out are);
                                }
                            }
                            else if ((executingCommand & CommandType.ResetUnit) > 0 && IsLastCommandInQueue())
                            {
                                ceea = new CommandExecutedEventArgs(executingCommand,
                                                this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                                finishedEvents.TryGetValue(executingCommand, out are);
                            }
                            break;

                        case CCTCommandType.GetBufferedCredit:
                            {
                                // Each idle poll counts new credits and may close a bunch;
                                // responses to other requests are ignored.
                                if (e.Request[0] != 0xE5)
                                {
                                    break;
                                }

                                updateDepositedCounts(e.Response);
                                break;
                            }

                    }
                    

                }
                else
                {
                    // Failure branch: a failed Connect completes with the error and sets
                    // eventErrorExecuting so MainControlThread may drop the rest of its sequence.
                    if (executingCommand == CommandType.Connect)
                    {
                        if (eventErrorExecuting != null)
                        {
                            eventErrorExecuting.Set();
                        }

                        ceea = new CommandExecutedEventArgs(executingCommand,
                                        this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                        finishedEvents.TryGetValue(executingCommand, out are);
                    }
                    else if (executingCommand == CommandType.GetState)
                    {
                        // A failed GetState still returns deviceState, marked DEVHWERROR for a
                        // hardware error and DEVONLINE otherwise, with the acceptor marked
                        // stopped.
                        deviceState.Status.Status = this.usErrorCode == ErrorCodes.ErrorDeviceHardware ? "DEVHWERROR" : "DEVONLINE";
                        deviceState.Status.CoinAcceptor = "WFS_CIM_ACCCUSTOP";

                        if (eventErrorExecuting != null)
                        {
                            eventErrorExecuting.Set();
                        }

                        this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, string.Empty));

                        ceea = new CommandExecutedEventArgs(CommandType.GetState,
                                        deviceState, this.usErrorCode, syncFlags.ContainsKey(CommandType.GetState) ? syncFlags[CommandType.GetState] : false);
                        finishedEvents.TryGetValue(CommandType.GetState, out are);

                    }
                    else if (executingCommand != CommandType.None)
                    {
                        if (eventErrorExecuting != null)
                        {
                            eventErrorExecuting.Set();
                        }

                        this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, string.Empty));

                        ceea = new CommandExecutedEventArgs(executingCommand,
                                        this.usErrorCode, syncFlags.ContainsKey(executingCommand) ? syncFlags[executingCommand] : false);
                        finishedEvents.TryGetValue(executingCommand, out are);
                    }
                    //Catch communication failure while no command is executing
                    else if (this.usErrorCode == ErrorCodes.ErrorDeviceHardware)
                    {
                        // With nothing executing, a hardware error on a poll stops the send thread
                        // and clears the queue, so no further commands are sent until a new
                        // connect.
                        StopMainControlThread();
                        usLastError = ErrorCodes.ErrorNoConnection;

                        this.InvokeErrorOccurredEvent(
                                    new ErrorOccurredEventArgs(this.usLastError, Properties.Resources.NO_CONNECTION_ERROR));
                    }
                }

                //Fire proper event
                if (ceea != null)
                {
                    // Completion events are raised before the waiter is released, so a synchronous
                    // caller resumes only after the results are set; InvokeCommandExecutedEvent
                    // removes the finishedEvents entry, but are was fetched earlier.
                    InvokeCommandExecutedEvent(ceea);
                }
                if (ceca != null)
                {
                    InvokeCommandExecutedEvent(ceca);
                }
                if (are != null)
                {
                    are.Set();
                }
                // Signalled last, so the next queued command is sent only after this completion is
                // fully handled.
                if (eventCommandExecuted != null)
                {
                    eventCommandExecuted.Set();
                }
            }
            catch (Exception ex)
            {
                // Any exception during handling, such as a short response in Buffer.BlockCopy or a
                // missing dictionary key, still advances the queue, flags the failure and reports
                // a hardware error.
                if (eventErrorExecuting != null)
                {
                    eventErrorExecuting.Set();
                }
                if (eventCommandExecuted != null)
                {
                    eventCommandExecuted.Set();
                }

                this.usErrorCode = ErrorCodes.ErrorHardware;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, ex.Message));
                if (executingCommand != CommandType.None)
                {
                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, this.usErrorCode, true));
                }
            }
        }

        private void ProcessErrorOccurredEvent(DLib.ErrorOccurredEventArgs e)
        {
            // The driver's code is also stored in usErrorCode before it is raised; this path does
            // not advance the queue.
            this.usErrorCode = (ushort)e.DLibError.Error;
            this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)e.DLibError.Error,
                                            e.DLibError.Description));
        }

        private bool updateDepositedCounts(byte[] credits)
        {
            bool bAccepted = false;
            lastPingedTime = DateTime.Now;
            if (this.blAcceptingCash || bWaitingToReportDeposit)
            {
                // New events are detected by a change in the counter byte; an unchanged counter
                // means no coin arrived since the last poll.
                if (credits[0] != lastCreditPoll[0])
                {
                    // A previous counter of 255 is treated as 0, so a change to 1 after 255 gives
                    // one new event.
                    if (lastCreditPoll[0] == 0xff)
                    {
                        lastCreditPoll[0] = 0;
                    }

                    // Number of new events, capped at 5 because only five pairs are read; e.g.
                    // counter 7 after 4 gives 3, reading pairs at bytes 1-2, 3-4 and 5-6. A
                    // smaller counter gives a negative number and no pairs are read.
                    int check = (int)credits[0] - lastCreditPoll[0];
                    if (check > 5)
                        check = 5;

                    usLastError = ErrorCodes.ErrorSuccess;

                    List<CashUnit> as1 = new List<CashUnit>();

                    for (int k = 0; k < check; k++)
                    {
                        byte btNoteID = credits[1 + (k * 2)];
                        byte btNeg = credits[2 + (k * 2)];

                        // Coin ID 0, or one missing from denomMap, is reported as a rejected coin.
                        if (btNoteID > 0 && denomMap.ContainsKey(btNoteID))
                        {
                            if (denomMap[btNoteID] != 0)
                            {

                                if (!deposited.ContainsKey((double)denomMap[btNoteID]))
                                    deposited[denomMap[btNoteID]] = 0;

                                // Each coin is counted per value for the accept result and then in
                                // its bin, found through binMap by that value.
                                deposited[denomMap[btNoteID]]++;

                                CashUnitPosition cp = binMap[denomMap[btNoteID]];
                                // The bin must already be in cashUnits, loaded from the XML file
                                // or from coin ID reads; otherwise the indexer throws and handling
                                // ends in the completion handler's catch.
                                CashUnit cu = cashUnits[cp];

                                cu.Count++;

                                cu.CashInCount = 1;

                                cashUnits[cp] = cu;
                                logger.LogData(new CLevelLogEntry(1, String.Format("Coin accepted {0}", cp.ToString())));

                                as1.Add(cu);

                                //Fire NoteProcessEvent when note validated
                                this.InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note
                                {
                                    Category = NoteCategory.Genuine,
                                    Denomination = (float)cu.Currency.Denomination,
                                    Currency = cu.Currency.CurrencyCode,
                                    Source = CashUnitPosition.None,
                                    Destination = CashUnitPosition.CashBox,
                                    CurrencyType = ControllerDeviceType.Coin,
                                }));
                            }

                        }
                        else
                        {

                            // Rejected coins are logged with the current usLastError.
                            logger.LogData(new CLevelLogEntry(usLastError, String.Format("Coin rejected")));

                            this.InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note
                            {
                                Category = NoteCategory.None,
                                Denomination = 0,
                                Currency = String.Empty,
                                Source = CashUnitPosition.None,
                                Destination = CashUnitPosition.Reject,
                                CurrencyType = ControllerDeviceType.Coin,
                            }));
                        }
                    }

                    lastDepositedTime = DateTime.Now;

                    bAccepted = true;
                    // Opens the bunch; the quiet-period check measures from the lastDepositedTime
                    // set above.
                    bunchStarted = true;
                }
                else if (!isContinuous)
                {
                    // Continuous mode never closes on a quiet period; only a finish or a cancel
                    // ends it.
                    if (bunchStarted)
                    {
                        // The bunch closes only after a poll finds no counter change for more than
                        // ACCEPT_TIMEOUT_SECONDS.
                        if ((DateTime.Now - lastDepositedTime).TotalSeconds > V2EagleController.ACCEPT_TIMEOUT_SECONDS)
                        {
                            bunchStarted = false;
                            this.logger.LogData(new CLevelLogEntry(usLastError, String.Format("Reporting coins")));

                            // When a finish or a cancel is already underway, it queues its own
                            // inhibit command, so none is added here.
                            if (!blCancelling && !blFinishingCashIn)
                            {
                                List<CCTCommandQueueEntry> commands = new List<CCTCommandQueueEntry>();

                                byte btInhibitSetByte1 = (byte)0x00;
                                byte btInhibitSetByte2 = (byte)0x00;

                                CCTCommand coinAcceptestIhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus,
                                                                            new byte[] { btInhibitSetByte1, btInhibitSetByte2 });

                                commands.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, coinAcceptestIhibitStatus));

                                // Queued under AcceptCash, so its completion takes the all-zero
                                // mask path and arms the final report.
                                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, commands));
                                eventQueueAdded.Set();
                            }
                        }
                    }

                }
            }

            // The response is stored even when not accepting, so counter changes outside an accept
            // are not counted at the next accept.
            lastCreditPoll = credits;
            lastPingedTime = DateTime.Now;
            return bAccepted;
        }

        private NoteDenominationAmount[] getAcceptProgress()
        {
            // Builds one entry per value in deposited, always labelled USD; e.g. {0.25: 3, 1.0: 1}
            // gives two entries with Amount 3 and 1. Returns null rather than an empty array when
            // nothing was counted.
            uint totalNotes = 0;
            List<NoteDenominationAmount> nt = new List<NoteDenominationAmount>();
            foreach (var v in deposited)
            {
                totalNotes += v.Value;
                nt.Add(new NoteDenominationAmount()
                    {
                        CashType = ControllerDeviceType.Coin,
                        Currency = "USD",
                        Denomination = (double)v.Key,
                        Amount = v.Value,
                    });
            }

            if (nt.Count > 0)
            {
                return nt.ToArray();
            }

            return null;
        }

        #endregion DLevel events

        #region State watch timer handling

        private void StartStateWatchTimer()
        {
            // A single poll command object is reused for every tick.
            commandUnitState = new CCTCommand(CCTCommandType.GetBufferedCredit, null, true);
            // Starts suspended; polling begins only after MainControlThread finds the queue empty
            // and resets it.
            eventSuspendTimer = new ManualResetEvent(true);
            eventUnitStateAvailable = new ManualResetEvent(false);
            // Ticks every 900 ms on a thread-pool thread, concurrently with completion handlers.
            timerUnitStateWatch = new Timer(new TimerCallback(UnitStateWatchTimer), null, 900, 900);
        }

        private void StopStateWatchTimer()
        {
            if (timerUnitStateWatch != null)
            {
                // Suspends the timer before stopping and disposing it; the nulled events then make
                // any late tick skip its work.
                eventSuspendTimer.Set();
                timerUnitStateWatch.Change(0, 0);
                timerUnitStateWatch.Dispose();
                timerUnitStateWatch = null;
                eventUnitStateAvailable = null;
                eventSuspendTimer = null;
            }

            if (configurationQueue != null)
            {
                // Only queued polls are removed; the executing operation's entries stay.
                lock (configurationQueue) configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
            }
        }

        private void UnitStateWatchTimer(object state)
        {
            if (eventUnitStateAvailable != null && eventUnitStateAvailable.WaitOne(0))
            {
                eventUnitStateAvailable.Reset();
            }

            // A poll is queued only while the suspend event is clear, i.e. while the queue is
            // idle, and each queued poll counts as a ping for IsConnected.
            if (eventSuspendTimer != null && !eventSuspendTimer.WaitOne(0))
            {
                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                cmds.Add(new CCTCommandQueueEntry(commandUnitState.CommandType, commandUnitState));

                // Polls are queued under CommandType.None, so they never join executingCommand and
                // IsLastCommandInQueue ignores them.
                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.None, cmds));
                eventQueueAdded.Set();

                lastPingedTime = DateTime.Now;
            }
        }

        #endregion State watch timer handling

        #region Solenoid timer handling

        private void StartSolenoidTimer()
        {
            eventSuspendSolenoidTimer = new ManualResetEvent(false);
            // First test after one second, then one every second.
            timerSolenoidTest = new Timer(new TimerCallback(SolenoidTimer), null, 1000, 1000);
        }

        private void StopSolenoidTimer()
        {
            if (timerSolenoidTest != null)
            {
                eventSuspendSolenoidTimer.Set();
                timerSolenoidTest.Change(0, 0);
                timerSolenoidTest.Dispose();
                timerSolenoidTest = null;
                eventSuspendSolenoidTimer = null;
            }

            if (configurationQueue != null)
            {
                // Pending solenoid tests are removed when the exercise stops or is cancelled.
                lock (configurationQueue) configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.ExerciseSolenoid));
            }
        }

        private void SolenoidTimer(object state)
        {
            // E.g. duration 2500: ticks leave 1500 and 500, each queuing a test, then -500 stops
            // the timer; the stop nulls the suspend event, so that last tick queues nothing.
            lDuration -= 1000;
            if (lDuration < 0)
            {
                StopSolenoidTimer();
            }

            if (eventSuspendSolenoidTimer != null && !eventSuspendSolenoidTimer.WaitOne(0))
            {
                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.TestSolenoids,
                                                new CCTCommand(CCTCommandType.TestSolenoids, new byte[] { btSolenoid })));

                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ExerciseSolenoid, cmds));
                eventQueueAdded.Set();
            }
        }

        #endregion Solenoid timer handling

        #region State retrieval

        private void FillDeviceSolenoids(ref DeviceState ds)
        {
            // The solenoid list comes from the maintenance helper, called with null data.
            ds.Status.Solenoids = unitMaintenance.DecodeSolenoidData(null);
        }

        #endregion State retrieval

        #region Helper methods

        private bool VerifyControllerConnected(bool blSkipTask = false)
        {
            // Checks in order: driver exists, driver connected, then nothing executing unless
            // blSkipTask; the first failure sets usLastError and raises its error, while success
            // resets usLastError. It uses the driver's own flag, not the 3000 ms ping window of
            // IsConnected.
            bool retVal = false;

            if (dLevel == null)
            {
                this.usLastError = ErrorCodes.ErrorNoControl;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Properties.Resources.NO_CONTROL_ERROR));
            }
            else if (!dLevel.IsConnected)
            {
                this.usLastError = ErrorCodes.ErrorNoConnection;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Properties.Resources.NO_CONNECTION_ERROR));
            }
            else if (!blSkipTask && this.executingCommand != CommandType.None)
            {
                this.usLastError = ErrorCodes.ErrorCommandBusy;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, Properties.Resources.CTRL_BUSY));
            }
            else
            {
                this.usLastError = ErrorCodes.ErrorSuccess;
                retVal = true;
            }

            return retVal;
        }

        private bool IsLastCommandInQueue()
        {
            // True when no queued entry other than polls remains; e.g. during Connect after
            // GetDeviceID the head still holds the two inhibit commands, so the result is false.
            bool retVal = true;
            lock (configurationQueue)
            if (configurationQueue.Count > 0)
            {
                if (configurationQueue.Where(q => !q.CommandType.Equals(CommandType.None)).Count() > 0)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        #endregion Helper methods

        #region DeviceControllerCCTalkBase overrides

        /// <summary>
        /// Invokes CommandExecuted and updates executing command
        /// </summary>
        /// <param name="e">Input parameter of <see cref="CommandExecutedEventArgs">CommandExecutedEventArgs</see> type.</param>
        protected new void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            // Clears only this operation's bit; the check stops a repeated completion from setting
            // the bit again through XOR. E.g. with Connect|GetState executing, a GetState
            // completion leaves Connect.
            if ((executingCommand & e.CommandType) > 0)
            {
                executingCommand ^= e.CommandType;
            }

            //Log all output events
            if (logger != null)
            {
                logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out,
                    BinaryLogDataType.Event, Encoding.ASCII.GetBytes(String.Format("{0} {1}", e.CommandType, e.Error))));
            }

            // Waiter and sync flag are removed so the next call of the same operation registers
            // fresh ones.
            finishedEvents.Remove(e.CommandType);
            syncFlags.Remove(e.CommandType);

            this.kcIssued = CCTCommandType.None;
            base.InvokeCommandExecutedEvent(e);
        }

        private void AdjustCashCounts(CashUnit[] cashUnits)
        {
            try
            {
                // The counts file lives in the common application data folder; when it is absent
                // nothing is written.
                FileInfo xFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                            @"Pelvitia Draveria\BelvaNiaLibrary\V2EagleConfiguration.xml"));

                if (xFile.Exists)
                {
                    //Read config XML file
                    XmlReader xReader = XmlReader.Create(xFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(xReader);
                    xReader.Close();

                    foreach (CashUnit cu in cashUnits)
                    {
                        // Each unit must match, by Position text, a child of the first child of
                        // the document's second top-level node, whose Count text is then replaced;
                        // a unit with no matching node throws, and the catch below leaves the file
                        // unsaved.
                        XmlNode xn = xDoc.ChildNodes[1].ChildNodes[0].ChildNodes.
                                            Cast<XmlNode>().
                                            First(x => x.SelectSingleNode("Position").InnerText.Equals(cu.Position.ToString())).
                                            SelectSingleNode("Count");

                        xn.InnerText = cu.Count.ToString();
                    }

                    // Saved once, after every unit has been updated.
                    xDoc.Save(xFile.FullName);
                }

            }
            catch { }

        }

        private CashUnit[] ReadConfigFile()
        {
            List<CashUnit> retList = new List<CashUnit>();

            try
            {
                FileInfo xFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                            @"Pelvitia Draveria\BelvaNiaLibrary\V2EagleConfiguration.xml"));
                if (xFile.Exists)
                {
                    //Read config XML file
                    XmlReader xReader = XmlReader.Create(xFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(xReader);
                    xReader.Close();

                    // cashUnits is cleared as a side effect before parsing; callers refill it from
                    // the result.
                    cashUnits.Clear();

                    // Every Bin element in the document gives one unit with only Position and
                    // Count set; a parse error stops reading and returns the units read so far.
                    var nodes = xDoc.GetElementsByTagName("Bin");
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        retList.Add(new CashUnit()
                        {
                            Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), nodes[i].SelectSingleNode("Position").InnerText),
                            Count = Convert.ToUInt32(nodes[i].SelectSingleNode("Count").InnerText)
                        });
                    }
                }

            }
            catch { }

            // An empty array when the file is missing.
            return retList.ToArray();
        }

        /// <summary>
        /// Connects to device control
        /// </summary>
        /// <param name="blAsync">Indicates if Connect method is asynchronous.</param>
        protected override void Connect(bool blAsync = true)
        {
            // Connect while already connected does nothing and raises no completion.
            if (!this.IsConnected)
            {
                // Synchronous callers block until the connect sequence completes or fails, because
                // the SetInhibitStatus or failure completion releases the waiter.
                AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
                if (are != null && !finishedEvents.ContainsKey(CommandType.Connect))
                {
                    finishedEvents.Add(CommandType.Connect, are);
                }

                if (!syncFlags.ContainsKey(CommandType.Connect))
                {
                    syncFlags.Add(CommandType.Connect, blAsync);
                }

                deviceState = new DeviceState();
                supportedCoins = new List<Currency>();
                cashUnits.Clear();
                denomMap.Clear();
                coinMap.Clear();

                this.usErrorCode = ErrorCodes.ErrorSuccess;
                blFirstConnect = true;
                blConnectedOK = false;
                // executingCommand is assigned rather than OR'd and kcIssued is cleared, so the
                // driver's connection report enters the kcIssued None branch.
                this.executingCommand = CommandType.Connect;
                this.kcIssued = CCTCommandType.None;

                unitSettings.ReadSettings();

                // A setting starting with COM is used as the port name; otherwise the candidates
                // come from Utilities.FindComPort with the Interface setting.
                if (unitSettings.COMName.StartsWith("COM"))
                {
                    dLevel.Connect(unitSettings.COMName);
                }
                else
                {
                    string[] pName =
                        (string[])Utilities.FindComPort(unitSettings.Interface);

                    dLevel.Connect(pName);
                }

                if (are != null)
                {
                    are.WaitOne();
                }
            }
        }

        /// <summary>
        /// Disconnect from device control
        /// </summary>
        /// <param name="blAsync">Indicates if Disconnect method is asynchronous.</param>
        protected override void Disconnect(bool blAsync = true)
        {
            // A second Disconnect while one is executing is ignored.
            if (executingCommand != CommandType.Disconnect)
            {
                // Polling stops before the Reset is queued, so no poll is sent between the Reset
                // and the disconnect.
                StopStateWatchTimer();

                if (this.IsConnected)
                {
                    AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
                    if (are != null && !finishedEvents.ContainsKey(CommandType.Disconnect))
                    {
                        finishedEvents.Add(CommandType.Disconnect, are);
                    }

                    if (!syncFlags.ContainsKey(CommandType.Disconnect))
                    {
                        syncFlags.Add(CommandType.Disconnect, blAsync);
                    }

                    this.usErrorCode = ErrorCodes.ErrorSuccess;

                    List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                    cmds.Add(new CCTCommandQueueEntry(CCTCommandType.Reset, new CCTCommand(CCTCommandType.Reset)));

                    // The waiter is passed both in finishedEvents and in the entry;
                    // MainControlThread does not register it twice.
                    lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.Disconnect, cmds, are));
                    eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    // Not connected: the send thread is stopped locally and the completion raised
                    // at once, with no device traffic.
                    StopMainControlThread();

                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect,
                        this.usErrorCode, blAsync));
                }
            }
        }

        /// <summary>
        /// Reconnects a previously connected device control
        /// </summary>
        /// <param name="blAsync">Indicates if Reconnect method is asynchronous.</param>
        protected override void Reconnect(bool blAsync = true)
        {
            // Unlike Disconnect, the waiter is not added to finishedEvents here; when connected it
            // travels in the queue entry and is registered under Reconnect on dequeue.
            AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
            if (!syncFlags.ContainsKey(CommandType.Reconnect))
            {
                syncFlags.Add(CommandType.Reconnect, blAsync);
            }

            StopStateWatchTimer();

            // Connected: a Reset is queued, and its completion stops the send thread and calls the
            // driver's Reconnect; the connect sequence then reruns under the Reconnect flag.
            if (this.IsConnected)
            {
                this.usErrorCode = ErrorCodes.ErrorSuccess;

                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.Reset, new CCTCommand(CCTCommandType.Reset)));

                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.Reconnect, cmds, are));
                eventQueueAdded.Set();
            }
            else
            {
                // Not connected: behaves like Connect but calls the driver's Reconnect, with the
                // waiter registered under Connect because executingCommand becomes Connect.
                if (are != null && !finishedEvents.ContainsKey(CommandType.Connect))
                {
                    finishedEvents.Add(CommandType.Connect, are);
                }

                deviceState = new DeviceState();
                supportedCoins = new List<Currency>();
                cashUnits.Clear();
                denomMap.Clear();
                coinMap.Clear();

                this.usErrorCode = ErrorCodes.ErrorSuccess;
                blFirstConnect = true;
                blConnectedOK = false;
                this.executingCommand = CommandType.Connect;
                this.kcIssued = CCTCommandType.None;
                dLevel.Reconnect();
            }

            if (are != null)
            {
                are.WaitOne();
            }
        }

        /// <summary>
        /// The device gives no IO port reading
        /// </summary>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Gets value which indicates if device control is connected
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                // Requires the driver's flag and a ping within 3000 ms; e.g. a last ping 3.2 s ago
                // gives false even with the port open, so polling must run for the controller to
                // count as connected.
                bool retVal = dLevel != null && dLevel.IsConnected;
                return retVal ? (DateTime.Now - lastPingedTime).TotalMilliseconds < 3000 : retVal;
            }
        }

        /// <summary>
        /// Cancels last execution command
        /// </summary>
        protected override void CancelLastCommand()
        {
            // During an accept, cancelling queues an all-zero inhibit mask; the cancel completion
            // comes with the final deposit report, not here.
            if (this.blAcceptingCash)
            {
                blCancelling = true;
                blFinishingCashIn = true;

                if (!syncFlags.ContainsKey(CommandType.CancelLastCommand))
                {
                    syncFlags.Add(CommandType.CancelLastCommand, true);
                }

                List<CCTCommandQueueEntry> commands = new List<CCTCommandQueueEntry>();

                byte btInhibitSetByte1 = (byte)0x00;
                byte btInhibitSetByte2 = (byte)0x00;

                CCTCommand coinAcceptWorkIhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus,
                                                            new byte[] { btInhibitSetByte1, btInhibitSetByte2 });

                commands.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, coinAcceptWorkIhibitStatus));

                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.CancelLastCommand, commands));

                eventQueueAdded.Set();
                // Setting eventCommandExecuted too makes MainControlThread take the head entry on
                // its next pass without waiting for a completion.
                eventCommandExecuted.Set();

            }
            else
            {
                // Outside an accept, a running solenoid exercise is stopped with no completion
                // raised; anything else gets a CancelLastCommand completion at once.
                switch (this.kcIssued)
                {
                    case CCTCommandType.TestSolenoids:
                        StopSolenoidTimer();
                        break;
                    default:
                        this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand,
                            this.usErrorCode, true));
                        break;
                }
            }
        }

        /// <summary>
        /// Gets state of device
        /// </summary>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        /// <returns>
        /// Returns <see cref="DeviceState">DeviceState</see> which represents current state of <see href="deviceState">deviceState</see>
        ///  only if call is synchronous, i.e. blAsync == false
        /// </returns>
        protected override dynamic GetDeviceState(bool blAsync = true)
        {
            this.usErrorCode = ErrorCodes.ErrorSuccess;

            List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();

            // Stored bin counts are reloaded from the XML file before the device reads.
            ExtractDeviceCashUnits();

            AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
            if (!syncFlags.ContainsKey(CommandType.GetState))
            {
                syncFlags.Add(CommandType.GetState, blAsync);
            }

            // Same identification reads as Connect without the inhibit commands; the GetDeviceID
            // completion, being last, delivers deviceState.
            for (int i = 1; i <= 16; i++)
            {
                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetCoinID,
                                new CCTCommand(CCTCommandType.GetCoinID, new byte[] { (byte)i })));
            }
            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetSWVersion, new CCTCommand(CCTCommandType.GetSWVersion)));
            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetDBVersion, new CCTCommand(CCTCommandType.GetDBVersion)));
            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetCOMVersion, new CCTCommand(CCTCommandType.GetCOMVersion)));

            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetStatus, new CCTCommand(CCTCommandType.GetStatus)));
            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetDeviceID, new CCTCommand(CCTCommandType.GetDeviceID)));

            lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.GetState, cmds, are));
            eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
            }

            // Synchronous callers get the deviceState filled in by the completions.
            return blAsync ? null : deviceState;
        }

        private void ExtractDeviceCashUnits()
        {
            cashUnits.Clear();
            foreach (CashUnit cu in ReadConfigFile())
            {
                cashUnits[cu.Position] = cu;
            }
        }

        /// <summary>
        /// Gets array of device cash units
        /// </summary>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        /// <returns>
        /// Returns array of <see cref="CashUnit">CashUnit</see> which represents device cash units only if call is synchronous, i.e. blAsync == false
        /// </returns>
        protected override dynamic GetDeviceCashUnits(bool blAsync = true)
        {
            this.usErrorCode = ErrorCodes.ErrorSuccess;

            List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();

            // Stored counts are loaded first; each coin ID response then refreshes that bin's
            // currency details while keeping its count.
            ExtractDeviceCashUnits();

            AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
            if (!syncFlags.ContainsKey(CommandType.GetDeviceCashUnits))
            {
                syncFlags.Add(CommandType.GetDeviceCashUnits, blAsync);
            }

            for (int i = 1; i <= 16; i++)
            {
                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetCoinID,
                                new CCTCommand(CCTCommandType.GetCoinID, new byte[] { (byte)i })));
            }

            lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.GetDeviceCashUnits, cmds, are));
            eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
            }

            List<CashUnit> retList = new List<CashUnit>();
            // The synchronous result is a fresh aggregate built after the reads, of the same shape
            // as the one raised in the completion.
            if (!blAsync) retList.Add(AddEagleCashBox());

            return blAsync ? null : retList.ToArray();
        }

        private CashUnit AddEagleCashBox()
        {
            // Folds all bins into one cash box: Count is the sum of bin counts and Notes has one
            // entry per NoteID with a positive total; e.g. bins with NoteID 2 count 5 and NoteID 3
            // count 0 give Count 5 and one note entry. The currency code is set only when all
            // supported coins share one code.
            return new CashUnit()
            {
                Number = 1,
                CashUnitDeviceType = ControllerDeviceType.Coin,
                Currency = new Currency()
                {
                    CurrencyCode = supportedCoins.Select(s => s.CurrencyCode).Distinct().Count() == 1 ? supportedCoins[0].CurrencyCode : "",
                    Denomination = 0,
                    NoteID = 0
                },
                Position = CashUnitPosition.CashBox,
                UnitID = (1).ToString(),
                Status = CashUnitStatus.OK,
                Capacity = CashUnitCapacityStatus.OK,
                Mode = CashUnitMode.CashIn,
                Count = (uint)cashUnits.Values.Sum(u => u.Count),
                MaximumCount = 20000,
                InitialCount = 0,
                DispensedCount = 0,
                PresentedCount = 0,
                RetractedCount = 0,
                RejectCount = 0,
                CashInCount = 0,
                HardwareSensors = 0,
                SerialNumber = string.Empty,

                Notes = (from v in cashUnits.Values
                         group v by (uint)v.Currency.NoteID into g
                         where g.Sum(u => u.Count) > 0
                         select new NoteIDCount()
                         {
                             NoteID = g.Key,
                             Count = (uint)g.Sum(u => u.Count),
                             Category = NoteCategory.Genuine,
                         }).ToArray(),
            };
        }

        /// <summary>
        /// Sets array of device cash units
        /// </summary>
        /// <param name="cashUnitsSet">Array of <see cref="CashUnit">CashUnit</see> which represents device cash units to set.</param>
        /// <param name="blAsync">Indicates if call is asynchronous.</param>
        protected override void SetDeviceCashUnits(CashUnit[] cashUnitsSet, bool blAsync = true)
        {
            try
            {
                // Only coin cash-in units at the CashBox position are used; other units are
                // ignored without an error.
                CashUnit[] cus = cashUnitsSet.Where(u => u.CashUnitDeviceType == ControllerDeviceType.Coin &&
                    u.Mode == CashUnitMode.CashIn && u.Position == CashUnitPosition.CashBox).ToArray();
                // Any selected unit with a null or unsupported currency code fails the whole call
                // with UNSUPPORTED_CURRENCY, reported as an unsupported-position error; before
                // coins are known every code counts as unsupported.
                bool blUnsupportedCurrency = cus.Where(u => u.Currency.CurrencyCode == null ||
                    !supportedCoins.Select(s => s.CurrencyCode).Contains(u.Currency.CurrencyCode)).Count() > 0;

                if (cus == null)
                {
                    this.usLastError = ErrorCodes.ErrorUnsupportedPosition;
                    this.strLastError = Properties.Resources.UNSUPPORTED_POSITION;

                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits,
                        this.usLastError, blAsync));
                }
                else
                {
                    if (blUnsupportedCurrency)
                    {
                        throw new Exception(Properties.Resources.UNSUPPORTED_CURRENCY);
                    }
                    else
                    {
                        // Asynchronous work runs on a new thread, so its completion is raised from
                        // that thread.
                        if (blAsync)
                        {
                            new Thread(new ThreadStart(
                                delegate
                                {
                                    this.ExecuteSetDeviceCashUnits(cus, blAsync);
                                }
                                )).Start();
                        }
                        else
                        {
                            this.ExecuteSetDeviceCashUnits(cus, blAsync);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(ErrorCodes.ErrorUnsupportedPosition, ex.Message));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits,
                        ErrorCodes.ErrorUnsupportedPosition, blAsync));
            }
        }

        protected override void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            this.usErrorCode = 0;

            List<Currency> currList = new List<Currency>();
            // Keeps the requested notes whose code and value match a supported coin; e.g. asking
            // for 0.25 and 0.30 when only 0.25 is supported selects just 0.25. If none match,
            // AvailableCurrencies keeps its previous value.
            foreach (Currency note in notes.Where(n => supportedCoins.Where(c => c.CurrencyCode == n.CurrencyCode && c.Denomination == n.Denomination).Count() > 0))
            {
                currList.Add(note);
            }

            if (currList.Count > 0)
            {
                this.deviceState.AvailableCurrencies = currList.ToArray();
            }

            // Completes at once without device traffic; the selection takes effect in the inhibit
            // mask built by the next AcceptCash.
            this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes,
                        this.usErrorCode, blAsync));

        }

        public void ExecuteSetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                // executingCommand is assigned rather than OR'd and is cleared again by the
                // completion below.
                this.executingCommand = CommandType.SetDeviceCashUnits;
                SetCashCounts(cashUnits.Where(u => u.CashUnitDeviceType == ControllerDeviceType.Coin && u.Mode == CashUnitMode.CashIn).ToArray());

                // The result code is whatever usLastError holds, since nothing here sets it on
                // success.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits,
                    this.usLastError, blAsync));
            }
            catch (Exception ex)
            {
                this.usLastError = ErrorCodes.ErrorUnsupportedPosition;
                this.strLastError = ex.Message;
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits,
                        this.usLastError, blAsync));
            }
        }

        private void SetCashCounts(CashUnit[] cus)
        {
            // Replaces all bin counts from the given cash box units and persists them, rebuilding
            // deposited along the way.
            deposited.Clear();
            cashUnits.Clear();

            foreach (CashUnit cu in cus)
            {
                // A CashBox unit with Count 0 resets every bin listed in the XML file to zero.
                if (cu.Count == 0 && cu.Position == CashUnitPosition.CashBox)
                {
                    foreach (CashUnit virtualUnit in ReadConfigFile())
                    {
                        CashUnit scannedUnit = (CashUnit)virtualUnit.Clone();
                        scannedUnit.Count = 0;

                        cashUnits[virtualUnit.Position] = scannedUnit;
                    }
                }
                else
                {
                    // Each NoteIDCount is routed to a bin through denomMap and binMap; e.g. Notes
                    // [(2, 10)] with denomMap[2] = 0.10 and binMap[0.10] = Bin1 give Bin1 Count
                    // 10. Note IDs without a known non-zero value are skipped.
                    foreach (NoteIDCount noteCount in cu.Notes)
                    {
                        byte btNoteID = (byte)noteCount.NoteID;
                        if (btNoteID > 0 && denomMap.ContainsKey(btNoteID) && denomMap[btNoteID] != 0)
                        {

                            if (!deposited.ContainsKey((double)denomMap[btNoteID]))
                                deposited[denomMap[btNoteID]] = 0;

                            deposited[denomMap[btNoteID]] += noteCount.Count;

                            CashUnitPosition cp = binMap[denomMap[btNoteID]];
                            // A bin first seen here starts at zero and takes currency, limits and
                            // serial number from the incoming unit.
                            if (!cashUnits.ContainsKey(cp))
                            {
                                cashUnits[cp] = new CashUnit()
                                {
                                    Number = (uint)(cashUnits.Count + 1),
                                    Mode = CashUnitMode.CashIn,
                                    CashUnitDeviceType = ControllerDeviceType.Coin,
                                    Currency = new Currency(cu.Currency.CurrencyCode, denomMap[btNoteID], btNoteID),
                                    Position = cp,
                                    UnitID = (cashUnits.Count + 1).ToString(),
                                    Capacity = CashUnitCapacityStatus.OK,
                                    Status = CashUnitStatus.OK,
                                    Count = 0,
                                    CashInCount = cu.CashInCount,
                                    MaximumCount = cu.MaximumCount,
                                    SerialNumber = cu.SerialNumber,
                                    Notes = new NoteIDCount[] { },
                                };
                            }

                            CashUnit currCu = cashUnits[cp];
                            currCu.Count += noteCount.Count;

                            cashUnits[cp] = currCu;
                        }
                    }
                }
            }

            // Written to the XML file; every bin must already have a node there, or nothing is
            // saved.
            AdjustCashCounts(cashUnits.Values.ToArray());
        }

        /// <summary>
        /// Starts cash acceptance
        /// </summary>
        /// <param name="blFinish">Indicates if cash acceptance should be finished.</param>
        /// <param name="blAsync">Indicates if call is asynchronous.</param>
        /// <returns>
        /// Returns array of <see cref="NoteDenominationAmount">NoteDenominationAmount</see> 
        /// which represents accepted notes only if call is synchronous, i.e. blAsync == false
        /// </returns>
        protected override dynamic AcceptCash(bool blFinish = false, bool blAsync = true)
        {
            // Connection is checked without the busy test, since a finish request arrives while
            // the accept is still executing.
            if (VerifyControllerConnected(true))
            {
                this.blFinishingCashIn = blFinish;
                this.asyncExecution = blAsync;
                this.usErrorCode = ErrorCodes.ErrorSuccess;
                // deposited is cleared by both a start and a finish call, so a finish report
                // counts only coins seen after the finish call.
                deposited.Clear();

                byte btInhibitSetByte1 = (byte)0x00;
                byte btInhibitSetByte2 = (byte)0x00;
                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();

                if (!blFinish)
                {
                    // A synchronous cash-unit read first refreshes bins and channel values, so
                    // binMap, coinMap and cashUnits are current before coins are enabled.
                    GetDeviceCashUnits(false);

                    AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
                    if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }

                    // Each available coin is mapped to a channel by value: the first coinMap
                    // channel with that value is used and its copy zeroed, so a second coin with
                    // the same value takes the next channel. Every available value must be in
                    // coinMap, or ElementAt throws.
                    List<double> sentCoin = coinMap.Values.ToList();
                    foreach (Currency cc in this.deviceState.AvailableCurrencies)
                    {
                        var ind = coinMap.Keys.ToList().ElementAt(sentCoin.IndexOf(cc.Denomination));
                        sentCoin[sentCoin.IndexOf(cc.Denomination)] = 0;

                        // Channels 1-8 set bit ind-1 of the first mask byte and 9-16 bit ind-9 of
                        // the second; e.g. channel 3 gives 0x04 in byte 1 and channel 10 gives
                        // 0x02 in byte 2.
                        if (ind < 9)
                        {
                            btInhibitSetByte1 |= (byte)(1 << ind - 1);
                        }
                        else
                        {
                            btInhibitSetByte2 |= (byte)(1 << (ind - 9));
                        }
                    }

                    CCTCommand coinAcceptestIhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus,
                                                          new byte[] { btInhibitSetByte1, btInhibitSetByte2 }, false);

                    cmds.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, coinAcceptestIhibitStatus));

                    // The mask is read back after it is set; that response has no case in the
                    // completion handler.
                    coinAcceptestIhibitStatus = new CCTCommand(CCTCommandType.GetInhibitStatus, null, false);

                    cmds.Add(new CCTCommandQueueEntry(CCTCommandType.GetInhibitStatus, coinAcceptestIhibitStatus));

                    lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, cmds, are));
                    eventQueueAdded.Set();
                    lastDepositedTime = DateTime.Now;
                    // Set as soon as the work is queued, so polls count credits even before the
                    // SetInhibitStatus response arrives.
                    blAcceptingCash = true;

                    // A synchronous start returns only when the accept is reported, because the
                    // AcceptCash waiter is released by the final deposit report.
                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
                else
                {
                    AutoResetEvent are = (blAsync ? null : new AutoResetEvent(false));
                    if (!syncFlags.ContainsKey(CommandType.AcceptCash))
                    {
                        syncFlags.Add(CommandType.AcceptCash, blAsync);
                    }

                    // Finishing sends an all-zero mask; its completion arms the 400 ms final poll
                    // that reports the deposit.
                    CCTCommand coinAcceptestIhibitStatus = new CCTCommand(CCTCommandType.SetInhibitStatus,
                                                        new byte[] { 0, 0 }, false);

                    cmds.Add(new CCTCommandQueueEntry(CCTCommandType.SetInhibitStatus, coinAcceptestIhibitStatus));

                    lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.AcceptCash, cmds, are));
                    eventQueueAdded.Set();

                    if (are != null)
                    {
                        are.WaitOne();
                    }
                }
            }
            else
            {
                // When the connection check fails, AcceptCash completes at once with the current
                // usErrorCode.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash,
                        this.usErrorCode, blAsync));
            }

            // Synchronous callers get the deposit summary, or null when nothing was counted.
            return blAsync ? null : getAcceptProgress();
        }

        /// <summary>
        /// Resets device
        /// </summary>
        /// <param name="resetType"><see cref="ResetType">ResetType</see> value which specifies type of reset</param>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            // Always waits for completion, whatever blAsync is, and stores true as the sync flag.
            AutoResetEvent are = new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.ResetUnit))
            {
                syncFlags.Add(CommandType.ResetUnit, true);
            }

            List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();

            // Sends a solenoid test with code 0x01 followed by the Reset; the Reset completion
            // finishes ResetUnit.
            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.TestSolenoids,
                            new CCTCommand(CCTCommandType.TestSolenoids, new byte[] { 0x01 }, false)));

            cmds.Add(new CCTCommandQueueEntry(CCTCommandType.Reset, new CCTCommand(CCTCommandType.Reset, null, false)));

            lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ResetUnit, cmds, are));
            eventQueueAdded.Set();

            if (are != null)
            {
                are.WaitOne();
            }
        }

        /// <summary>
        /// Exercises solenoid
        /// </summary>
        /// <param name="solenoidCode">Mechanism which will be exercised: GATE, LFLP, UFLP, or MFLP.</param>
        /// <param name="duration">Duration of mechanism exercise. If value is zero operation is cancelled after data is sent.
        /// If PS when duration is non zero ExerciseSolenoid will be executed every second duration / 1000 times.</param>
        protected override void ExerciseSolenoid(string solenoidCode, long duration)
        {

            this.usErrorCode = ErrorCodes.ErrorSuccess;

            // Maps the part code to the solenoid byte; an unknown code keeps the byte from the
            // previous call.
            switch (solenoidCode)
            {
                case "GATE":
                    btSolenoid = 0x00;
                    break;
                case "LFLP":
                    btSolenoid = 0x01;
                    break;
                case "UFLP":
                    btSolenoid = 0x02;
                    break;
                case "MFLP":
                    btSolenoid = 0x04;
                    break;
                default:
                    break;
            }

            lDuration = duration;

            AutoResetEvent are = new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.ExerciseSolenoid))
            {
                syncFlags.Add(CommandType.ExerciseSolenoid, true);
            }

            // A non-zero duration repeats the test every second through SolenoidTimer; zero sends
            // one test, whose completion ends the operation.
            if (this.lDuration != 0)
            {
                StartSolenoidTimer();
            }
            else
            {
                List<CCTCommandQueueEntry> cmds = new List<CCTCommandQueueEntry>();
                cmds.Add(new CCTCommandQueueEntry(CCTCommandType.TestSolenoids,
                                                new CCTCommand(CCTCommandType.TestSolenoids, new byte[] { btSolenoid }, false)));

                lock (configurationQueue) configurationQueue.Add(new CCTCommandExecutionEntry(CommandType.ExerciseSolenoid, cmds, are));
                eventQueueAdded.Set();
            }
        }

        /// <summary>
        /// Empties device
        /// </summary>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        /// <param name="blPurge">Indicates if purge is bulk purge.</param>
        /// <param name="pMode">Ignored</param>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            // Asynchronous emptying runs on a new thread, and its completion is raised from there.
            if (blAsync)
            {
                new Thread(new ThreadStart(
                    delegate
                    {
                        this.ExecuteEmptyUnit(blAsync);
                    }
                    )).Start();
            }
            else
            {
                this.ExecuteEmptyUnit(blAsync);
            }
        }

        /// <summary>
        /// Executes sequence of operations which empty device
        /// </summary>
        /// <param name="blAsync">Indicates if call is asynchronous</param>
        public void ExecuteEmptyUnit(bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected(false))
                {
                    // executingCommand is assigned rather than OR'd and is cleared by the
                    // completion below.
                    this.executingCommand = CommandType.EmptyUnit;

                    try
                    {
                        // Zeroes every bin listed in the XML file; errors here are swallowed, so
                        // the completion still reports usLastError.
                        List<CashUnit> updateCounts = new List<CashUnit>();
                        foreach (CashUnit cu in ReadConfigFile())
                        {
                            CashUnit newCu = (CashUnit)cu.Clone();
                            newCu.Count = 0;
                            updateCounts.Add(newCu);
                        }

                        AdjustCashCounts(updateCounts.ToArray());
                    }
                    catch (Exception)
                    {

                    }
                }

                // Reported with usLastError from VerifyControllerConnected: success, or the reason
                // the unit was not emptied.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit,
                        this.usLastError, blAsync));
            }
            catch (Exception ex)
            {
                this.usLastError = ErrorCodes.ErrorCannotClear;
                this.strLastError = ex.Message;

                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit,
                        this.usLastError, blAsync));
            }
        }

        protected override void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            if (blAsync)
            {
                new Thread(new ThreadStart(
                    delegate
                    {
                        this.ExecuteEmptyUnit(cashUnits, blAsync);
                    }
                    )).Start();
            }
            else
            {
                this.ExecuteEmptyUnit(cashUnits, blAsync);
            }
        }

        public void ExecuteEmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected(false))
                {
                    this.executingCommand = CommandType.EmptyUnit;

                    List<CashUnit> updateCounts = new List<CashUnit>();
                    CashUnit[] scannedUnits = ReadConfigFile();
                    
                    // For each coin unit, the bin is found by value through binMap and its stored
                    // count is reduced by the unit's Count; e.g. stored 30 minus 10 writes 20,
                    // while a requested count equal to or above the stored one leaves that bin
                    // unwritten with its stored count.
                    foreach (CashUnit unit in cashUnits.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Coin)))
                    {
                        CashUnitPosition binPos;
                        if (binMap.TryGetValue(unit.Currency.Denomination, out binPos) && scannedUnits.Where(s => s.Position == binPos).Count() != 0)
                        {
                            CashUnit scanned = scannedUnits.Where(s => s.Position == binPos).First();
                            if (scanned.Count > unit.Count)
                            {
                                // The written unit carries only Number, Position and Count;
                                // AdjustCashCounts reads Position and Count.
                                updateCounts.Add(new CashUnit() 
                                    { 
                                        Number = unit.Number, 
                                        Position = scanned.Position,
                                        Count = scanned.Count - unit.Count 
                                    });
                            }
                        }
                    }

                    AdjustCashCounts(updateCounts.ToArray());
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit,
                        this.usLastError, blAsync));
            }
            catch (Exception ex)
            {
                this.usLastError = ErrorCodes.ErrorCannotClear;
                this.strLastError = ex.Message;

                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit,
                        this.usLastError, blAsync));
            }
        }

        #endregion DeviceControllerCCTalkBase overrides
    }
}
