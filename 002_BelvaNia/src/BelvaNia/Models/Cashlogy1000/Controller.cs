/*
 * Drives one coin changer through the POS for .NET CashChanger API and maps the program's generic
 * commands onto it. Init finds the OPOS service object whose name is built from the configured
 * currency. Callers then ask CanExecuteCommand and, if it allows, call ExecuteCommand, which
 * dispatches to the connect, state, cash-unit, accept, dispense, empty, cancel and firmware
 * methods. Results and failures go back mostly through the base class events, with usLastError
 * holding the code of the last verify or failure. Accepting coins is a session: one AcceptCash
 * begins the deposit, the DataEvent handler turns running counts into per-coin events, and a
 * one-shot timer, a finishing AcceptCash, a rollback or a cancel closes it. executingCommand,
 * deposited, the timer and the two reset events are the state these threads share.
 */
using Microsoft.PointOfService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Management;
using System.Windows.Threading;
using System.Xml;
using System.Windows.Forms;

namespace BelvaNia.Models.Cashlogy1000
{
    /// <summary>
    /// Controller class for Cashlogy CI 1000 Coin Dispensor.
    /// Includes all methods to utilize device direct communication and commands.
    /// </summary>
    internal class Cashlogy1000Controller : DeviceControllerOPOSBase
    {
        /// <summary>
        /// OPOS service object name the device must have. Init builds it from a fixed prefix and
        /// the key of the configured currency, and also adds it to Init's error text.
        /// </summary>
        private string strDeviceName = string.Empty;
        /// <summary>
        /// Dispatcher of the thread that constructed the controller, captured before Init runs.
        /// </summary>
        protected Dispatcher disp;
        /// <summary>
        /// Settings instance held as object. Every read goes through dynamic, so Currency and
        /// ContinuousCashIn are bound at run time.
        /// </summary>
        protected object unitSettings;
        /// <summary>
        /// posDevice and coinChanger are the same device instance, seen as PosCommon and as
        /// CashChanger. Both stay null when no matching device was found, and VerifyController and
        /// VerifyControllerConnected report that as CouldNotExecute.
        /// </summary>
        private PosCommon posDevice;
        private CashChanger coinChanger;

        /// <summary>
        /// Maps a two-letter key to a three-letter currency code. Init searches it by value to turn
        /// the configured currency back into a key.
        /// </summary>
        protected Dictionary<string, string> listCodeCurrencyMap = new Dictionary<string, string>();
        /// <summary>
        /// Running per-denomination totals of the current deposit as last reported by the device,
        /// not per-event increments. AcceptCash starts it empty and the data handler replaces it on
        /// each event.
        /// </summary>
        private List<NoteDenominationAmount> deposited;
        // Event semaphore for events
        private ManualResetEvent eventCoinsDeposited = new ManualResetEvent(false);
        // Escape event caller thread semaphore
        private ManualResetEvent eventCancelling = new ManualResetEvent(false);
        // Escape handling event thread semaphore
        private ManualResetEvent eventTimerIdle = new ManualResetEvent(true);
        // Disable events while cancelling
        private bool blAcceptCashAsync = true;

        /// <summary>
        /// One-shot timer that closes a non-continuous deposit. It is null whenever no deposit is
        /// being timed, and StartAcceptCashTimer relies on that to avoid a second timer.
        /// </summary>
        private System.Threading.Timer timerAcceptCash;
        /// <summary>
        /// False until the first data event of a timed deposit; it chooses which timeout rule
        /// AcceptCashTimer applies.
        /// </summary>
        private bool blUpdated;
        /// <summary>
        /// True once FixDeposit was issued for the current deposit, so a finishing AcceptCash does
        /// not issue it again after the timer did.
        /// </summary>
        private bool blFixed;
        /// <summary>
        /// Time of the last data event or of the deposit start; the timer measures inactivity from
        /// here.
        /// </summary>
        private DateTime lastDepositedTime = DateTime.Now;

        /// <summary>
        /// Seconds allowed before the first coin arrives; also the delay of the timer's first tick.
        /// </summary>
        private const double ACCEPT_INIT_TIMEOUT_SECONDS = 30;
        /// <summary>
        /// Seconds without a new data event, after coins have arrived, before the deposit is
        /// closed.
        /// </summary>
        private const double ACCEPT_TIMEOUT_SECONDS = 5;

        public Cashlogy1000Controller()
        {
            disp = Dispatcher.CurrentDispatcher;
            // Init runs inside the constructor, so a failure to read settings or enumerate devices
            // throws from the constructor itself.
            Init(BelvaNia.SupportedModel.Cashlogy1000);
        }

