/*
 * Drives a CX25 coin dispenser through its ActiveX control and exposes it through the generic
 * controller command interface. CanExecuteCommand decides whether a command may run now.
 * ExecuteCommand routes it to a wrapper that either starts a new thread or runs the matching
 * Execute method inline. The Execute methods report through the ErrorOccurred and CommandExecuted
 * events and the shared usLastError and strLastError fields. Connection state lives in the
 * control's Tag (1 disconnected, 2 connected), and executingCommand marks the command in progress.
 * Coin counts come from an XML configuration file that is read before and rewritten after each
 * dispense or empty; the device supplies bin denominations, column history and machine status.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AxCX25Lib;
using Microsoft.PointOfService;
using Errors = System.Collections.Generic.Dictionary<short, System.Collections.Generic.List<string>>;

#endregion

namespace BelvaNia.Models.CX25
{
    /// <summary>
    /// Controller for the CX25 device. It also acts as the window that hosts the ActiveX control,
    /// since AttachOPOSController adds the control to this object's own Controls collection and
    /// sets its client size and name.
    /// </summary>
    internal class CX25Controller : DeviceControllerOPOSBase
    {
        #region Constructor and Class Variables
        //CX25
        AxCX25 axCX25;
        /// <summary>
        /// Dispatcher of the thread that created the controller, captured once in the constructor.
        /// </summary>
        private System.Windows.Threading.Dispatcher disp;
        /// <summary>
        /// Currency code stamped on every cash unit built in this class. It starts from the
        /// configuration file and is replaced by SetCurrencyConfiguration when new units are set.
        /// </summary>
        private string strCurrencyCode = string.Empty;
        /// <summary>
        /// Fifteen-second limit that WaitDispenseDone waits for the device busy bit to clear; the
        /// window restarts whenever a new non-zero status arrives.
        /// </summary>
        private TimeSpan MAX_DISPENSE_TIMEOUT = new TimeSpan(0, 0, 15);
        /// <summary>
        /// Created by StartLogger on connect or reconnect and disposed on disconnect or
        /// finalization; WriteLog does nothing while it is null.
        /// </summary>
        private Logger logger;
        /// <summary>
        /// Whole hours between UTC and local time, e.g. 5 on a machine at UTC-5 and -2 at UTC+2.
        /// WriteLog adds it to device timestamps. Only the Hours part is taken, so the minutes of a
        /// half-hour offset are dropped.
        /// </summary>
        private int iHoursCorrection;

        /// <summary>
        /// Constructor
        /// </summary>
        public CX25Controller()
        {
            disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            iHoursCorrection = (DateTime.UtcNow - DateTime.Now).Hours;
            // Init does nothing for this model. AttachOPOSController then creates the control with
            // Tag 1, so IsConnected stays false until a Connect succeeds.
            Init(SupportedModel.CX25);
            AttachOPOSController();
            // The currency is loaded once here. Units built later by ExtractDeviceCashUnits,
            // CalculateRollback and ToUnitCurrency use this value until SetCurrencyConfiguration
            // replaces it.
            strCurrencyCode = ReadCurrencyConfiguration();
        }
        #region Get Currency Code
        /// <summary>
        /// Reads the Currency element from CX25Configuration.xml in the common application data
        /// folder. Any exception, from a missing folder to malformed XML, is swallowed and leaves
        /// the USD default, so construction does not fail on configuration.
        /// </summary>
        private string ReadCurrencyConfiguration()
        {
            string strLocalCurrencyCode = "USD";
            try
            {
                // Same file path as SetCurrencyConfiguration, AdjustCashCounts and ReadConfigFile
                // use; this one file holds both the currency and the per-bin coin counts.
                FileInfo xmlFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CX25Configuration.xml"));
                if (xmlFile.Exists)
                {
                    // CloseInput makes reader.Close release the file stream as well, so the file
                    // is free for the save done by the writer methods.
                    XmlReader reader = XmlReader.Create(xmlFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xmlDoc = new XmlDocument();

                    // read current configuration file
                    xmlDoc.Load(reader);
                    reader.Close();

                    // set expected configuration file data
                    XmlNodeList xmlList = xmlDoc.GetElementsByTagName("Currency");
                    // Zero or several Currency elements count as no setting. For exactly one
                    // element its text is taken as-is, with no trimming or validation.
                    if (xmlList != null && xmlList.Count == 1)
                    {
                        strLocalCurrencyCode = xmlList[0].InnerText;
                    }

                }
            }
            catch
            {
            }
            return strLocalCurrencyCode;
        }
        #endregion Get Currency Code
        /// <summary>
        /// Takes the currency of the first unit with a non-blank code and writes it into the
        /// device/Currency node. When units carry several currencies, only the first distinct one
        /// in array order is kept. When none has a code, the current value is still written back.
        /// </summary>
        private void SetCurrencyConfiguration(CashUnit[] cashUnits)
        {
            try
            {
                if (cashUnits.Where(c => !string.IsNullOrWhiteSpace(c.Currency.CurrencyCode)).Count() > 0)
                {
                    strCurrencyCode = cashUnits.Where(c => !string.IsNullOrWhiteSpace(c.Currency.CurrencyCode)).Select(c => c.Currency.CurrencyCode).Distinct().ElementAt(0);
                }

                FileInfo xmlFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CX25Configuration.xml"));
                if (xmlFile.Exists)
                {
                    XmlReader reader = XmlReader.Create(xmlFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xmlDoc = new XmlDocument();

                    // read current configuration file
                    xmlDoc.Load(reader);
                    reader.Close();

                    // set expected configuration file data
                    xmlDoc.SelectSingleNode("device").SelectSingleNode("Currency").InnerText = strCurrencyCode;
                    xmlDoc.Save(xmlFile.FullName);
                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// Finalizer releases the logger when Disconnect never ran.
        /// </summary>
        ~CX25Controller()
        {
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }
        /// <summary>
        /// Builds the ActiveX host control in designer style, restoring its saved state from the
        /// DeviceControllerBase resources, and places it on this controller's surface.
        /// </summary>
        private void AttachOPOSController()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceControllerBase));
            this.axCX25 = new AxCX25Lib.AxCX25();
            ((System.ComponentModel.ISupportInitialize)(this.axCX25)).BeginInit();
            this.SuspendLayout();
            // 
            // axCX25
            // 
            this.axCX25.Enabled = true;
            this.axCX25.Location = new System.Drawing.Point(23, 200);
            this.axCX25.Name = "axCX25";
            // The saved control state is looked up in the resources of DeviceControllerBase, not
            // of this class, under the key axCX25.OcxState64.
            this.axCX25.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axCX25.OcxState64")));
            this.axCX25.Size = new System.Drawing.Size(100, 50);
            this.axCX25.TabIndex = 0;
            // Tag 1 marks the control as disconnected. IsConnected and ExecuteConnect both test
            // for this value, and a successful connect moves it to 2.
            this.axCX25.Tag = 1;
            // 
            // DeviceControllerBase
            // 
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.axCX25);
            this.Name = "DeviceControllerBase";
            ((System.ComponentModel.ISupportInitialize)(this.axCX25)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        #region DeviceController virtual methods and properties

        /// <summary>
        /// Device Type
        /// </summary>
        public override ControllerDeviceType DeviceType
        {
            get { return ControllerDeviceType.Coin; }
        }

        /// <summary>
        /// XFS event received handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void coinDispenser_StatusUpdateEvent(object sender, StatusUpdateEventArgs e)
        {
            // Maps status codes 1 to 7 onto EventType values. Any other code leaves
            // EventType.None, but the unit event is still raised with freshly read cash units.
            EventType evType = EventType.None;
            switch (e.Status)
            {
                case 1:
                    evType = EventType.UndeliverableMessage;
                    break;
                case 2:
                    evType = EventType.SoftwareError;
                    break;
                case 3:
                    evType = EventType.HardwareError;
                    break;
                case 4:
                    evType = EventType.StartDispense;
                    break;
                case 5:
                    evType = EventType.CashUnitThreshold;
                    break;
                case 6:
                    evType = EventType.CountsChanged;
                    break;
                case 7:
                    evType = EventType.CashUnitError;
                    break;
            }

            // since counts changed will mostly not change affectively, send event to client to tell him to get latest counts
            InvokeUnitEvent(new UnitEventArgs(EventClass.System, evType, ExtractDeviceCashUnits().ToArray()));
        }

        /// <summary>
        /// Checks the capability of the device to handle requested command
        /// </summary>
        /// <param name="cmdType">CommandType</param>
        /// <param name="eoa">Set if unable to execute command</param>
        /// <param name="cmdArgs">Command specific arguments</param>
        /// <returns></returns>
        public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
        {
            // Returns whether cmdType may run now and puts the reason for a refusal into eoa. eoa
            // can stay null while the result is false, e.g. Connect on an already connected device
            // or a coin command without coins.
            bool blCan = false;
            ErrorOccurredEventArgs eoaError = null;

            // Disconnect, Reconnect and ResetUnit are judged even when disconnected. Every other
            // command needs IsConnected, except Connect, which is handled in the branch below.
            if (IsConnected || cmdType == CommandType.Disconnect || cmdType == CommandType.Reconnect || cmdType == CommandType.ResetUnit)
            {
                switch (cmdType)
                {
                    case CommandType.Disconnect:
                    case CommandType.Reconnect:
                        // A command counts as in progress whenever executingCommand is not None.
                        // For these commands, that busy state is the only check.
                        eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.DisconnectError, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);
                        blCan = (eoaError == null);
                        break;
                    case CommandType.DispenseCash:
                        {
                            // check CoinError and if executingCommand is None
                            blCan = Utilities.HasCoins(cmdArgs);
                            // The command is refused without an error when
                            // Utilities.HasCoins(cmdArgs) is false.
                            if (blCan)
                            {
                                eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.DispenseInvalidState, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);

                                if (eoaError == null)
                                {
                                    // cmdArgs[2] must be a boxed bool. Units with no coins or a
                                    // non-OK status are always left out; when the flag is true,
                                    // units whose capacity is Empty are left out as well.
                                    bool blExcludeLowAndEmpty = (bool)cmdArgs[2];
                                    // Reads the units synchronously through the full
                                    // GetDeviceCashUnits path. That path waits for any dispense in
                                    // progress, refreshes the Tag, applies the low-coin flags and
                                    // raises its own CommandExecuted event.
                                    var cashUnits = (CashUnit[])GetDeviceCashUnits(false);
                                    var CurrentDispCashUnits =
                                        cashUnits.Where(g => (g.Count != 0 && g.Status == CashUnitStatus.OK) &&
                                        (blExcludeLowAndEmpty ? g.Capacity != CashUnitCapacityStatus.Empty : true)).ToList();
                                    // Denomination request: for each coin entry, the coins of
                                    // matching currency and denomination across usable units must
                                    // cover Amount. Example: asking for 6 of 0.25 when two 0.25
                                    // units hold 4 and 1 coins fails with ImpossibleToDispense.
                                    if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                                    {
                                        foreach (NoteDenominationAmount nda in ((NoteDenominationAmount[])cmdArgs[0]).Where(s => s.CashType == ControllerDeviceType.Coin))
                                        {
                                            if (CurrentDispCashUnits.Where(g => (g.Currency.CurrencyCode.Equals(nda.Currency) && g.Currency.Denomination.Equals(nda.Denomination))
                                            ).Sum(g => g.Count) < nda.Amount)
                                            {
                                                eoaError = new ErrorOccurredEventArgs((ushort)DeviceError.ImpossibleToDispense, Properties.Resources.CANOT_DISPENSE_AMOUNT);
                                                // Stops at the first denomination that falls short,
                                                // since one error is enough to refuse.
                                                break;
                                            }
                                        }
                                    }
                                    else if (cmdArgs[0].GetType().Equals(typeof(string)))
                                    {
                                        // check if amount has a decimal place
                                        blCan = ((double)cmdArgs[1] - (int)(double)cmdArgs[1]) != 0; //if true, decimal place
                                        // blCan now holds whether the amount has a fractional
                                        // part, e.g. 2.35 gives true and 3.0 gives false. With the
                                        // exclude flag set, any unit outside the usable set
                                        // refuses the amount outright.
                                        if (blExcludeLowAndEmpty && CurrentDispCashUnits.Count != cashUnits.Count())
                                        {
                                            eoaError = new ErrorOccurredEventArgs((ushort)DeviceError.ImpossibleToDispense, Properties.Resources.CANOT_DISPENSE_AMOUNT);
                                        }
                                    }
                                }
                            }
                            // For DispenseCash both tests must hold: the argument test above and
                            // no error recorded.
                            blCan = blCan && (eoaError == null);
                            break;
                        }
                    // Read-only queries are allowed whenever connected, even while another command
                    // is marked in progress.
                    case CommandType.GetState:
                    case CommandType.GetDeviceCashUnits:
                    case CommandType.GetIOPort:
                        //check nothing
                        blCan = true;
                        break;
                    case CommandType.EmptyUnit:
                        // Emptying needs only an idle controller; the units to empty are not
                        // checked here.
                        eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.PurgeHardwareError, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);
                        blCan = (eoaError == null);
                        break;
                    case CommandType.ResetUnit:
                        // check if executingCommand is None
                        eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.ResetHardwareError, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);
                        blCan = (eoaError == null);
                        break;
                    // Setting cash units needs coin arguments and an idle controller.
                    case CommandType.SetDeviceCashUnits:
                        // check CoinError and if executingCommand is None
                        blCan = Utilities.HasCoins(cmdArgs);
                        if (blCan)
                        {
                            eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.SetCashUnitInfoError, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);
                        }
                        blCan = blCan && (eoaError == null);
                        break;
                    // These cases leave blCan false without an error: Connect while already
                    // connected, and commands ExecuteCommand answers as unsupported.
                    case CommandType.Connect:
                    case CommandType.AcceptCash:
                    case CommandType.RefillUnit:
                    case CommandType.CancelLastCommand:
                    case CommandType.SetAcceptedNotes:
                        break;
                    case CommandType.RollbackAcceptCash:
                        eoaError = executingCommand.Equals(CommandType.None) ? null : new ErrorOccurredEventArgs((ushort)DeviceError.ImpossibleToRollback, BelvaNia.Properties.Resources.CTRL_BUSY, SupportedModel.CX25);
                        blCan = (eoaError == null);
                        break;
                    // Firmware update requires an idle controller, cmdArgs[0] naming CX25 and
                    // cmdArgs[1] an existing file path. A request for another model or while busy
                    // gives false with no error.
                    case CommandType.UpdateFirmware:
                        if (executingCommand.Equals(CommandType.None) && (SupportedModel)cmdArgs[0] == SupportedModel.CX25)
                        {
                            // check file exists
                            if (!File.Exists(((string)cmdArgs[1])))
                            {
                                eoaError = new ErrorOccurredEventArgs((ushort)DeviceError.UpdateFirmwareHardwareError, BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR);
                            }
                            blCan = (eoaError == null);
                        }
                        break;
                }
            }
            else if (cmdType.Equals(CommandType.Connect))
            {
                // Connect is the only command allowed while disconnected with no further checks.
                blCan = true;
            }
            else if (!cmdType.Equals(CommandType.Disconnect))
            {
                // Every other command while disconnected fails with a no-connection error.
                eoaError = new ErrorOccurredEventArgs((ushort)DeviceError.DisconnectError, BelvaNia.Properties.Resources.NO_CONNECTION_ERROR);
            }

            eoa = eoaError;
            return blCan;
        }

        /// <summary>
        /// Executes the given command in a synchronous or asynchronous fashion based on parameter
        /// For DispenseCash method, cmdArgs represents NoteDenominationAmount and a bool for Auto Present
        /// For RollBackCash method, cmdArgs represents NoteDenominationAmount array
        /// For ResetUnit, cmdArgs represents resetOption
        /// <param name="cmdType">the CommandType</param>
        /// <param name="blAsync">Denote sync or async calling back. 
        /// If async, the CommandExecutedEvent is fired returning the command type and status
        /// If sync, each command may return a specific object when completed with no need to fire the event
        /// </param>
        /// <param name="cmdArgs"></param>
        /// <returns></returns>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            // Dispatches to the wrapper for cmdType. Only GetState, GetDeviceCashUnits and
            // DispenseCash return data, and only when run synchronously, because the async
            // wrappers return null at once.
            object objData = null;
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
                    objData = GetDeviceState(blAsync);
                    break;
                case CommandType.GetDeviceCashUnits:
                    objData = GetDeviceCashUnits(blAsync);
                    break;
                case CommandType.SetDeviceCashUnits:
                    SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.DispenseCash:
                    // A string first argument means an amount request with cmdArgs[1] as a boxed
                    // double. Otherwise cmdArgs[0] must be a NoteDenominationAmount array,
                    // dispensed by denomination.
                    if (cmdArgs[0].GetType().Equals(typeof(string)))
                    {
                        objData = DispenseCash((string)cmdArgs[0], (double)cmdArgs[1], true, blAsync);
                    }
                    else
                    {
                        objData = DispenseCash((NoteDenominationAmount[])cmdArgs[0], true, true, blAsync);
                    }
                    break;
                case CommandType.RollbackAcceptCash:
                    // Without coins, the rollback is reported as done with NoError and nothing
                    // moves.
                    if (Utilities.HasCoins(cmdArgs))
                    {
                        NoteDenominationAmount[] ndaNotes = null;
                        if (cmdArgs[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                        {
                            ndaNotes = (NoteDenominationAmount[])cmdArgs[0];
                        }
                        else if (cmdArgs[0].GetType().Equals(typeof(List<NoteDenominationAmount>)))
                        {
                            ndaNotes = ((List<NoteDenominationAmount>)cmdArgs[0]).ToArray();
                        }

                        // An array or a List is accepted. Any other type leaves ndaNotes null;
                        // when connected, ExecuteRollbackCash then ends in its catch and reports
                        // ImpossibleToRollback.
                        RollbackCash(ndaNotes, blAsync);
                    }
                    else
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)DeviceError.NoError, blAsync));
                    }
                    break;
                case CommandType.EmptyUnit:
                    // With no arguments every unit is emptied. Otherwise cmdArgs[0] lists units
                    // together with the counts to leave in them.
                    if (cmdArgs == null || cmdArgs.Length == 0)
                    {
                        EmptyUnit(blAsync);
                    }
                    else
                    {
                        EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                    }
                    break;
                case CommandType.ResetUnit:
                    // cmdArgs[0] must be a boxed ResetType.
                    ResetDevice((ResetType)cmdArgs[0], blAsync);
                    break;
                case CommandType.UpdateFirmware:
                    {
                        // Firmware update runs on the caller's thread whatever blAsync says. It
                        // takes the file path from cmdArgs[1], the same slot CanExecuteCommand
                        // checked.
                        UpdateFirmware((string)cmdArgs[1]);
                        break;
                    }
                case CommandType.AcceptCash:
                    // Accepting coins is not possible on this dispenser, so an invalid-state error
                    // is raised and the command is reported as unsupported.
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)DeviceError.InsertInvalidState, BelvaNia.Properties.Resources.INVALID_STATE, SupportedModel.CX25));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (uint)DeviceError.UnsupportedCommand, blAsync));
                    break;
                case CommandType.CancelLastCommand:
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)DeviceError.CanCancelInvalidState, BelvaNia.Properties.Resources.INVALID_STATE, SupportedModel.CX25));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (uint)DeviceError.UnsupportedCommand, blAsync));
                    break;
                // Every other command is answered as unsupported through the completion event
                // only.
                default:
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmdType, (uint)DeviceError.UnsupportedCommand, blAsync));
                    break;
            }
            return objData;
        }

        /// <summary>
        /// Gets whether it is connected or not
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                // Connected means the control exists and its Tag is not 1. Tag must hold a boxed
                // int, or the cast throws.
                return !(axCX25 == null || (int)(axCX25.Tag) == 1);
            }
        }

        #region Connect/Disconnect/Reconnect
        protected override void Connect(bool blAsync = true)
        {
            // Async runs ExecuteConnect on a new thread and returns at once, so completion arrives
            // only through CommandExecuted. Sync blocks the caller until the connection attempt
            // ends.
            if (blAsync)
            {
                new Thread(() => ExecuteConnect(blAsync)).Start();
            }
            else
            {
                ExecuteConnect(blAsync);
            }
        }

        protected override void Disconnect(bool blAsync = true)
        {
            // Same threading choice as Connect: a new thread per asynchronous call, inline for
            // synchronous ones.
            if (blAsync)
            {
                new Thread(() => ExecuteDisconnect(blAsync)).Start();
            }
            else
            {
                ExecuteDisconnect(blAsync);
            }
        }

        protected override void Reconnect(bool blAsync = true)
        {
            // Same threading choice as Connect and Disconnect.
            if (blAsync)
            {
                new Thread(() => ExecuteReconnect(blAsync)).Start();
            }
            else
            {
                ExecuteReconnect(blAsync);
            }
        }

        /// <summary>
        /// Opens communication when the controller is idle and marked disconnected. In other cases
        /// only the CommandExecuted event fires, carrying whatever usLastError VerifyController
        /// left, which is NoError for an idle controller that is already connected.
        /// </summary>
        private void ExecuteConnect(bool blAsync)
        {
            try
            {
                // The logger must exist before the first WriteLog. After a disconnect has disposed
                // it, a new one is created here.
                StartLogger();
                if (VerifyController() && (int)(axCX25.Tag) == 1)
                {
                    string strpConfiguration = string.Empty;

                    // Communication channel, protocol and port settings are set in this order
                    // before the Tag is raised.
                    axCX25.CommunicationChannel = false;
                    axCX25.SetProtocol(2);
                    axCX25.InitPortSettings(ref strpConfiguration);

                    // Tag 2 is set before the response check, and that check can lower it back to
                    // 1.
                    axCX25.Tag = 2;

                    WriteLog(axCX25.CommString);

                    // An empty canister ID together with an empty communication log counts as no
                    // response. If either one is non-empty, the connection is kept.
                    if (string.IsNullOrEmpty(axCX25.CanisterIDString) && string.IsNullOrEmpty(axCX25.CommString))
                    {
                        //as the device could potentially be alive even after the call, set the status and let the bg task correct it

                        axCX25.Tag = 1;
                        usLastError = (ushort)DeviceError.ConnectError;
                        strLastError = "CX25 Device not responding";
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                    }
                }
            }
            catch (Exception ex)
            {
                //if it fails, the control must be properly set for once again connecting
                //The state must be considered as disconnected
                axCX25.Tag = 1;
                usLastError = (ushort)DeviceError.ConnectError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
            // Raised on success and failure alike, with usLastError as the status.
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, usLastError, blAsync));
        }

        /// <summary>
        /// Only lowers the Tag to 1; nothing is sent to the device. When VerifyController fails
        /// because the controller is busy or the control is missing, the Tag stays as it was, but
        /// the logger is still disposed.
        /// </summary>
        private void ExecuteDisconnect(bool blAsync)
        {
            try
            {
                if (VerifyController() && (int)(axCX25.Tag) != 1)
                {
                    axCX25.Tag = 1;
                }
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.DisconnectError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
            }
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, usLastError, blAsync));
        }

        /// <summary>
        /// Same port setup as ExecuteConnect, but without the no-response check, so the device is
        /// marked connected as soon as setup returns. When the Tag is not 1, nothing is done and
        /// NoError is reported.
        /// </summary>
        private void ExecuteReconnect(bool blAsync)
        {
            try
            {
                StartLogger();
                if (VerifyController() && (int)(axCX25.Tag) == 1)
                {
                    string strpConfiguration = string.Empty;

                    axCX25.CommunicationChannel = false;
                    axCX25.SetProtocol(2);
                    axCX25.InitPortSettings(ref strpConfiguration);

                    axCX25.Tag = 2;

                    WriteLog(axCX25.CommString);
                }
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.ReconnectError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
            }
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Reconnect, usLastError, blAsync));
        }
        #endregion

        /// <summary>
        /// Gets the model represented by the controller
        /// </summary>
        public override SupportedModel SelectedModel
        {
            get { return SupportedModel.CX25; }
        }

        #region GetDeviceState
        /// <summary>
        /// Updates the DeviceState structure with latest state info from Device
        /// </summary>
        protected override object GetDeviceState(bool blAsync = true)
        {
            object objState = null;
            // New thread for async, with a null return; inline for sync, returning the built
            // DeviceState.
            if (blAsync)
            {
                new Thread(() => ExecuteGetDeviceState(blAsync)).Start();
            }
            else
            {
                objState = ExecuteGetDeviceState(blAsync);
            }
            return objState;
        }

        /// <summary>
        /// Builds a DeviceState for a responsive device, or a hardware-error state otherwise. The
        /// state travels in the CommandExecuted event and is returned only for a synchronous call.
        /// </summary>
        public object ExecuteGetDeviceState(bool blAsync = true)
        {

            DeviceState dsState = new DeviceState();

            try
            {
                // VerifyControllerConnected waits for any dispense to finish and refreshes the Tag
                // from the firmware ID before anything is read.
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.GetState;
                    dsState.Status = new DeviceStatus();
                    dsState.Name = "CX25 Coin Dispenser";

                    //get state
                    string strFWID = axCX25.FirmwareIDString;

                    // The last eight characters of the firmware ID are parsed as a date, and the
                    // rest, trimmed, becomes the version. An ID shorter than eight characters, or
                    // an unparsable tail, throws and ends as GetStatusFailed.
                    if (strFWID != string.Empty)
                        dsState.Versions = new VersionInfo[] { new VersionInfo { Name = "FW", Version = strFWID.Substring(0, strFWID.Length - 8).Trim(), Date = DateTime.Parse(strFWID.Substring(strFWID.Length - 8, 8)) } };

                    List<CashUnit> cashUnits = ExtractDeviceCashUnits();
                    if (cashUnits != null)
                    {
                        // Supported currencies are the coin units' denominations, each stamped
                        // with the configured currency code.
                        dsState.SupportedCurrencies = cashUnits.Where(r => r.CashUnitDeviceType == ControllerDeviceType.Coin).Select(ToUnitCurrency).ToArray();
                    }
                    else
                    {
                        dsState.SupportedCurrencies = null;
                    }

                    // ControlState is cast from the Tag value. Any state other than Idle and Busy
                    // is reported as a hardware error.
                    switch ((ControlState)(axCX25.Tag))
                    {
                        case ControlState.Idle:
                            dsState.Status.Status = "DEVONLINE";
                            // The coin dispenser reports WFS_CDM_DISPCUSTOP when there are no
                            // units or their file counts add up to zero, and WFS_CDM_DISPOK
                            // otherwise.
                            dsState.Status.CoinDispenser = cashUnits == null || cashUnits.Sum(e => e.Count) <= 0 ? "WFS_CDM_DISPCUSTOP" : "WFS_CDM_DISPOK";
                            break;
                        case ControlState.Busy:
                            dsState.Status.Status = "DEVBUSY";
                            dsState.Status.CoinDispenser = cashUnits == null || cashUnits.Sum(e => e.Count) <= 0 ? "WFS_CDM_DISPCUSTOP" : "WFS_CDM_DISPOK";
                            break;
                        default:
                            dsState.Status.Status = "DEVHWERROR";
                            dsState.Status.CoinDispenser = "WFS_CDM_DISPCUSTOP";
                            break;
                    }
                    WriteLog(axCX25.CommString);
                }
                else
                {
                    // A missing control or an unresponsive device still yields a state object,
                    // marked as hardware error, rather than an exception.
                    dsState.Status = new DeviceStatus();
                    dsState.Name = "CX25 Coin Dispenser";
                    dsState.Status.Status = "DEVHWERROR";
                    dsState.Status.CoinDispenser = "WFS_CDM_DISPCUSTOP";
                }
                // The event status is whatever usLastError holds, as set by
                // VerifyControllerConnected at the start of this call.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, dsState, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.GetStatusFailed;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, blAsync));
            }
            return blAsync ? null : (object)dsState;
        }
        #endregion

        #region GetDeviceCashUnits
        /// <summary>
        /// Get CashUnits based on type
        /// </summary>
        protected override object GetDeviceCashUnits(bool blAsync = true)
        {
            object objGDCU = null;
            // New thread for async, with a null return; inline for sync, returning the unit array.
            if (blAsync)
            {
                new Thread(() => ExecuteGetDeviceCashUnits(blAsync)).Start();
            }
            else
            {
                objGDCU = ExecuteGetDeviceCashUnits(blAsync);
            }
            return objGDCU;
        }

        /// <summary>
        /// Returns the units with capacity refreshed from the device's low-coin flags. When the
        /// device is not usable, the list stays empty but the event still fires. The array is
        /// returned on the async path too, where the thread discards it.
        /// </summary>
        public object ExecuteGetDeviceCashUnits(bool blAsync = true)
        {
            List<CashUnit> cashUnits = new List<CashUnit>();
            try
            {
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.GetDeviceCashUnits;
                    cashUnits = ExtractDeviceCashUnits();
                    cashUnits = UpdateCashUnitStats(cashUnits);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnits.ToArray(), (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.GetCashUnitsFailure;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, usLastError, blAsync));
            }
            return cashUnits.ToArray();
        }

        /// <summary>
        /// Update capacity counts from device
        /// </summary>
        /// <param name="cashUnits"></param>
        /// <returns></returns>
        private List<CashUnit> UpdateCashUnitStats(List<CashUnit> cashUnits)
        {
            // VariantWrapper makes the placeholder marshal as a by-reference VARIANT, so the
            // control can return its array through obj.
            object obj = new VariantWrapper(new object());
            axCX25.GetLowCoinColumnStatus(ref obj);
            object[] columnStatus = (object[])(obj);

            List<CashUnit> units = new List<CashUnit>();
            for (int i = 0; i < cashUnits.Count; i++)
            {
                if (i < cashUnits.Count)
                {
                    CashUnit unit = cashUnits[i];
                    // Flags are indexed by column, so unit Number 3 reads columnStatus[2]. A true
                    // flag marks the unit Empty and false marks it OK; a Number of 0 or beyond the
                    // array length throws.
                    unit.Capacity = (bool)columnStatus[unit.Number - 1] ? CashUnitCapacityStatus.Empty : CashUnitCapacityStatus.OK;
                    units.Add(unit);
                }
            }
            return units;
        }
        #endregion

        #region SetDeviceCashUnits
        /// <summary>
        /// Keeps only the coin cash units used for dispensing
        /// </summary>
        /// <param name="cashUnits"></param>
        /// <returns></returns>
        private CashUnit[] GetRelevantCashUnits(CashUnit[] cashUnits)
        {
            // Keeps coin units in Dispense mode and drops the rest silently, so an input with no
            // such units yields an empty array.
            return cashUnits.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Coin) && c.Mode == CashUnitMode.Dispense).ToArray();
        }

        /// <summary>
        /// Updates device cash unit with new counts based on cashUnits
        /// CashUnits must be Dispensable
        /// </summary>
        /// <param name="cashUnits"></param>
        /// <param name="blAsync"></param>
        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            // Filtering happens before the thread starts, so both paths work on the same reduced
            // array.
            cashUnits = GetRelevantCashUnits(cashUnits);
            if (blAsync)
            {
                new Thread(() => ExecuteSetDeviceCashUnits(cashUnits, blAsync)).Start();
            }
            else
            {
                ExecuteSetDeviceCashUnits(cashUnits, blAsync);
            }
        }

        /// <summary>
        /// Executes the SetDeviceCashUnits 
        /// </summary>
        /// <param name="cashUnits"></param>
        /// <param name="blAsync"></param>
        public void ExecuteSetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected(false))
                {
                    // Counts are written to the XML file first, then the currency. The device
                    // itself receives no counts, since counts live only in the file.
                    executingCommand = CommandType.SetDeviceCashUnits;
                    AdjustCashCounts(cashUnits);
                    SetCurrencyConfiguration(cashUnits);
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.SetCashUnitInfoError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region DispenseCash
        /// <summary>
        /// Dispenses a requested amount
        /// </summary>
        /// <param name="strCurrency"></param>
        /// <param name="dblAmount"></param>
        /// <param name="blAutoPresent"></param>
        /// <param name="blAsync"></param>
        protected override object DispenseCash(string strCurrency, double dblAmount, bool blAutoPresent = true, bool blAsync = true)
        {
            object objDC = null;
            if (blAsync)
            {
                new Thread(() => ExecuteDispenseCash(strCurrency, dblAmount, blAsync)).Start();
            }
            else
            {
                objDC = ExecuteDispenseCash(strCurrency, dblAmount, blAsync);
            }
            return objDC;
        }

        /// <summary>
        /// Checks the amount greedily against the file counts. Only when it can be made exactly
        /// does the device get DispenseByAmount. The coins actually paid out are then read from the
        /// column history and written back to the file.
        /// </summary>
        public object ExecuteDispenseCash(string strCurrency, double dblAmount, bool blAsync = true)
        {
            // iAmount is the integer amount used both for planning and for the device call.
            // dblAmount is reused below as the remainder still to be covered.
            int iAmount = Utilities.DoubleToInt(dblAmount);
            List<CashUnit> cashUnits = new List<CashUnit>();
            try
            {
                if (VerifyControllerConnected(false))
                {
                    dblAmount = iAmount;
                    List<CashCount> ccCounts = new List<CashCount>();
                    CashCounts ccCashCounts = ReadCashCounts();

                    // Largest nominal value first, coin entries in stock only. Example with a
                    // remainder of 65 and stocks of 25×2, 10×5 and 5×3: take 2×25 leaving 15, then
                    // 1×10 leaving 5, then 1×5 leaving 0, then stop.
                    foreach (CashCount singleDenom in ccCashCounts.Counts
                                                        .OrderByDescending(d => d.NominalValue)
                                                        .ToArray()
                                                        .Where(c => c.Type.Equals(CashCountType.Coin) && c.Count > 0))
                    {
                        int iNumberOfNotes = (((int)dblAmount) / singleDenom.NominalValue);
                        if (iNumberOfNotes > 0)
                        {
                            // Capped at the stock of that denomination; the rest falls to smaller
                            // coins.
                            if (iNumberOfNotes > singleDenom.Count)
                            {
                                iNumberOfNotes = singleDenom.Count;
                            }
                            ccCounts.Add(new CashCount(CashCountType.Coin, singleDenom.NominalValue, iNumberOfNotes));
                            dblAmount = dblAmount - (iNumberOfNotes * singleDenom.NominalValue);
                        }
                        if (dblAmount == 0)
                        {
                            break;
                        }
                    }

                    // A non-zero remainder means the file stock cannot make the exact amount, so
                    // nothing is dispensed. The plan in ccCounts only proves feasibility; the
                    // device picks the coins itself in DispenseByAmount.
                    if (dblAmount != 0)
                    {
                        usLastError = (ushort)DeviceError.DispenseHardwareError;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, string.Empty, SupportedModel.CX25));
                    }
                    else
                    {
                        executingCommand = CommandType.DispenseCash;
                        // Machine status and column history are cleared first, so the history read
                        // afterwards covers only this dispense.
                        axCX25.ClearMachineStatus();
                        axCX25.ClearColumnHistory();
                        axCX25.DispenseByAmount(iAmount);

                        // Counts come from the file as they were before the dispense.
                        // ApplyColumnHistory waits for completion and subtracts what each column
                        // paid out.
                        cashUnits = ExtractDeviceCashUnits();
                        cashUnits = ApplyColumnHistory(cashUnits);

                        AdjustCashCounts(cashUnits.ToArray());

                        // Success means the value paid out, DispensedCount times denomination
                        // summed over all units and passed through Utilities.DoubleToInt, equals
                        // iAmount.
                        if (!successfulDispense(iAmount, cashUnits))
                        {
                            usLastError = (ushort)DeviceError.DispenseInvalidState;
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT));
                        }
                    }
                    WriteLog(axCX25.CommString);
                }
                // The event carries the updated units, or an empty array when the device was not
                // usable.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnits.ToArray(), (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.DispenseInvalidState;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, blAsync));
            }
            return blAsync ? null : cashUnits.ToArray();
        }

        /// <summary>
        /// Dispenses according to NoteDenomination Amount
        /// </summary>
        /// <param name="ndaNotes"></param>
        /// <param name="blByAmount"></param>
        /// <param name="blPresentAll"></param>
        /// <param name="blAsync"></param>
        protected override object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = true, bool blPresentAll = true, bool blAsync = true)
        {
            object objDC = null;
            if (blAsync)
            {
                // New thread for async with a null return; inline for sync, returning the per-unit
                // dispensed list.
                new Thread(() => ExecuteDispenseCash(ndaNotes, blByAmount, blAsync)).Start();
            }
            else
            {
                objDC = ExecuteDispenseCash(ndaNotes, blByAmount, blAsync);
            }
            return objDC;
        }

        /// <summary>
        /// Dispenses given counts per denomination through DispenseFromHopper. Each coin request is
        /// matched to the first unit with the same denomination, without comparing currency codes.
        /// </summary>
        public object ExecuteDispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = true, bool blAsync = true)
        {
            List<CashUnit> cashUnits = new List<CashUnit>();
            List<CashUnit> dispensed = null;

            try
            {
                cashUnits = ExtractDeviceCashUnits();
                // Zero-amount and non-coin entries are dropped before planning.
                NoteDenominationAmount[] filtered = ndaNotes.Where(s => s.CashType == ControllerDeviceType.Coin && s.Amount != 0).ToArray();

                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.DispenseCash;

                    // total is the number of coins requested, summed from the filtered entries.
                    uint total = 0;

                    List<CashUnit> dispenseList = new List<CashUnit>();
                    foreach (NoteDenominationAmount nda in filtered)
                    {
                        total += nda.Amount;
                        CashUnit cu = cashUnits.Find(c => c.Currency.Denomination == nda.Denomination);
                        dispenseList.Add(new CashUnit
                        {
                            Count = nda.Amount,
                            Number = cu.Number,
                            Position = cu.Position,
                            Currency = new Currency
                            {
                                Denomination = nda.Denomination,
                                CurrencyCode = strCurrencyCode,
                            },
                            Status = CashUnitStatus.OK,
                            CashUnitDeviceType = ControllerDeviceType.Coin,
                            Capacity = CashUnitCapacityStatus.OK,
                            DispensedCount = 0
                        });
                    }
                    // actualTotal is the requested coin count as carried in the dispense list,
                    // compared below with the coins the hopper reports as dispensed.
                    int actualTotal = (int)dispenseList.Sum(n => n.Count);

                    bool blSuccess = false;
                    // DispenseFromHopper runs only when there is something to dispense.
                    if (dispenseList.Count > 0)
                    {
                        if (total > 0)
                        {
                            blSuccess = DispenseFromHopper(dispenseList, out dispensed);
                        }
                    }

                    int tempTotal = (int)dispensed.Sum(n => n.DispensedCount);

                    // Fails when nothing was requested, when the dispensed count differs from the
                    // request, or when the hopper reported a fault. An empty request gets the
                    // CANOT_DISPENSE_AMOUNT message, the others a generic text.
                    if (total == 0 || actualTotal != tempTotal || !blSuccess)
                    {
                        usLastError = (ushort)DeviceError.DispenseInvalidState;
                        strLastError = "Did not dispense the requested amount";
                        if (total == 0)
                        {
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT));
                        }
                        else
                        {
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                        }
                    }
                    WriteLog(axCX25.CommString);
                }
                // The event carries the units as read before the dispense, while the synchronous
                // return value is the per-unit dispensed list.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, cashUnits.ToArray(), (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.DispenseInvalidState;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, blAsync));
            }
            return blAsync ? null : (dispensed == null ? new CashUnit[0] : dispensed.ToArray());
        }

        /// <summary>
        /// Check success status of dispense operation by making sure amount dispensed is equal to expected
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="dispensed"></param>
        /// <returns></returns>
        private bool successfulDispense(int expected, List<CashUnit> dispensed)
        {
            // Compares the value paid out, not the coin count, so 3×0.25 and 15×0.05 count the
            // same.
            return Utilities.DoubleToInt(dispensed.Sum(n => n.DispensedCount * n.Currency.Denomination)) == expected;
        }

        /// <summary>
        /// Updates cash units with column history
        /// </summary>
        /// <param name="units"></param>
        /// <returns></returns>
        private List<CashUnit> ApplyColumnHistory(List<CashUnit> units)
        {
            // copy hopper to temp dictionary
            Dictionary<uint, CashUnit> temp = new Dictionary<uint, CashUnit>();
            // Works on clones keyed by Number. Units sharing a Number collapse to the last one.
            foreach (CashUnit cu in units)
            {
                temp[cu.Number] = (CashUnit)cu.Clone();
            }
            // History is read only after the device stops reporting busy, so it covers the whole
            // dispense.
            WaitDispenseDone();

            // retrieve results from device
            object obj = new VariantWrapper(new object());
            axCX25.GetColumnHistory(ref obj);
            object[] results = (object[])(obj);

            // update bin counts with results
            uint c = 0;
            // Column index c maps to unit Number c+1. Example: unit 3 with Count 10 and a history
            // of 0,0,4 ends with Count 6 and DispensedCount raised by 4. A positive result for a
            // column with no unit throws KeyNotFoundException.
            foreach (int result in results)
            {
                if (result > 0) // results has the number dispensed
                {
                    CashUnit cu = temp[c + 1];
                    // Count is clamped at zero when the history exceeds it, but DispensedCount
                    // still adds the full result.
                    if ((int)(cu.Count) - result < 0)
                    {
                        //should not happen, but just to be safe
                        cu.Count = 0;
                    }
                    else
                    {
                        cu.Count -= (uint)result;
                    }
                    cu.DispensedCount += (uint)result;
                    temp[c + 1] = cu;
                }
                c++;
            }
            return new List<CashUnit>(temp.Values.ToList());
        }

        /// <summary>
        /// Builds a list in which Count is the number of coins each column paid out in the last
        /// dispense rather than the stock. Columns without a configured unit are ignored, and units
        /// whose column has no history entry keep zero.
        /// </summary>
        private List<CashUnit> GetDispensedAmounts()
        {
            // copy hopper to temp dictionary
            Dictionary<uint, CashUnit> temp = new Dictionary<uint, CashUnit>();
            foreach (CashUnit cu in ExtractDeviceCashUnits())
            {
                CashUnit zeroed = (CashUnit)cu.Clone();
                zeroed.Count = 0;
                temp[cu.Number] = zeroed;
            }
            WaitDispenseDone();
            // retrieve results from device
            object obj = new VariantWrapper(new object());
            axCX25.GetColumnHistory(ref obj);
            object[] results = (object[])(obj);

            // update bin counts with results
            uint c = 0;
            foreach (int result in results)
            {
                CashUnit hopperUnit;
                if (temp.TryGetValue(c + 1, out hopperUnit))
                {
                    hopperUnit.Count = (uint)result;
                    temp[c + 1] = hopperUnit;
                }
                c++;
            }
            List<CashUnit> collection = new List<CashUnit>();
            foreach (KeyValuePair<uint, CashUnit> entry in temp)
            {
                CashUnit cu = entry.Value;
                collection.Add(cu);
            }
            return collection;
        }
        #endregion

        #region RollbackCash
        /// <summary>
        /// Rollback bills
        /// </summary>
        /// <param name="ndaNotes"> Notes/Coins to be rolled back </param>
        /// <param name="blAsync"> specifies if the command is to be fulfilled asynchronous (true) or synchronous (false) </param>
        protected void RollbackCash(NoteDenominationAmount[] ndaNotes, bool blAsync = true)
        {
            // New thread for async, inline for sync; the result is delivered only through
            // CommandExecuted here.
            if (blAsync)
            {
                new Thread(() => ExecuteRollbackCash(ndaNotes, blAsync)).Start();
            }
            else
            {
                ExecuteRollbackCash(ndaNotes, blAsync);
            }
        }

        /// <summary>
        /// Executes Rollback of bills
        /// </summary>
        /// <param name="ndaNotes"> Notes/Coins to be rolled back </param>
        /// <param name="blAsync"> specifies if the command is to be fulfilled asynchronous (true) or synchronous (false) </param>
        public object ExecuteRollbackCash(NoteDenominationAmount[] ndaNotes, bool blAsync = true)
        {
            // Pays back the value of the given coins using the largest denominations available,
            // not necessarily the same coins. CalculateRollback returns an empty plan when the
            // value cannot be made exactly, and that is reported as ImpossibleToRollback.
            List<CashUnit> cashUnits = new List<CashUnit>();
            // Starts as an empty list, so the sum below and the synchronous return work when
            // nothing is dispensed.
            List<CashUnit> dispensed = new List<CashUnit>();

            try
            {
                cashUnits = ExtractDeviceCashUnits();
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.RollbackAcceptCash;

                    List<CashUnit> dispenseList = CalculateRollback(ndaNotes);
                    int total = (int)dispenseList.Sum(d => d.Count);
                    bool blSuccess = false;
                    if (dispenseList.Count > 0)
                    {

                        if (total > 0)
                        {
                            blSuccess = DispenseFromHopper(dispenseList, out dispensed);
                        }
                    }

                    int sum = (int)dispensed.Sum(d => d.DispensedCount);
                    // Any of an empty plan, a zero total, a short dispense or a hopper fault marks
                    // the rollback as failed.
                    if (dispenseList.Count == 0 || total == 0 || total != sum || !blSuccess)
                    {
                        usLastError = (ushort)DeviceError.ImpossibleToRollback;
                        strLastError = "Did not rollback the requested amount";
                        if (total == 0)
                        {
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, BelvaNia.Properties.Resources.CANOT_DISPENSE_AMOUNT));
                        }
                        else
                        {
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                        }
                    }
                    WriteLog(axCX25.CommString);
                }
                // As in the denomination dispense, the event carries the units read before the
                // rollback.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, cashUnits.ToArray(), (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.ImpossibleToRollback;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, usLastError, blAsync));
            }
            return blAsync ? null : dispensed.ToArray();
        }

        /// <summary>
        /// Calculate rollback amount from cash units
        /// </summary>
        /// <param name="ndaNotes"> Notes/Coins to be rolled back </param>
        private List<CashUnit> CalculateRollback(NoteDenominationAmount[] ndaNotes)
        {
            // Greedy plan over all units by descending denomination, limited by each unit's file
            // count.
            List<CashUnit> activeCashUnits = ExtractDeviceCashUnits();
            List<CashUnit> rollback = new List<CashUnit>();

            // amount is Utilities.DoubleToInt of the total value Denomination × Amount, and each
            // unit's step below is its Denomination × 100 in the same units.
            long amount = Utilities.DoubleToInt(ndaNotes.Sum(n => n.Denomination * n.Amount));
            foreach (CashUnit cu in activeCashUnits.OrderByDescending(u => u.Currency.Denomination))
            {
                CashUnit unit = cu;
                // Example: with amount 75 and units of 0.25 (count 5) and 0.10, the 0.25 unit
                // gives step 25 and count 3, leaving 0 and ending the loop. With only 2 coins of
                // 0.25, the count is capped at 2 and 25 is left for smaller units.
                long count = (long)(amount / (unit.Currency.Denomination * 100));
                if (count > 0)
                {
                    if (count > unit.Count)
                    {
                        count = (int)(unit.Count);
                    }
                    rollback.Add(new CashUnit
                    {
                        Count = (uint)count,
                        Number = unit.Number,
                        Currency = new Currency
                        {
                            Denomination = unit.Currency.Denomination,
                            CurrencyCode = strCurrencyCode,
                        },
                        Status = CashUnitStatus.OK,
                        CashUnitDeviceType = ControllerDeviceType.Coin,
                        Capacity = CashUnitCapacityStatus.OK,
                        DispensedCount = 0,
                    });
                    amount -= (long)(count * (unit.Currency.Denomination * 100));
                }
                if (amount == 0)
                {
                    break;
                }
            }
            if (amount > 0)
            {
                // Partial plans are discarded, so either the full value is rolled back or nothing
                // is attempted.
                rollback.Clear();
            }
            return rollback;
        }
        #endregion

        #region EmptyUnit
        /// <summary>
        /// Empties the recyclers, collection bin and retractBin
        /// </summary>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            // Only blAsync affects this overload; ExecuteEmptyUnit receives no purge flag or mode.
            if (blAsync)
            {
                new Thread(() => ExecuteEmptyUnit(blAsync)).Start();
            }
            else
            {
                ExecuteEmptyUnit(blAsync);
            }
        }

        /// <summary>
        /// Empties every column with an audit dump and then sets each unit's count in the file to
        /// zero.
        /// </summary>
        public void ExecuteEmptyUnit(bool blAsync = true)
        {
            try
            {

                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.EmptyUnit;
                    // EEPROM bytes 120 and 121 are read. When either differs from 255, both are
                    // set to 255 inside a setup-mode session (enter, read config, write, load,
                    // exit) before the dump.
                    short obverseEEpromByte = axCX25.get_EEPromDataByte(120);
                    short reverseEEpromByte = axCX25.get_EEPromDataByte(121);
                    if (obverseEEpromByte != 255 || reverseEEpromByte != 255)
                    {
                        axCX25.EnterSetupMode();
                        axCX25.GetConfigSettings();
                        axCX25.set_EEPromDataByte(120, 255);
                        axCX25.set_EEPromDataByte(121, 255);
                        axCX25.LoadConfigSettings();
                        axCX25.ExitSetupMode();

                        reverseEEpromByte = axCX25.get_EEPromDataByte(120);
                        reverseEEpromByte = axCX25.get_EEPromDataByte(121);
                    }

                    // After clearing the history and calling AuditDump, WaitDispenseDone polls
                    // until the busy bit clears or the timeout passes.
                    axCX25.ClearColumnHistory();

                    object lastError = new VariantWrapper(new object());
                    short instanceID = 32767;
                    axCX25.AuditDump(instanceID, ref lastError);
                    WaitDispenseDone();

                    List<CashUnit> cashUnits = ExtractDeviceCashUnits();

                    // Each unit is rewritten with Count 0 and its Position only, because
                    // AdjustCashCounts looks file entries up by Position.
                    List<CashUnit> collection = new List<CashUnit>();
                    foreach (CashUnit unit in cashUnits)
                    {
                        collection.Add(new CashUnit
                        {
                            Count = 0,
                            Position = unit.Position
                        });
                    }

                    AdjustCashCounts(collection.ToArray());
                    long lngLastError = axCX25.GetTransactLastError();
                    WriteLog(axCX25.CommString);
                }
                // Reports usLastError; it stays NoError unless VerifyControllerConnected failed.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.PurgeHardwareError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// pause until device drops coin
        /// </summary>
        private void WaitDispenseDone()
        {
            // Polls GetMachineStatus every 250 ms and returns when bit value 8 of the status byte
            // is clear, or when 15 seconds pass with no new status. A status that is non-zero and
            // differs from the previous one restarts the 15 seconds, so a changing status keeps
            // this waiting.
            bool done = false;
            DateTime startTimeStamp = DateTime.Now;
            TimeSpan elapsed = TimeSpan.FromSeconds(0);
            byte lastErr = 0;
            while (!done && elapsed < MAX_DISPENSE_TIMEOUT)
            {
                // elapsed is measured before the sleep, so the last poll can come up to 250 ms
                // after the limit.
                elapsed = DateTime.Now - startTimeStamp;
                Thread.Sleep(250);

                object error = new VariantWrapper(new object());
                axCX25.GetMachineStatus(ref error);
                if (error != null)
                {
                    // The VARIANT must come back as a boxed byte; any other type makes this cast
                    // throw. A null result skips the check and keeps polling.
                    byte err = (byte)error;
                    // Example: status 0x0C has bit value 8 set, so waiting goes on; 0x04 has it
                    // clear, so the wait ends.
                    done = !(((err & 8)) == 8);
                    if (err != 0 && err != lastErr)
                    {
                        startTimeStamp = DateTime.Now; // reset time to wait when a new error is received
                    }
                    lastErr = err;
                }
            }
            WriteLog(axCX25.CommString);
        }

        /// <summary>
        /// Returns only the status bits 0x02 and 0x04, or 0 when the control returns null.
        /// </summary>
        private byte GetMachineError()
        {
            object error = new VariantWrapper(new object());
            byte err = 0x00;
            axCX25.GetMachineStatus(ref error);

            if (error != null)
            {
                err = (byte)((byte)error & 0x06);
            }
            return err;
        }

        /// <summary>
        /// just empty cash in the given unit (inverse of DispenseCash method)
        /// </summary>
        /// <param name="cashUnits"></param>
        /// <param name="blAsync"></param>
        protected override void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            // Non-dispensing and non-coin units are dropped before the thread starts.
            cashUnits = GetRelevantCashUnits(cashUnits);
            if (blAsync)
            {
                new Thread(() => ExecuteEmptyUnit(cashUnits, blAsync)).Start();
            }
            else
            {
                ExecuteEmptyUnit(cashUnits, blAsync);
            }
        }

        /// <summary>
        /// Dispenses coins until each listed unit is down to its requested Count, using the file
        /// counts as the current stock.
        /// </summary>
        public void ExecuteEmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.EmptyUnit;
                    Dictionary<uint, CashUnit> ccRequested = new Dictionary<uint, CashUnit>();

                    foreach (CashUnit unit in cashUnits)
                    {
                        ccRequested[unit.Number] = unit;
                    }

                    List<CashUnit> dispenseList = new List<CashUnit>();
                    // File counts per coin denomination, in the device's integer nominal units.
                    List<CashCount> ccCashCounts = ReadCashCounts().Counts.Where(c => c.Type.Equals(CashCountType.Coin)).ToArray().ToList();

                    // Reset so that the check after the loop tells whether a unit was short.
                    usLastError = 0;

                    foreach (CashUnit unit in cashUnits)
                    {
                        // Matched by NominalValue against Utilities.DoubleToInt of the
                        // denomination. Units with no matching count are skipped without error.
                        if (ccCashCounts.Where(s => s.NominalValue == Utilities.DoubleToInt(unit.Currency.Denomination)).Count() != 0)
                        {
                            CashCount inCounts = ccCashCounts.First(s => s.NominalValue == Utilities.DoubleToInt(unit.Currency.Denomination));
                            // Example: 40 coins in stock and a requested Count of 10 adds 30 to
                            // the list. A requested count equal to or above the stock stops the
                            // whole empty with PurgeHardwareError, and nothing is dispensed.
                            if (inCounts.Count > unit.Count)
                            {
                                dispenseList.Add(new CashUnit
                                {
                                    Number = unit.Number,
                                    Count = (uint)(inCounts.Count - unit.Count),
                                    Currency = new Currency
                                    {
                                        Denomination = unit.Currency.Denomination,
                                    },
                                });
                            }
                            else
                            {
                                usLastError = (ushort)DeviceError.PurgeHardwareError;
                                strLastError = String.Format("Insufficient number of coins ({0}) in {1} ({2})", unit.Count, unit.Position.ToString(), unit.Currency.Denomination);
                                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                                // don't go on feeding this device, operator must change cash in the dispenser
                                break;
                            }
                        }
                    }

                    if (usLastError == 0)
                    {
                        List<CashUnit> dispensed;
                        // DispenseFromHopper updates the file after every pass, so a failure still
                        // leaves the paid-out coins deducted.
                        bool blSuccess = DispenseFromHopper(dispenseList, out dispensed);

                        WriteLog(axCX25.CommString);
                        if (!blSuccess)
                        {
                            usLastError = (ushort)DeviceError.PurgeHardwareError;
                            strLastError = "ERROR_EMPTY_UNIT_EXCEPTION";
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                        }
                    }
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.PurgeHardwareError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// ultimately calls CX25 API to dispense coins
        /// </summary>
        /// <param name="dispenseList"></param>
        /// <returns></returns>
        private bool DispenseFromHopper(List<CashUnit> dispenseList, out List<CashUnit> dispensed)
        {
            // Stays true unless the hopper fault check below trips. A dispense that stops short
            // without a fault still returns true, and callers compare the counts themselves.
            bool blSucceeded = true;

            // copy hopper to temp dictionary
            Dictionary<uint, CashUnit> tempDispenseList = new Dictionary<uint, CashUnit>();
            foreach (CashUnit cu in dispenseList)
            {
                // Keyed by unit Number, which must be 1 to 8 to fit the column string below; a
                // duplicate Number keeps the last entry.
                tempDispenseList[cu.Number] = cu;
            }

            // calculate total, loop while remainder > 0 to handle multiple dispenses
            int total = (int)dispenseList.Sum(d => d.Count);
            int remainder = total;
            // Each pass dispenses at most 9 coins per column. Example: unit 2 needing 12 sends
            // 09000000 and then, if all 9 came out, 03000000.
            while (remainder > 0)
            {
                int previousRemainder = remainder;
                object error = new VariantWrapper(new object());
                // Status and history are reset before each pass, so the history read afterwards
                // counts only that pass.
                axCX25.ResetMachineStatus(ref error);
                axCX25.ClearMachineStatus();
                axCX25.ClearColumnHistory();
                // set up stack specifications for each hopper
                char[] bin = "00000000".ToCharArray();
                dispensed = new List<CashUnit>(tempDispenseList.Values.ToList());
                foreach (CashUnit unit in (from d in dispensed where d.Count != 0 select d).ToArray())
                {
                    uint dispenseAmount = (unit.Count > 9 ? 9 : unit.Count);
                    // Adding the count to the character '0' turns it into its digit, e.g. 3
                    // becomes '3'.
                    bin[unit.Number - 1] += (char)dispenseAmount;
                }
                string dispenseString = new string(bin);
                axCX25.DispenseByColumn(dispenseString);

                // continuous refresh until it completes
                WaitDispenseDone();

                object obj = new VariantWrapper(new object());
                axCX25.GetFaultByHopper(ref obj);
                object[] result = (object[])(obj);
                byte byCopyByHP1 = (byte)result[0];
                byte byCopyByHP2 = (byte)result[1];
                // Packs the low nibbles of the two fault bytes, first byte low, e.g. 0x12 and 0x34
                // give 0x42. Any non-zero value counts as a hopper fault.
                int copyByte = ((byCopyByHP1 & 0x0F)) | ((byCopyByHP2 & 0x0F) << 4);

                // Column history is applied to the file's current stock and written back, then
                // subtracted per unit from what is still owed.
                List<CashUnit> dispensedList = ApplyColumnHistory(ExtractDeviceCashUnits());
                // Update the recycled count in the cashUnit information and save to file
                AdjustCashCounts(dispensedList.ToArray());
                // calculate remainder
                foreach (CashUnit unit in dispensedList)
                {
                    if (tempDispenseList.ContainsKey(unit.Number))
                    {
                        CashUnit original = tempDispenseList[unit.Number];
                        original.DispensedCount += unit.DispensedCount;
                        // In tempDispenseList, Count is what is still owed and DispensedCount is
                        // what has come out so far.
                        original.Count -= unit.DispensedCount;
                        tempDispenseList[unit.Number] = original;
                    }
                }
                remainder = (int)tempDispenseList.ToArray().Sum(d => d.Value.Count);

                // On a fault the loop ends at once, the machine is rebooted and failure is
                // returned.
                if (copyByte != 0x00)
                {
                    remainder = 0;
                    blSucceeded = false;
                    axCX25.RebootMachine();
                    break;
                }
                // A pass that lowers nothing ends the loop, so a stuck hopper returns with coins
                // still owed instead of retrying forever.
                if (remainder >= previousRemainder)
                {
                    // nothing more was dispensed, stop retrying
                    break;
                }
            }
            dispensed = new List<CashUnit>(tempDispenseList.Values.ToList());
            return blSucceeded;
        }
        #endregion

        #region ResetDevice
        /// <summary>
        /// Resets the device [ASYNC ONLY - Sync might block for a long time]
        /// </summary>
        /// <param name="resetType"></param>
        /// <param name="blAsync"></param>
        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            // New thread for async, inline for sync; a synchronous reset blocks for the reboot and
            // the busy wait.
            if (blAsync)
            {
                new Thread(() => ExecuteResetDevice(resetType, blAsync)).Start();
            }
            else
            {
                ExecuteResetDevice(resetType, blAsync);
            }
        }

        /// <summary>
        /// Reboots the device and waits until it is no longer busy. Passing true to
        /// VerifyControllerConnected lets the reset run even while another command is marked in
        /// progress.
        /// </summary>
        public void ExecuteResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            try
            {
                if (VerifyControllerConnected(true))
                {
                    executingCommand = CommandType.ResetUnit;
                    axCX25.RebootMachine();

                    // continuous refresh until it completes
                    WaitDispenseDone();

                    WriteLog(axCX25.CommString);
                    // Marked connected after the wait, whatever status the device reported.
                    axCX25.Tag = 2;
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.ResetHardwareError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region UpdateFirmware
        /// <summary>
        /// Loads new firmware from the given firmware file
        /// </summary>
        protected override void UpdateFirmware(string strFirmwareFile)
        {
            // Runs on the caller's thread and reports with blAsync false. The file path goes
            // straight to DownloadFirmware.
            try
            {
                if (VerifyControllerConnected(false))
                {
                    executingCommand = CommandType.UpdateFirmware;
                    axCX25.DownloadFirmware((strFirmwareFile));

                    WriteLog(axCX25.CommString);
                }
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usLastError, false));
            }
            catch (Exception ex)
            {
                usLastError = (ushort)DeviceError.UpdateFirmwareHardwareError;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, SupportedModel.CX25));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.UpdateFirmware, (uint)usLastError, false));
            }
        }
        #endregion
        #endregion

        #region private methods
        /// <summary>
        /// Nothing to initialize for this model; the constructor still calls it.
        /// </summary>
        public override void Init(SupportedModel model)
        {

        }

        /// <summary>
        /// Creates the logger on first use and initializes it to write to CX25Log.dat if that has
        /// not happened yet.
        /// </summary>
        private void StartLogger()
        {
            if (logger == null)
            {
                logger = new Logger();
            }
            if (!logger.Initialized)
            {
                logger.InitializeLogger("CX25Log.dat", 4194304L, 20);
            }
        }

        /// <summary>
        /// Cancels aborts last executed command
        /// </summary>
        protected override void CancelLastCommand()
        {
        }

        /// <summary>
        /// This device has no IO port reading, so null is returned.
        /// </summary>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Checks only that the control exists and no command is marked running, without talking to
        /// the device. Connect, Disconnect and Reconnect use it while the device may not be
        /// answering yet.
        /// </summary>
        private bool VerifyController()
        {
            bool blValid = false;
            if (axCX25 == null)
            {
                usLastError = (ushort)DeviceError.ControllerInvalidState;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.NO_CONTROL_ERROR));
            }
            else if (!executingCommand.Equals(CommandType.None))
            {
                usLastError = (ushort)DeviceError.ControllerIsBusy;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.CTRL_BUSY));
            }
            else
            {
                usLastError = (ushort)DeviceError.NoError;
                blValid = true;
            }
            return blValid;
        }

        /// <summary>
        /// Waits for the device to finish any dispense, then treats an empty firmware ID as
        /// disconnected (Tag 1) and a non-empty one as connected (Tag 2). blSkipTask true skips the
        /// busy check, as ExecuteResetDevice does.
        /// </summary>
        private bool VerifyControllerConnected(bool blSkipTask = false)
        {
            bool blValid = false;
            if (axCX25 == null)
            {
                usLastError = (ushort)DeviceError.ControllerInvalidState;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.NO_CONTROL_ERROR));
            }
            else
            {
                WaitDispenseDone();
                if (string.IsNullOrEmpty(axCX25.FirmwareIDString))
                {
                    axCX25.Tag = 1;
                }
                else
                {
                    axCX25.Tag = 2;
                }
                if ((int)(axCX25.Tag) == 1)
                {
                    usLastError = (ushort)DeviceError.ConnectError;
                    strLastError = "Device not responding";
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.NO_CONNECTION_ERROR));
                }
                else if (!blSkipTask && !executingCommand.Equals(CommandType.None))
                {
                    usLastError = (ushort)DeviceError.ControllerIsBusy;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.CTRL_BUSY));
                }
                else
                {
                    usLastError = (ushort)DeviceError.NoError;
                    blValid = true;
                }
            }
            return blValid;
        }

        private void ReportDisconnectedDevice()
        {
            // Marks the control disconnected and raises a no-connection error; the next
            // VerifyControllerConnected sets the Tag again from the firmware ID.
            axCX25.Tag = 1;
            usLastError = (ushort)DeviceError.ConnectError;
            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, Properties.Resources.NO_CONNECTION_ERROR));
        }

        /// <summary>
        /// Reads the cash units from the device bin configuration
        /// </summary>
        /// <returns></returns>
        private List<CashUnit> ExtractDeviceCashUnits()
        {
            // Builds one unit per non-zero entry of the device's bin configuration, with counts
            // taken from the XML file. The text after the first '=' is split on '-', and each
            // value divided by 100 becomes the denomination.
            List<CashUnit> cashUnits = new List<CashUnit>();

            //get current configuration
            WaitDispenseDone();
            string configuration = string.Empty;
            int indexOfcoins = 0;

            axCX25.GetBinConfiguration(ref configuration);
            if (!string.IsNullOrEmpty(configuration))
            {
                // IndexOf gives -1 without '=', so indexOfcoins is 0; an '=' at the very start
                // gives 1. Both fail the test below and report the device as disconnected.
                indexOfcoins = configuration.IndexOf("=") + 1;
            }

            //make sure there is some valid configuration
            if (indexOfcoins > 1)
            {
                string[] coinDenom = configuration.Substring(indexOfcoins, configuration.Length - indexOfcoins).Split('-');
                if (coinDenom.Where(c => c != "0").Count() > 0)
                {
                    uint uiNumber = 0;
                    CashUnit[] confUnits = ReadConfigFile();
                    foreach (string item in coinDenom)
                    {
                        // uiNumber is incremented before use, so the first entry is Number 1 and
                        // position Bin1. Zero entries keep their slot, e.g. 5-0-25 after the '='
                        // yields Bin1 at 0.05 and Bin3 at 0.25.
                        uint num = uiNumber++;
                        if (item != "0")
                        {
                            // Count sums every file entry whose Position text is BinN and is
                            // truncated to ushort; a bin absent from the file gets 0.
                            ushort count = (ushort)confUnits.Where(c => c.Position.ToString().Equals(string.Format("Bin{0}", uiNumber))).Sum(c => c.Count);
                            // Enum.Parse throws when CashUnitPosition has no BinN member for this
                            // slot.
                            CashUnitPosition pos = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), String.Format("Bin{0}", uiNumber));
                            cashUnits.Add(new CashUnit
                            {
                                Number = uiNumber,
                                CashUnitDeviceType = ControllerDeviceType.Coin,
                                Currency = new Currency(strCurrencyCode, Convert.ToDouble(item) / 100, 0),
                                Count = count,
                                Mode = CashUnitMode.Dispense,
                                Position = pos,
                                Status = CashUnitStatus.OK,
                                UnitID = pos.ToString(),
                                Notes = new List<NoteIDCount>().ToArray()
                            });
                        }
                    }
                }
            }
            else
            {
                ReportDisconnectedDevice();
            }

            WriteLog(axCX25.CommString);
            return cashUnits;
        }

        /// <summary>
        /// Reads each position count
        /// </summary>
        /// <returns></returns>
        private CashCounts ReadCashCounts()
        {
            // Like ExtractDeviceCashUnits, but yields CashCount entries with the raw configuration
            // value as NominalValue, keeping integer units for the greedy plans. It neither waits
            // for the device nor checks for '='.
            CashCounts ccCC = new CashCounts();

            //get current configuration
            string configuration = string.Empty;
            int indexOfcoins = 0;

            axCX25.GetBinConfiguration(ref configuration);
            // Without '=', indexOfcoins is 0 and the whole string is split.
            indexOfcoins = configuration.IndexOf("=") + 1;
            string[] coinDenom = configuration.Substring(indexOfcoins, configuration.Length - indexOfcoins).Split('-');

            //make sure there is some valid configuration
            if (coinDenom.Where(c => c != "0").Count() > 0)
            {
                List<CashCount> ccCounts = new List<CashCount>();
                uint uiNumber = 0;
                CashUnit[] configUnits = ReadConfigFile();
                foreach (string item in coinDenom)
                {
                    uint num = uiNumber++;
                    if (item != "0")
                    {
                        ccCounts.Add(new CashCount(CashCountType.Coin, Convert.ToInt32(item), (int)(ushort)configUnits.Where(c => c.Position.ToString().Equals(String.Format("Bin{0}", uiNumber))).Sum(c => c.Count)));
                    }
                }
                // When every value is 0, an empty CashCounts is returned.
                ccCC = new CashCounts(ccCounts.ToArray(), false);
            }
            WriteLog(axCX25.CommString);
            return ccCC;
        }

        /// <summary>
        /// Updates cash counts
        /// </summary>
        /// <param name="cashUnits"></param>
        private void AdjustCashCounts(CashUnit[] cashUnits)
        {
            // Writes each unit's Count into the file entry with the same Position. Entries are the
            // children of the first child of the document's second top-level node. The file is
            // saved only after all units are matched, so one unit with no entry leaves the file
            // untouched and the error is swallowed.
            try
            {
                FileInfo xmlFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CX25Configuration.xml"));
                if (xmlFile.Exists)
                {
                    XmlReader reader = XmlReader.Create(xmlFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xmlDoc = new XmlDocument();

                    // read current configuration file
                    xmlDoc.Load(reader);
                    reader.Close();

                    // set expected configuration file data
                    foreach (CashUnit cu in cashUnits)
                    {
                        xmlDoc.ChildNodes[1].ChildNodes[0].ChildNodes.Cast<XmlNode>().ToArray().First(x => x.SelectSingleNode("Position").InnerText == cu.Position.ToString()).SelectSingleNode("Count").InnerText = cu.Count.ToString();
                    }
                    xmlDoc.Save(xmlFile.FullName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads config file and returns CashUnit
        /// </summary>
        /// <returns></returns>
        private CashUnit[] ReadConfigFile()
        {
            // Returns Position and Count for each Bin element. On a bad entry the exception is
            // swallowed and the units read so far are returned; a missing file gives an empty
            // array.
            List<CashUnit> cashUnits = new List<CashUnit>();
            try
            {
                FileInfo xmlFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\CX25Configuration.xml"));
                if (xmlFile.Exists)
                {
                    XmlReader reader = XmlReader.Create(xmlFile.OpenRead(), new XmlReaderSettings { CloseInput = true });
                    XmlDocument xmlDoc = new XmlDocument();

                    // read current configuration file
                    xmlDoc.Load(reader);
                    reader.Close();

                    // set expected configuration file data
                    XmlNodeList coinList = xmlDoc.GetElementsByTagName("Bin");
                    for (int i = 0; i < coinList.Count; i++)
                    {
                        cashUnits.Add(new CashUnit()
                        {
                            Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), coinList[i].SelectSingleNode("Position").InnerText),
                            Count = Convert.ToUInt32(coinList[i].SelectSingleNode("Count").InnerText),
                        });
                    }
                }
            }
            catch
            {
            }
            return cashUnits.ToArray();
        }

        /// <summary>
        /// Shifts each bracketed device timestamp by iHoursCorrection before logging. The text
        /// inside the first brackets of a line has its first colon turned into a space so
        /// DateTime.Parse accepts it, and the shifted time is written back in
        /// MM/dd/yyyy:HH:mm:ss.fff form.
        /// </summary>
        private void WriteLog(string strLog)
        {
            if (logger != null)
            {
                string[] items = strLog.Split(new string[] { "\n" }, StringSplitOptions.None);
                for (int i = 0; i < items.Length; i++)
                {
                    int openingBracketPos = items[i].IndexOf('[');
                    int closingBracketPos = openingBracketPos >= 0 ? items[i].IndexOf(']', openingBracketPos) : -1;

                    if (openingBracketPos >= 0 && closingBracketPos >= 0)
                    {
                        string recTime = items[i].Substring(openingBracketPos + 1, closingBracketPos - openingBracketPos - 1);
                        int indexColon = recTime.ToCharArray().ToList().IndexOf(':');
                        string correctedTime = recTime.Substring(0, indexColon) + ' ' + recTime.Substring(indexColon + 1);
                        DateTime dtTime = DateTime.Parse(correctedTime);
                        correctedTime = dtTime.AddHours(iHoursCorrection).ToString("MM/dd/yyyy:HH:mm:ss." + new string('f', 3));
                        // Replace changes every occurrence of that bracket text anywhere in the
                        // log, not just on this line.
                        strLog = strLog.Replace(recTime, correctedTime);
                    }
                }
                // Blank logs are not written.
                if (!string.IsNullOrWhiteSpace(strLog))
                {
                    logger.LogText(new TextLogEntry(strLog));
                }
            }
        }

        #region MiscMethods
        /// <summary>
        /// Builds the Currency of a cash unit using the configured currency code
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private Currency ToUnitCurrency(CashUnit c)
        {
            // Keeps the unit's denomination but replaces its currency code with the configured
            // one.
            return new Currency(strCurrencyCode, c.Currency.Denomination, 0);
        }
        #endregion //MiscMethods
        #endregion
    }
}