        /// <summary>
        /// Loads settings, derives the expected service object name and creates the CashChanger
        /// instance. It does not call Open, Claim or enable; Connect does those.
        /// </summary>
        public override void Init(SupportedModel model)
        {
            // bExplorer and bDevices record how far discovery got, so the wrapped exception shows
            // whether the explorer existed and whether any OPOS device was listed.
            bool bExplorer = false;
            bool bDevices = false;

            try
            {
                // The map must be filled before the name lookup below. Dictionary.Add throws on a
                // key already present, so a second run on the same instance ends in the catch.
                InitializeCurrencyMaps();

                unitSettings = new Settings();
                dynamic settings = unitSettings;
                settings.Init(model);
                settings.ReadSettings();

                // Takes the key of the first map entry, in enumeration order, whose value equals
                // settings.Currency; for "USD" both US and EC match. With no match or a null
                // currency, FirstOrDefault returns the default pair whose Key is null, and
                // string.Format inserts nothing, leaving only the prefix.
                strDeviceName = string.Format("AzkoyenRCH8{0}", listCodeCurrencyMap.Where(c => c.Value.Equals((string)settings.Currency)).FirstOrDefault().Key);

                PosExplorer explorer = new PosExplorer();
                bExplorer = explorer != null;
                // Lists only devices with OPOS compatibility, so the changer must be registered as
                // an OPOS service object to be found.
                DeviceCollection deviceCollection = explorer.GetDevices(DeviceCompatibilities.Opos);
                bDevices = deviceCollection != null && deviceCollection.Count > 0;

                // Takes the first CashChanger whose service object name equals strDeviceName
                // exactly. If none matches, posDevice and coinChanger stay null and no exception
                // is raised here.
                foreach (DeviceInfo device in deviceCollection)
                {
                    if (device.Type.Equals("CashChanger") && device.ServiceObjectName.Equals(strDeviceName))
                    {
                        posDevice = (PosCommon)explorer.CreateInstance(device);
                        coinChanger = (CashChanger)posDevice;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Throws a new exception that carries the original message plus the currency, both
                // discovery flags and the device name. unitSettings is read again through dynamic
                // because the local settings variable is out of scope here.
                dynamic currentSettings = unitSettings;
                // Writes the literal text null when no currency is configured.
                string strCurrency = currentSettings.Currency != null ? (string)currentSettings.Currency : "null";
                throw new Exception(string.Format("{0} currency: {1} explorer: {2} devices: {3} name: {4}", ex.Message, strCurrency, bExplorer, bDevices, strDeviceName));
            }
        }
        #region IDeviceController Members

        /// <summary>
        /// Property to access the device type. ControllerDeviceType enumeration value.
        /// </summary>
        public override ControllerDeviceType DeviceType { get { return ControllerDeviceType.Coin; } }

        /// <summary>
        /// Handles the UPOS DataEvent from the changer while a deposit runs. It turns growth in
        /// DepositCounts into one NoteProcessed event per coin.
        /// </summary>
        private void coinChanger_DataEvent(object sender, DataEventArgs e)
        {
            // UPOS clears DataEventEnabled when it delivers a data event, so the flag is set again
            // first to keep receiving later deposits.
            coinChanger.DataEventEnabled = true;
            // Acts only during AcceptCash and only when that deposit was started with blAsync
            // true. Otherwise the event is ignored, and deposited, blUpdated and lastDepositedTime
            // stay unchanged.
            if (executingCommand.Equals(CommandType.AcceptCash) && blAcceptCashAsync)
            {
                // DepositCounts holds totals since BeginDeposit, with NominalValue in minor units.
                // For example, 50 becomes 0.50, and zero-count denominations are dropped.
                NoteDenominationAmount[] upToNow = coinChanger.DepositCounts
                    .Where(c => c.Count > 0)
                    .Select(c => new NoteDenominationAmount() { CashType = ControllerDeviceType.Coin, Currency = coinChanger.CurrencyCode, Denomination = ((double)c.NominalValue) / 100.0, Amount = (uint)c.Count })
                    .ToArray();

                List<NoteDenominationAmount> accepted = new List<NoteDenominationAmount>();
                foreach (NoteDenominationAmount nda in upToNow)
                {
                    // Looks up the previous total for the same currency and denomination. When the
                    // denomination is new, FirstOrDefault yields the default element.
                    NoteDenominationAmount knownNda = deposited.Where(d => d.Currency == nda.Currency && d.Denomination == nda.Denomination).FirstOrDefault();
                    // Only denominations whose total changed produce entries, and the difference
                    // is the number of coins added since the last event. Example: 0.20 was at 3
                    // and is now at 5, so Amount is 2.
                    if (knownNda.Amount != nda.Amount)
                    {
                        accepted.Add(new NoteDenominationAmount()
                        {
                            CashType = ControllerDeviceType.Coin,
                            Currency = nda.Currency,
                            Denomination = nda.Denomination,
                            Amount = nda.Amount - knownNda.Amount
                        });
                    }
                }
                // The new snapshot replaces the list, so the next event is compared against these
                // totals.
                deposited = upToNow.ToList();
                // blUpdated switches AcceptCashTimer from the 30-second start rule to the 5-second
                // inactivity rule, and the new timestamp restarts that window.
                blUpdated = true;
                lastDepositedTime = DateTime.Now;

                // Raises one event per coin, not per denomination. An Amount of 2 gives two
                // events, each with Category Genuine and the denomination narrowed to float.
                for (int i = 0; i < accepted.Count; i++)
                {
                    for (uint j = 0; j < accepted[i].Amount; j++)
                    {
                        InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note()
                        {
                            Currency = accepted[i].Currency,
                            Denomination = (float)accepted[i].Denomination,
                            Category = NoteCategory.Genuine,
                            CurrencyType = ControllerDeviceType.Coin
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Verifies if a command can be executed at the time of the call.
        /// </summary>
        /// <param name="cmdType">Type of command</param>
        /// <param name="eoa">Variable for error feedback</param>
        /// <param name="cmdArgs">Array which cointains the arguments for the commands that require them</param>
        /// <returns></returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, Object[] cmdArgs = null)
        {
            // Starts refused with no error object. Busy refusals build an error, but some refusals
            // return false with eoa null, such as a second deposit start or a firmware request for
            // another model.
            bool blExecute = false;
            ErrorOccurredEventArgs eoaValidation = null;
            // While connected, Connect is not listed in the switch and is therefore refused.
            if (IsConnected)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        {
                            // Disconnect and Reconnect need no command running; executingCommand
                            // None is the idle marker used throughout.
                            eoaValidation = (executingCommand != CommandType.None)
                                ? new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.DisconnectionError, Properties.Resources.CTRL_BUSY)
                                : null;
                            blExecute = eoaValidation == null;
                        }
                        break;
                    case CommandType.DispenseCash:
                        {
                            eoaValidation = (executingCommand != CommandType.None)
                                ? new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotDispenseCash, Properties.Resources.CTRL_BUSY)
                                : null;
                            blExecute = eoaValidation == null;
                        }
                        break;
                    case CommandType.AcceptCash:
                        {
                            // Allowed when nothing is running, or as the finishing call of a
                            // running deposit. Any other running command is reported as busy.
                            switch (executingCommand)
                            {
                                case CommandType.None:
                                    {
                                        // cmdArgs[0] is the finish flag and must be present; a
                                        // null array throws here.
                                        bool blFinishAccepting = ((bool)cmdArgs[0]);
                                        // Decides from the device's DepositStatus. With no
                                        // deposit, any call passes; a start is refused while the
                                        // status is Start, and a finish is refused when the status
                                        // is End. Example: status Start with finish true gives
                                        // true.
                                        blExecute = (coinChanger.DepositStatus == CashDepositStatus.None
                                            || (blFinishAccepting
                                                ? coinChanger.DepositStatus != CashDepositStatus.End
                                                : coinChanger.DepositStatus != CashDepositStatus.Start));
                                    }
                                    break;
                                case CommandType.AcceptCash:
                                    {
                                        // While a deposit runs, only the finishing call (true)
                                        // passes; a second start returns false with no error.
                                        blExecute = ((bool)cmdArgs[0]);
                                    }
                                    break;
                                default:
                                    eoaValidation = new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotAcceptCash, Properties.Resources.CTRL_BUSY);
                                    break;
                            }
                        }
                        break;
                    case CommandType.RollbackAcceptCash:
                        {
                            // Rollback needs a running deposit. Idle gives AcceptCashNotStarted
                            // with INVALID_STATE; another running command gives the same code with
                            // CTRL_BUSY.
                            switch (executingCommand)
                            {
                                case CommandType.None:
                                    {
                                        eoaValidation = new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.AcceptCashNotStarted, Properties.Resources.INVALID_STATE);
                                    }
                                    break;
                                case CommandType.AcceptCash:
                                    {
                                        blExecute = true;
                                    }
                                    break;
                                default:
                                    {
                                        eoaValidation = new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.AcceptCashNotStarted, Properties.Resources.CTRL_BUSY);
                                        break;
                                    }
                            }
                        }
                        break;
                    case CommandType.CancelLastCommand:
                        {
                            // Only a running deposit can be cancelled; otherwise the result is
                            // false with no error.
                            blExecute = executingCommand == CommandType.AcceptCash;
                        }
                        break;
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                        {
                            // These read-only queries are allowed even while another command runs.
                            blExecute = true;
                        }
                        break;
                    case CommandType.EmptyUnit:
                        {
                            eoaValidation = !executingCommand.Equals(CommandType.None)
                                ? new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotEmptyUnit, Properties.Resources.CTRL_BUSY)
                                : null;
                            blExecute = eoaValidation == null;
                        }
                        break;
                    case CommandType.RefillUnit:
                        {
                            eoaValidation = !executingCommand.Equals(CommandType.None)
                                ? new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotRefillUnit, Properties.Resources.CTRL_BUSY)
                                : null;
                            blExecute = eoaValidation == null;
                        }
                        break;
                    case CommandType.SetDeviceCashUnits:
                        {
                            eoaValidation = !executingCommand.Equals(CommandType.None)
                                ? new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotSetUnits, Properties.Resources.CTRL_BUSY)
                                : null;
                            blExecute = eoaValidation == null;
                        }
                        break;
                    case CommandType.UpdateFirmware:
                        {
                            // cmdArgs[0] must be this model and cmdArgs[1] the firmware file path.
                            // A busy controller or another model returns false with no error
                            // object.
                            if (executingCommand.Equals(CommandType.None) && (SupportedModel)cmdArgs[0] == SupportedModel.Cashlogy1000)
                            {
                                // A missing file is refused with FOLDER_EXIST_ERROR.
                                if (!File.Exists((string)cmdArgs[1]))
                                {
                                    eoaValidation = new ErrorOccurredEventArgs((UInt16)ControllerErrorCodes.CannotUpdateFirmware, Properties.Resources.FOLDER_EXIST_ERROR);
                                }
                                blExecute = eoaValidation == null;
                            }
                        }
                        break;
                }
            }
            else
            {
                // When disconnected, only Connect is allowed; every other command returns false
                // with eoa null.
                if (cmdType.Equals(CommandType.Connect)) blExecute = true;
            }
            // eoa is always overwritten, with null when nothing was refused with an error.
            eoa = eoaValidation;
            return blExecute;
        }

        /// <summary>
        /// Start the execution of a command.
        /// </summary>
        /// <param name="cmdType">Type of command</param>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <param name="cmdArgs">Array which cointains the arguments for the commands that require them</param>
        /// <returns>Resulting object from the execution of the executed command (Only for synchronous execution)</returns>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, Object[] cmdArgs = null)
        {
            // Does not call CanExecuteCommand. The casts below throw on missing or mistyped
            // cmdArgs, and those exceptions leave this method uncaught.
            object resultingObject = null;
            switch (cmdType)
            {
                case CommandType.Connect:
                    {
                        // Only Connect, Disconnect and Reconnect start a thread when blAsync is
                        // true. The other commands below run on the caller's thread and use
                        // blAsync only to shape their events and return values.
                        Connect(blAsync);
                    }
                    break;
                case CommandType.Disconnect:
                    {
                        Disconnect(blAsync);
                    }
                    break;
                case CommandType.Reconnect:
                    {
                        Reconnect(blAsync);
                    }
                    break;
                case CommandType.GetState:
                    {
                        resultingObject = GetDeviceState(blAsync);
                    }
                    break;
                case CommandType.GetDeviceCashUnits:
                    {
                        resultingObject = GetDeviceCashUnits(blAsync);
                    }
                    break;
                case CommandType.SetDeviceCashUnits:
                    {
                        SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    }
                    break;
                case CommandType.AcceptCash:
                    {
                        // cmdArgs[0] is the finish flag: false starts a deposit, true ends it and
                        // returns the accepted coins.
                        resultingObject = AcceptCash(((bool)cmdArgs[0]), blAsync);
                    }
                    break;
                case CommandType.RollbackAcceptCash:
                    {
                        RollbackAcceptCash(blAsync);
                    }
                    break;
                case CommandType.DispenseCash:
                    {
                        // The runtime type of cmdArgs[0] picks the overload. A string means
                        // currency, amount and auto-present flag; anything else is cast to a
                        // NoteDenominationAmount array followed by two flags.
                        if (cmdArgs[0].GetType().Equals(typeof(string)))
                        {
                            resultingObject = DispenseCash((string)cmdArgs[0], (double)cmdArgs[1], (bool)cmdArgs[2], blAsync);
                        }
                        else
                        {
                            resultingObject = DispenseCash(((NoteDenominationAmount[])cmdArgs[0]), (bool)cmdArgs[1], (bool)cmdArgs[2], blAsync);
                        }
                    }
                    break;
                case CommandType.EmptyUnit:
                    {
                        // With no arguments, every coin is emptied; a CashUnit array instead
                        // dispenses each listed denomination down to its Count.
                        if (cmdArgs == null || cmdArgs.Length == 0)
                        {
                            EmptyUnit(blAsync);
                        }
                        else
                        {
                            EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                        }
                    }
                    break;
                case CommandType.CancelLastCommand:
                    {
                        // Runs synchronously whatever blAsync says.
                        CancelLastCommand();
                    }
                    break;
                case CommandType.UpdateFirmware:
                    {
                        // Uses cmdArgs[1], the file path; cmdArgs[0] holds the model that
                        // CanExecuteCommand checked.
                        UpdateFirmware((string)cmdArgs[1]);
                    }
                    break;
            }
            // Null for commands that produce nothing, and for async calls of GetState and
            // DispenseCash.
            return resultingObject;
        }
        #endregion

        #region IControllerBase Members
        /// <summary>
        /// Property to access the status of the controller's connection.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                // Connected means a device instance exists and its state is not Closed, so an
                // opened but unclaimed device counts as connected.
                return coinChanger != null && coinChanger.State != ControlState.Closed;
            }
        }

        /// <summary>
        /// Establish connection with the controller.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override void Connect(bool blAsync = true)
        {
            if (blAsync)
            {
                // Runs on a new thread and returns at once; completion is reported only through
                // the CommandExecuted event.
                new Thread(() => { ExecuteConnect(blAsync); }).Start();
            }
            else
            {
                ExecuteConnect(blAsync);
            }
        }

        /// <summary>
        /// Close connection with the controller.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override void Disconnect(bool blAsync = true)
        {
            if (blAsync)
            {
                new Thread(() => { ExecuteDisconnect(blAsync); }).Start();
            }
            else
            {
                ExecuteDisconnect(blAsync);
            }
        }

        /// <summary>
        /// Reestablish connection with the controller after disconnecting.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override void Reconnect(bool blAsync = true)
        {
            if (blAsync)
            {
                new Thread(() => { ExecuteReconnect(blAsync); }).Start();
            }
            else
            {
                ExecuteReconnect(blAsync);
            }
        }

        /// <summary>
        /// Walks the UPOS lifecycle: Open, Claim, enable, unfreeze, then data events. Each step is
        /// guarded by the current state, so a device left half-connected continues from where it
        /// stopped.
        /// </summary>
        private void ExecuteConnect(bool blAsync)
        {
            try
            {
                // Open moves the control out of Closed; it is attempted only when VerifyController
                // passes.
                if (VerifyController() && coinChanger.State == ControlState.Closed)
                {
                    coinChanger.Open();
                }
                if (coinChanger.State == ControlState.Idle)
                {
                    // Claims exclusive use, waiting up to 1000 ms.
                    coinChanger.Claim(1000);
                }
                if (coinChanger.Claimed)
                {
                    coinChanger.DeviceEnabled = true;
                }
                if (coinChanger.FreezeEvents)
                {
                    coinChanger.FreezeEvents = false;
                }
                // Subscribes the deposit handler only if the device reports CapDepositDataEvent.
                // Without it, deposited stays empty and the timer keeps the 30-second rule.
                if (coinChanger.CapDepositDataEvent)
                {
                    coinChanger.DataEventEnabled = true;
                    // Adds the handler on each connect where the capability holds;
                    // ExecuteDisconnect removes it before closing.
                    coinChanger.DataEvent += new Microsoft.PointOfService.DataEventHandler(coinChanger_DataEvent);
                }
            }
            catch (Exception ex)
            {
                // An exception from any step becomes ConnectionError carrying the exception
                // message.
                usLastError = (UInt16)ControllerErrorCodes.ConnectionError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
            // Raised on success and on failure. usLastError is None after a passing
            // VerifyController with no exception.
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (UInt32)usLastError, blAsync));
        }

        private void ExecuteDisconnect(bool blAsync)
        {
            try
            {
                if (VerifyController() && coinChanger.State != ControlState.Closed)
                {
                    // The handler is removed before Close so no data event reaches it for a closed
                    // device. Removing with a new delegate works because delegates for the same
                    // method and target compare equal.
                    coinChanger.DataEvent -= new Microsoft.PointOfService.DataEventHandler(coinChanger_DataEvent);
                    coinChanger.Close();
                    // Pumps pending Windows messages on this thread before the completion event is
                    // raised.
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.DisconnectionError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (UInt32)usLastError, blAsync));
        }

        private void ExecuteReconnect(bool blAsync)
        {
            try
            {
                // Acts only on a device that is not Closed; a closed device stays closed and the
                // completion event still carries usLastError.
                if (VerifyController() && coinChanger.State != ControlState.Closed)
                {
                    // Cycles Close, then Open, Claim (1000 ms) and enable. It does not touch
                    // FreezeEvents, DataEventEnabled or the DataEvent subscription.
                    coinChanger.Close();
                    coinChanger.Open();
                    coinChanger.Claim(1000);
                    coinChanger.DeviceEnabled = true;
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.ReconnectionError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Reconnect, (UInt32)usLastError, blAsync));
        }
        #endregion

        /// <summary>
        /// Property which holds the value for the DeviceModel.
        /// </summary>
        public override SupportedModel SelectedModel
        {
            get
            {
                return BelvaNia.SupportedModel.Cashlogy1000;
            }
        }

        /// <summary>
        /// Method for retrieving a controllers current status.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <returns>Dynamic object which depends on the controller type</returns>
        protected override Object GetDeviceState(bool blAsync = true)
        {
            DeviceState result = new DeviceState();
            try
            {
                // If the device is missing, closed or busy, the verify raises its own error. The
                // event below still fires, with an empty DeviceState and that error code.
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.GetState;
                    // RetrieveStatistics returns the UPOS statistics XML; only the first ModelName
                    // element is read from it.
                    string statistics = coinChanger.RetrieveStatistics();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(statistics);

                    result.Status = new DeviceStatus();
                    // XmlNodeList returns null for a missing index, so statistics without
                    // ModelName end in the catch with CannotGetState.
                    result.Name = (string)xmlDoc.GetElementsByTagName("ModelName")[0].InnerText.ToString();
                    // CurrencyCashList.Coins lists coin values in minor units. Each becomes a
                    // Currency in the device currency code; for example, 200 becomes 2.0.
                    result.SupportedCurrencies = coinChanger.CurrencyCashList.Coins
                        .Select(c => new Currency(coinChanger.CurrencyCode, ((double)c) / 100.0, 0))
                        .ToArray();

                    xmlDoc = null;
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, result, (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotGetState;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (UInt32)usLastError, blAsync));
            }
            // Synchronous callers get the DeviceState; async callers get null and read the state
            // from the event.
            return blAsync ? null : (object)result;
        }

        /// <summary>
        /// Method for retrieving the current status for the cash units of a controller.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <returns>An array of type CashUnit containing the unit status</returns>
        protected override Object GetDeviceCashUnits(bool blAsync = true)
        {
            List<CashUnit> units = new List<CashUnit>();
            try
            {
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.GetDeviceCashUnits;
                    // Reads fresh counts from the device through ExtractCashUnits.
                    units = ExtractCashUnits();
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, units.ToArray(), (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotGetUnits;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, (UInt32)usLastError, blAsync));
            }

            // Unlike GetDeviceState, the array is returned whether or not blAsync is set, and it
            // is empty on failure.
            return units.ToArray();
        }

        /// <summary>
        /// Builds one unit per coin entry of ReadCashCounts, numbered from 1 in the order the
        /// device lists them.
        /// </summary>
        private List<CashUnit> ExtractCashUnits()
        {
            List<CashUnit> units = new List<CashUnit>();
            string strCurrency = coinChanger.CurrencyCode;
            CashCounts counts = coinChanger.ReadCashCounts();
            // Bill entries are skipped, so the numbering counts coins only.
            foreach (CashCount count in counts.Counts.ToList().Where(c => c.Type.Equals(CashCountType.Coin)))
            {
                UInt32 u32Number = (UInt32)(units.Count + 1);
                // Position is parsed from "Bin" plus the number, and Enum.Parse throws if
                // CashUnitPosition has no such member; the callers' catch blocks report that.
                // Example: the third coin entry gives Number 3, Position Bin3 and UnitID "Bin3".
                CashUnitPosition position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), string.Format("Bin{0}", u32Number));
                // Denomination is NominalValue divided by 100, so 50 becomes 0.5. Mode Recycle and
                // Status OK are fixed values, not read from the device.
                units.Add(new CashUnit()
                {
                    Number = u32Number,
                    CashUnitDeviceType = ControllerDeviceType.Coin,
                    Currency = new Currency(strCurrency, (double)count.NominalValue / 100, 0),
                    Count = (UInt32)count.Count,
                    Mode = CashUnitMode.Recycle,
                    Position = position,
                    Status = CashUnitStatus.OK,
                    UnitID = (position).ToString()
                });
            }
            return units;
        }

        /// <summary>
        /// Method for setting different values to a cash unit inside the controller.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <param name="cashUnits">Array of CashUnit type structs which contain the new data for the cash units</param>
        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.SetDeviceCashUnits;
                    List<CashCount> currentCounts = new List<CashCount>();
                    // Rebuilds the full count list, because AdjustCashCounts receives every coin
                    // and bill entry. Entries that were not requested keep their current counts.
                    CashCounts counts = coinChanger.ReadCashCounts();
                    foreach (CashCount count in counts.Counts.Where(c => c.Type.Equals(CashCountType.Coin)))
                    {
                        // Matches a requested unit by denomination only. With no match,
                        // FirstOrDefault gives a default unit whose Number is 0.
                        CashUnit unit = cashUnits.Where(u => u.Currency.Denomination.Equals(((double)count.NominalValue) / 100)).FirstOrDefault();
                        // Number 0 means not requested, so the device count is kept; otherwise the
                        // requested Count is used. Example: the device has 0.10 × 40 and the
                        // request for 0.10 has Count 50, so the result is 50.
                        int tmp = unit.Number == 0 ? count.Count : (int)unit.Count;
                        currentCounts.Add(new CashCount(CashCountType.Coin, count.NominalValue, tmp));
                    }
                    // Bill entries are passed back unchanged.
                    currentCounts.AddRange(counts.Counts.Where(c => c.Type.Equals(CashCountType.Bill)));
                    coinChanger.AdjustCashCounts(currentCounts.ToArray());
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotSetUnits;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (UInt32)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Sequence for Accepting cash in a device
        /// </summary>
        /// <param name="blFinishAccepting">True if the sequence is to be finalized</param>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override Object AcceptCash(bool blFinishAccepting = false, bool blAsync = true)
        {
            NoteDenominationAmount[] acceptedCoins = null;
            try
            {
                // Finishing, or starting again while a deposit runs, skips the busy check; a fresh
                // start needs the controller idle.
                if (VerifyControllerConnected(blFinishAccepting || executingCommand.Equals(CommandType.AcceptCash)))
                {
                    executingCommand = CommandType.AcceptCash;
                    if (blFinishAccepting)
                    {
                        // The timer stops first so it cannot close the same deposit while this
                        // call is ending it.
                        StopAcceptCashTimer();

                        try
                        {
                            // Without continuous cash-in, the deposit is fixed here unless the
                            // timer already did so. Exceptions from this step are ignored, so
                            // EndDeposit still runs.
                            if (!((dynamic)unitSettings).ContinuousCashIn && !blFixed)
                            {
                                blFixed = true;
                                coinChanger.FixDeposit();
                            }
                        }
                        catch
                        {
                        }

                        // NoChange keeps all deposited coins in the device.
                        coinChanger.EndDeposit(CashDepositAction.NoChange);

                        // The result is the last snapshot from the data handler, so it holds only
                        // what data events reported.
                        acceptedCoins = deposited.ToArray();
                        // Keeps the cash units whose currency code and denomination match an
                        // accepted coin, so the event shows the stock of the denominations that
                        // were used.
                        CashUnit[] units = ExtractCashUnits()
                            .Where(c => acceptedCoins.Where(a => (a.Currency == c.Currency.CurrencyCode && a.Denomination == c.Currency.Denomination)).Count() > 0)
                            .ToArray();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, units, acceptedCoins, (UInt32)usLastError, blAsync));
                    }
                    else
                    {
                        // Stored for the data handler, the timer and cancel, which run later and
                        // report with this flag.
                        blAcceptCashAsync = blAsync;

                        deposited = new List<NoteDenominationAmount>();
                        lastDepositedTime = DateTime.Now;

                        // Continuous cash-in gets no timer, so the deposit stays open until a
                        // finishing AcceptCash, a rollback or a cancel.
                        if (!((dynamic)unitSettings).ContinuousCashIn)
                            StartAcceptCashTimer();

                        blFixed = false;
                        // BeginDeposit is skipped while the device reports Busy.
                        if (coinChanger.State != ControlState.Busy)
                        {
                            coinChanger.BeginDeposit();
                        }
                    }
                }
                else
                {
                    // The verify already raised its own error; this second error repeats the code
                    // with an empty message.
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, string.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (UInt32)usLastError, blAsync));
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotAcceptCash;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (UInt32)usLastError, blAsync));
            }
            // Null when starting a deposit. On finish, it is the accepted coins, for both sync and
            // async calls.
            return acceptedCoins;
        }

        private void StartAcceptCashTimer()
        {
            // Does nothing if a timer already exists, so repeated starts keep the original
            // deadline.
            if (timerAcceptCash == null)
            {
                blUpdated = false;
                // One-shot timer: due after 30000 ms, and a period of -1 means no repeat.
                // blUpdated is cleared so the first tick applies the start rule.
                timerAcceptCash = new System.Threading.Timer(AcceptCashTimer, null, Convert.ToInt64(ACCEPT_INIT_TIMEOUT_SECONDS * 1000), -1);
            }
        }

        private void StopAcceptCashTimer()
        {
            // The null check makes repeated stops harmless, and setting the field to null lets the
            // next StartAcceptCashTimer create a fresh timer.
            if (timerAcceptCash != null)
            {
                timerAcceptCash.Change(0, 0);
                timerAcceptCash.Dispose();
                timerAcceptCash = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and decides whether the deposit has gone quiet; if so, it
        /// closes the deposit and reports it.
        /// </summary>
        private void AcceptCashTimer(object state)
        {
            // While CancelLastCommand is running, the tick returns without touching the deposit.
            if (eventCancelling.WaitOne(0)) return;
            // Marks a tick in progress; CancelLastCommand waits on eventTimerIdle until the Set at
            // the end of this method.
            eventTimerIdle.Reset();
            try
            {
                TimeSpan ts = DateTime.Now - lastDepositedTime;
                // No coin has arrived yet: the deposit closes only after more than 30 seconds
                // since its start, which is when the first tick arrives.
                if (!blUpdated)
                {
                    if (ts.TotalSeconds > ACCEPT_INIT_TIMEOUT_SECONDS)
                    {
                        if (coinChanger.State != ControlState.Busy)
                        {
                            blFixed = true;
                            coinChanger.FixDeposit();
                        }
                        StopAcceptCashTimer();
                        // Reports the deposit as ended with TimerTimeout and no coin data.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (UInt32)ControllerErrorCodes.TimerTimeout, blAcceptCashAsync));
                    }
                }
                else
                {
                    // Coins have arrived: the deposit closes once more than 5 seconds pass without
                    // a new data event. Example: with coins at 5 s, the first tick at 30 s sees 25
                    // s of quiet and closes. With coins at 28 s, ticks at 30 to 33 s re-arm, and
                    // the tick at 34 s sees 6 s and closes.
                    if (ts.TotalSeconds > ACCEPT_TIMEOUT_SECONDS)
                    {
                        // blFixed is set even when the device is busy and FixDeposit is skipped,
                        // so a later finishing AcceptCash does not fix the deposit either.
                        blFixed = true;
                        if (coinChanger.State != ControlState.Busy)
                        {
                            coinChanger.FixDeposit();
                        }
                        StopAcceptCashTimer();
                        // Hands over the snapshot and clears deposited, so a later finishing
                        // AcceptCash returns no coins for this deposit.
                        NoteDenominationAmount[] amounts = deposited.ToArray();
                        deposited.Clear();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, amounts, (UInt32)ControllerErrorCodes.None, (UInt32)usLastError, blAcceptCashAsync));
                    }
                    else
                    {
                        // Re-arms only if the timer was not stopped in the meantime, replacing it
                        // with a new one-shot timer due in 1000 ms; this gives one-second polling.
                        if (timerAcceptCash != null)
                        {
                            timerAcceptCash = new System.Threading.Timer(AcceptCashTimer, null, (int)(1000), -1);
                        }
                    }
                }
            }
            catch { }
            // Set after the try so that a failing tick still releases a waiting CancelLastCommand;
            // exceptions inside the tick are discarded.
            eventTimerIdle.Set();
        }

        /// <summary>
        /// Sequence for Rollbacking the cash accepting operation.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override void RollbackAcceptCash(bool blAsync = true)
        {
            try
            {
                // Skips the busy check so it can end the running deposit.
                if (VerifyControllerConnected(true))
                {
                    executingCommand = CommandType.RollbackAcceptCash;
                    StopAcceptCashTimer();
                    // Repay returns the deposited coins. The timer was stopped just before, so it
                    // cannot fix or report this deposit afterwards.
                    coinChanger.EndDeposit(CashDepositAction.Repay);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                // Any failure here is reported as AcceptCashNotStarted.
                usLastError = (UInt16)ControllerErrorCodes.AcceptCashNotStarted;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (UInt32)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Sequence to dispense cash from the device. This method calculates the way to dispense the amount of cash entered numerically.
        /// </summary>
        /// <param name="strCurrency">The key value of the currency that wants to be dispensed.</param>
        /// <param name="dblAmount">The numeric value of the amount of cash that wants to be dispensed.</param>
        /// <param name="blAutoPresent">True if the cash needs to be auto dispensed to the exit of the device, false if it needs to wait a present command.</param>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override Object DispenseCash(string strCurrency, double dblAmount, bool blAutoPresent = true, bool blAsync = true)
        {
            List<CashUnit> units = new List<CashUnit>();
            try
            {
                if (VerifyControllerConnected())
                {
                    // Works in minor units after rounding: 1.35 becomes 135.
                    dblAmount = Math.Round(dblAmount * 100);
                    List<CashCount> currentCounts = new List<CashCount>();
                    CashCounts counts = coinChanger.ReadCashCounts();
                    // Greedy pass from the largest nominal value down, over coin entries that have
                    // stock; bills are filtered out after ordering.
                    foreach (CashCount count in counts.Counts.OrderByDescending(d => d.NominalValue).ToArray().Where(c => c.Type.Equals(CashCountType.Coin) && c.Count > 0))
                    {
                        // Integer division of the remaining minor units by the coin value gives
                        // how many coins fit, capped at the stock. Example: 135 with 100×1, 20×5
                        // and 5×3 takes 1×100, 1×20 and 3×5, leaving 0.
                        int iNoteAmount = (int)dblAmount / count.NominalValue;
                        if (iNoteAmount > 0)
                        {
                            if (iNoteAmount > count.Count)
                            {
                                iNoteAmount = count.Count;
                            }
                            currentCounts.Add(new CashCount(CashCountType.Coin, count.NominalValue, iNoteAmount));
                            dblAmount -= (iNoteAmount * count.NominalValue);
                        }

                        if (dblAmount == 0) break;
                    }

                    // A nonzero remainder means the stock cannot make the amount. An error is
                    // raised and nothing is dispensed, but the CommandExecuted event below still
                    // fires with that code.
                    if (dblAmount != 0)
                    {
                        usLastError = (UInt16)ControllerErrorCodes.CannotDispenseAmount;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT));
                    }
                    else
                    {
                        // executingCommand is set only once a complete breakdown was found.
                        executingCommand = CommandType.DispenseCash;
                        coinChanger.DispenseCash(currentCounts.ToArray());
                    }
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, units.ToArray(), (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotDispenseCash;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (UInt32)usLastError, blAsync));
            }
            return blAsync ? null : units.ToArray();
        }

        /// <summary>
        /// Sequence to dispense cash from the device. This method calculates the way to dispense the amount of cash entered with a struct array.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <param name="ndaNotes">An struct array of the banknotes containing the value and amount of each note to be dispensed.</param>
        /// <param name="blByAmount">True if dispense method is by amount of banknotes, false if it is by amount of money </param>
        /// <param name="blPresentAll">True if the cash needs to be auto dispensed to the exit of the device, one note at a time until the required amount is completed, false if it needs to wait a present command.</param>

        protected override Object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = true, bool blPresentAll = true, bool blAsync = true)
        {
            List<CashUnit> units = new List<CashUnit>();
            try
            {
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.DispenseCash;
                    // Each entry becomes a coin count with the denomination in minor units,
                    // truncated by the int cast; 0.5 × 4 becomes value 50 with count 4.
                    CashCount[] cashUnitsDenDisp = ndaNotes
                        .Select(n => new CashCount(CashCountType.Coin, (int)(n.Denomination * 100), (int)n.Amount))
                        .ToArray();
                    coinChanger.DispenseCash(cashUnitsDenDisp);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, units.ToArray(), (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotDispenseCash;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (UInt32)usLastError, blAsync));
            }
            return blAsync ? null : units.ToArray();
        }

        /// <summary>
        /// Sequence to empty all the cash from the device.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            try
            {
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.EmptyUnit;
                    // Dispenses every coin entry at its full current count; bills stay in place.
                    CashCount[] cRes = coinChanger.ReadCashCounts().Counts;
                    CashCount[] counts = cRes.Where(c => c.Type.Equals(CashCountType.Coin)).ToArray();
                    coinChanger.DispenseCash(counts);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotEmptyUnit;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (UInt32)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Sequence to empty a cash unit from the device filling difference with another cash unit.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <param name="cashUnits">Array of cash units containing the cash units and count to achieve.</param>
        protected override void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected())
                {
                    executingCommand = CommandType.EmptyUnit;
                    List<CashCount> dispensing = new List<CashCount>();
                    CashCount[] counts = coinChanger.ReadCashCounts().Counts;
                    // Denominations present on the device, in the same units as CashUnit
                    // denominations.
                    List<double> currentNotesDenominations = counts.Where(c => c.Type.Equals(CashCountType.Coin)).Select(c => ((double)c.NominalValue / 100)).ToList();
                    // Only coin units are considered, and a unit whose denomination the device
                    // does not list is skipped.
                    foreach (CashUnit unit in cashUnits.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Coin)))
                    {
                        if (currentNotesDenominations.Contains(unit.Currency.Denomination))
                        {
                            // Dispenses the current count minus the target Count for that
                            // denomination. Example: the device has 0.20 × 30 and the target Count
                            // is 10, so 20 coins go out.
                            dispensing.Add(new CashCount(CashCountType.Coin, (int)(unit.Currency.Denomination * 100), (int)(counts.Where(s => s.NominalValue == (int)(unit.Currency.Denomination * 100)).Sum(s => s.Count) - unit.Count)));
                        }
                    }
                    // DispenseCash is not called when no unit matched.
                    if (dispensing.Count > 0)
                    {
                        coinChanger.DispenseCash(dispensing.ToArray());
                    }
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (UInt32)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotEmptyUnit;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (UInt32)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Sequence to cancel the current command execution.
        /// </summary>
        protected override void CancelLastCommand()
        {
            try
            {
                // Blocks new timer ticks, then waits for any tick already running, so the two
                // never close the deposit at the same time.
                eventCancelling.Set();
                eventTimerIdle.WaitOne();
                // Tests executingCommand against AcceptCash with a bitwise AND, not with equality.
                if (((int)executingCommand & (int)CommandType.AcceptCash) > 0)
                {
                    StopAcceptCashTimer();

                    if (coinChanger != null && coinChanger.State != ControlState.Closed)
                    {
                        // The deposit is fixed but not ended; EndDeposit is called only by a
                        // finishing AcceptCash or by rollback.
                        coinChanger.FixDeposit();
                    }
                    // Reports the deposit first, with the coins counted so far and its own async
                    // flag. Then it reports the cancel itself with code Cancelled, always flagged
                    // async.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, deposited.ToArray(), (UInt32)ControllerErrorCodes.None, (UInt32)usLastError, blAcceptCashAsync));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (UInt32)ControllerErrorCodes.Cancelled, true));
                }
                else
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (UInt32)usLastError, true));
                }
                // Reset on both paths so later timer ticks run again.
                eventCancelling.Reset();
            }
            catch (Exception ex)
            {
                eventCancelling.Reset();
                usLastError = (UInt16)ControllerErrorCodes.CannotCancel;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                // A failed cancel is reported as an AcceptCash event carrying CannotCancel.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (UInt32)usLastError, blAcceptCashAsync));
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and always reports with async false. It needs
        /// the controller connected and idle.
        /// </summary>
        protected override void UpdateFirmware(string strFirmwareFile)
        {
            try
            {
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.UpdateFirmware;
                    // The CashChanger's UpdateFirmware receives the file path.
                    coinChanger.UpdateFirmware(strFirmwareFile);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (UInt32)usLastError, false));
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)ControllerErrorCodes.CannotUpdateFirmware;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (UInt32)usLastError, false));
            }
        }

        /// <summary>
        /// Method for retrieving the Input/Output sensor readings.
        /// </summary>
        /// <param name="blAsync">True if the command has to be executed asynchronously, false otherwise</param>
        /// <returns></returns>
        protected override Object GetIOPortReading(bool blAsync = true)
        {
            // Always null; no IO reading is made for this device.
            return null;
        }

        /// <summary>
        /// Pre-check for the connection commands: the device must exist and nothing may be running;
        /// the open state is not checked. On success it sets usLastError to None, which the later
        /// completion event then reports.
        /// </summary>
        private bool VerifyController()
        {
            bool blRes = false;
            if (coinChanger == null)
            {
                usLastError = (UInt16)ControllerErrorCodes.CouldNotExecute;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.NO_CONTROL_ERROR));
            }
            else if (!executingCommand.Equals(CommandType.None))
            {
                usLastError = (UInt16)ControllerErrorCodes.Busy;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CTRL_BUSY));
            }
            else
            {
                usLastError = (UInt16)ControllerErrorCodes.None;
                blRes = true;
            }
            return blRes;
        }

        /// <summary>
        /// Same checks as VerifyController plus a Closed test. blSkipTask lets the deposit finish
        /// and rollback through while AcceptCash runs. Each failure raises its own error event and
        /// leaves its code in usLastError.
        /// </summary>
        private bool VerifyControllerConnected(bool blSkipTask = false)
        {
            bool blRes = false;
            if (coinChanger == null)
            {
                usLastError = (UInt16)ControllerErrorCodes.CouldNotExecute;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.NO_CONTROL_ERROR));
            }
            else if (coinChanger.State == ControlState.Closed)
            {
                usLastError = (UInt16)ControllerErrorCodes.ConnectionError;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.NO_CONNECTION_ERROR));
            }
            else if (!blSkipTask && !executingCommand.Equals(CommandType.None))
            {
                usLastError = (UInt16)ControllerErrorCodes.Busy;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CTRL_BUSY));
            }
            else
            {
                usLastError = (UInt16)ControllerErrorCodes.None;
                blRes = true;
            }
            return blRes;
        }

        /// <summary>
        /// Several keys share one currency (EUR, AUD, DKK, USD, NZD), so the reverse lookup in Init
        /// depends on which matching key is enumerated first.
        /// </summary>
        protected void InitializeCurrencyMaps()
        {
            listCodeCurrencyMap.Add("EU", "EUR");
            listCodeCurrencyMap.Add("US", "USD");
            listCodeCurrencyMap.Add("NO", "NOK");
            listCodeCurrencyMap.Add("CA", "CAD");
            listCodeCurrencyMap.Add("GB", "GBP");
            listCodeCurrencyMap.Add("AR", "ARS");
            listCodeCurrencyMap.Add("AU", "AUD");
            listCodeCurrencyMap.Add("CL", "CLP");
            listCodeCurrencyMap.Add("CN", "CNY");
            listCodeCurrencyMap.Add("CX", "AUD");
            listCodeCurrencyMap.Add("CC", "AUD");
            listCodeCurrencyMap.Add("CO", "COP");
            listCodeCurrencyMap.Add("CK", "NZD");
            listCodeCurrencyMap.Add("CR", "CRC");
            listCodeCurrencyMap.Add("CZ", "CZK");
            listCodeCurrencyMap.Add("DK", "DKK");
            listCodeCurrencyMap.Add("EC", "USD");
            listCodeCurrencyMap.Add("EG", "EGP");
            listCodeCurrencyMap.Add("FO", "DKK");
            listCodeCurrencyMap.Add("FJ", "FJD");
            listCodeCurrencyMap.Add("FI", "EUR");
            listCodeCurrencyMap.Add("FR", "EUR");
            listCodeCurrencyMap.Add("GF", "EUR");
            listCodeCurrencyMap.Add("PF", "XPF");
            listCodeCurrencyMap.Add("TF", "EUR");
            listCodeCurrencyMap.Add("DE", "EUR");
            listCodeCurrencyMap.Add("GR", "EUR");
            listCodeCurrencyMap.Add("GL", "DKK");
            listCodeCurrencyMap.Add("HN", "HNL");
            listCodeCurrencyMap.Add("HK", "HKD");
            listCodeCurrencyMap.Add("IS", "ISK");
            listCodeCurrencyMap.Add("IN", "INR");
            listCodeCurrencyMap.Add("IR", "IRR");
            listCodeCurrencyMap.Add("IQ", "IQD");
            listCodeCurrencyMap.Add("IL", "ILS");
            listCodeCurrencyMap.Add("JM", "JMD");
            listCodeCurrencyMap.Add("JP", "JPY");
            listCodeCurrencyMap.Add("KZ", "KZT");
            listCodeCurrencyMap.Add("KR", "KRW");
            listCodeCurrencyMap.Add("MK", "MKD");
            listCodeCurrencyMap.Add("MX", "MXN");
            listCodeCurrencyMap.Add("MD", "MDL");
            listCodeCurrencyMap.Add("NZ", "NZD");
            listCodeCurrencyMap.Add("PE", "PEN");
            listCodeCurrencyMap.Add("PL", "PLN");
            listCodeCurrencyMap.Add("RU", "RUB");
            listCodeCurrencyMap.Add("RS", "CSD");
            listCodeCurrencyMap.Add("SG", "SGD");
            listCodeCurrencyMap.Add("SE", "SEK");
            listCodeCurrencyMap.Add("CH", "CHF");
            listCodeCurrencyMap.Add("TW", "TWD");
            listCodeCurrencyMap.Add("UA", "UAH");
        }
    }
}
