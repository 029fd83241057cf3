using System;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;
using WFSImplementation;
using BelvaNia.Properties;

namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region Fields

        protected RetractDestination retractDestination;

        protected bool blCancellingLastCommand = false;

        private System.Collections.Generic.Dictionary<string, byte> listCurrencyToCode = new System.Collections.Generic.Dictionary<string, byte>();
        private System.Collections.Generic.Dictionary<byte, string> listCodeToCurrency = new System.Collections.Generic.Dictionary<byte, string>();

        private System.Collections.Generic.Dictionary<float, byte> listDenominationToCode = new System.Collections.Generic.Dictionary<float, byte>();
        private System.Collections.Generic.Dictionary<byte, float> listCodeToDenomination = new System.Collections.Generic.Dictionary<byte, float>();

        protected DispenseDestination dispenseDestination = DispenseDestination.Front;

        protected const uint VER_SPI_REQUIRE    = 0x0003FF03;
        protected const uint VER_XFS_REQUIRE    = 0x0001FF03;

        private bool blNotFirstInstance = false;

        private System.Collections.Generic.List<PartInfo> partsRequiringService = new System.Collections.Generic.List<PartInfo>();

        protected dynamic pelverexSettings;

        protected Maintenance pelverexMaintenance;

        protected string[] knownCommands = 
        {
            "$$", "RT", "HT", "ST", "LD", "LE", "EK", "ID", 
            "FP", "CR", "SI", "IC", "SB", "SG", "SN", "PI", 
            "LG", "SY", "MR", "JR", "RJ", "SO", "SC", "TO", 
            "IV", "DP", "BK", "WC", "CL", "RS", "DB", "W1", 
            "S1", "NS", "MI", "SS", "MW", "PN", "PS"
        };

        protected SupportedModel model = SupportedModel.G60_SP;

        protected string mServiceProviderNameCIM = string.Empty;
        protected string mServiceProviderNameCDM = string.Empty;

        protected UInt16 hServiceCIM = 0;
        protected UInt16 hServiceCDM = 0;

        protected IntPtr pAppIDCIM = IntPtr.Zero;
        protected IntPtr pAppIDCDM = IntPtr.Zero;

        protected CommandType executingCommand = CommandType.None;
        protected UInt16 executingService = 0;
        protected UInt32 executingRequest = 0;

        protected string strImageFolderPath = string.Empty;
        protected UInt16 usLastError = 0;
        protected string strLastError = Resources.ERROR_SUCCESS;

        protected string strLogPath = string.Empty;

        protected bool executingReconnect = false;
        protected bool asyncExecution = false;
        protected bool executingAcceptCash = false;
        protected bool finishingAcceptCash = false;

        protected List<IntPtr> listIPToFree;

        protected int iP6ImageIndex = -1;
        protected P6SignatureLevel lP6SignatureLevel = P6SignatureLevel.Level2;

        protected WFS.SYSTEMTIME dummyTime;

        protected DeviceState deviceState;

        protected List<KeyValuePair<CashUnitPosition, UInt32>> cuInOperation;

        protected List<KeyValuePair<CashUnitPosition, WFSCIM.WFSCIMNOTENUMBER[]>> cuNoteIDs = new List<KeyValuePair<CashUnitPosition, WFSCIM.WFSCIMNOTENUMBER[]>>();

        protected IntPtr wndHandle = IntPtr.Zero;

        private string strCassetteRegister1 = string.Empty;
        private string strCassetteRegister2 = string.Empty;

        protected CashUnit[] cashUnitsExchange;

        protected WFSCIM.WFSCIMEXTGETIOPORT wfsIOPortInfo;
        protected byte[] btPortInfo;

        protected WFSCIM.WFSCIMNOTETYPE[] bankNotes;

        protected P6SignatureLevel[] p6Levels;
        protected List<WFSCIM.WFSCIMP6INFO> p6Infos;
        protected List<byte[]> p6Images;

        protected List<CashUnit> cashUnitsGet = new List<CashUnit>();

        protected bool blSelfAuditStarted = false;
        protected bool blSelfAuditCountNotesFromSrc = true;
        protected SupportedModel selfAuditModel;
        protected CashUnitPosition selfAuditSrcPos;
        protected CashUnitPosition selfAuditDstPos;
        protected uint uiSelfAuditCount;

        #endregion Fields

        #region Constructors

        public DeviceControllerXFSBase()
        {
            listIPToFree = new List<IntPtr>();

            InitializeCurrencyMaps();

            try
            {
                WFS.WFSVERSION v = new WFS.WFSVERSION();
                WFS.WFSStartUp(VER_XFS_REQUIRE, ref v);

                this.StartPosition = FormStartPosition.Manual;
                this.Top = -500;
                this.Width = 10;
                this.Height = 10;
                this.ShowInTaskbar = false;
                this.Visible = false;

                Show();

                wndHandle = this.Handle;
            }
            catch
            {
                blNotFirstInstance = true;
            }

            pelverexSettings = new Settings();

            pelverexMaintenance = new Maintenance();
        }

        #endregion Constructors

        #region Public Event Handlers

        public override event ErrorOccurredDelegate ErrorOccurred;

        public override event CommandExecutedDelegate CommandExecuted;

        public override event UnitEventDelegate UnitEvent;

        public override event NoteProcessedDelegate NoteProcessed;

        #endregion Public Event Handlers

        #region Public Methods

        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            object result = null;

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
                case CommandType.DispenseCash:

                    if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(string)))
                    {
                        result = DispenseCash((string)cmdArgs[0], (double)cmdArgs[1], (bool)cmdArgs[2], blAsync);
                    }
                    else
                    {
                        result = DispenseCash((NoteDenominationAmount[])cmdArgs[0], (bool)cmdArgs[1], (bool)cmdArgs[2], blAsync);
                    }
                    break;
                case CommandType.ResetUnit:
                    ResetDevice((ResetType)cmdArgs[0], blAsync);
                    break;
                case CommandType.SetDeviceCashUnits:
                    SetDeviceCashUnits((CashUnit[])cmdArgs[0], blAsync);
                    break;
                case CommandType.GetDeviceCashUnits:
                    result = GetDeviceCashUnits(blAsync);
                    break;
                case CommandType.GetState:
                    result = GetDeviceState(blAsync);
                    break;
                case CommandType.GetIOPort:
                    result = GetIOPortReading(blAsync);
                    break;
                case CommandType.CancelLastCommand:
                    CancelLastCommand();
                    break;
                case CommandType.ArchiveLogs:
                    ArchiveControllerLogs((string)cmdArgs[0], (string)cmdArgs[1]);
                    break;
                case CommandType.ClearLogs:

                    string belvaNiaPath = ((pelverexSettings != null) ? pelverexSettings.LogFilesPath : string.Empty);

                    ClearControllerLogs(belvaNiaPath, "*.*");

                    break;
            }

            return result;
        }

        #endregion Public Methods

        #region Public Properties

        public override ControllerDeviceType DeviceType
        {
            get { return ControllerDeviceType.Bill; }
        }

        public override SupportedModel SelectedModel
        {
            get { return model; }
        }

        #endregion Public Properties

        #region Protected Methods

        protected override void Reconnect(bool blAsync = true)
        {
            executingReconnect = true;

            Disconnect(blAsync);

            if (!blAsync)
            {
                BeginReconnectRoutine(blAsync);
            }
        }

        protected override object DispenseCash(string strCurrency, double dblAmount, bool blAutoPresent = true, bool blAsync = true)
        {
            List<CashUnit> dispensed = new List<CashUnit>();

            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                usLastError = 0;

                executingCommand = CommandType.DispenseCash;

                executingService = 0;
                executingRequest = 0;

                List<NoteDenominationAmount> ndaNotes = new List<NoteDenominationAmount>();
                ndaNotes.Add(new NoteDenominationAmount { Currency = strCurrency, Amount = (uint)dblAmount });

                dispensed = (List<CashUnit>)ServiceSyncAsyncDispenseCash(ndaNotes, true, blAutoPresent, blAsync);

                if (!blAsync)
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, dispensed.ToArray(), (uint)usLastError, blAsync));
                }
            }
            catch (Exception e)
            {
                usLastError = 1031;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usLastError, blAsync));
            }

            return blAsync ? null : dispensed.ToArray();
        }

        protected override object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = false, bool blAutoPresent = true, bool blAsync = true)
        {
            List<CashUnit> dispensed = new List<CashUnit>();

            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                usLastError = 0;

                executingCommand = CommandType.DispenseCash;

                executingService = 0;
                executingRequest = 0;

                dispensed = (List<CashUnit>)ServiceSyncAsyncDispenseCash(ndaNotes.ToList(), blByAmount, blAutoPresent, blAsync);

                if (!blAsync)
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, dispensed.ToArray(), (uint)usLastError, blAsync));
                }
            }
            catch (Exception e)
            {
                usLastError = 1031;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, (uint)usLastError, blAsync));
            }

            return blAsync ? null : dispensed.ToArray();
        }

        protected override void RejectCash(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if ((model == SupportedModel.F56_F53_SP) ||
                    (model == SupportedModel.G600_SP) ||
                    (model == SupportedModel.G730_SP) ||
                    (model == SupportedModel.G750_SP) ||
                    (model == SupportedModel.G960_SP))
                {
                    usLastError = 0;

                    executingCommand = CommandType.RejectCash;

                    ServiceSyncAsyncRejectCashCDM(blAsync);

                    if (!blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RejectCash, (UInt32)usLastError, blAsync));
                    }
                }
                else
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)usLastError, string.Empty, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RejectCash, (UInt32)usLastError, blAsync));
                }
            }
            catch (Exception e)
            {
                usLastError = 1087;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RejectCash, (uint)usLastError, blAsync));
            }
        }

        protected override void RetractCash(bool blDispense, bool blValidate, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if ((model == SupportedModel.F56_F53_SP) ||
                    (model == SupportedModel.G600_SP) ||
                    (model == SupportedModel.G730_SP) ||
                    (model == SupportedModel.G750_SP) ||
                    (model == SupportedModel.G960_SP) ||
                    (model == SupportedModel.G60_SP))
                {
                    usLastError = 0;

                    executingCommand = CommandType.RetractCash;

                    if (blDispense)
                    {
                        ServiceSyncAsyncRetractCashCDM(blValidate, blAsync);
                    }
                    else
                    {
                        ServiceSyncAsyncRetractCashCIM(blValidate, blAsync);
                    }

                    if (!blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, (UInt32)usLastError, blAsync));
                    }
                }
                else
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)usLastError, string.Empty, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, (UInt32)usLastError, blAsync));
                }
            }
            catch (Exception e)
            {
                usLastError = 1079;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, (uint)usLastError, blAsync));
            }
        }

        protected override void PresentCash(bool blPresentAll = true, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Resources.CTRL_BUSY);
                }

                if ((model == SupportedModel.F56_F53_SP) ||
                    (model == SupportedModel.G730_SP) ||
                    (model == SupportedModel.G750_SP) ||
                    (model == SupportedModel.G960_SP)||
                    (model == SupportedModel.G60_SP))
                {
                    usLastError = 0;

                    executingCommand = CommandType.PresentCash;

                    ServiceSyncAsyncPresentCashCDM(blPresentAll, blAsync);

                    if (!blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.PresentCash, (UInt32)usLastError, blAsync));
                    }
                }
                else
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)usLastError, string.Empty, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.PresentCash, (UInt32)usLastError, blAsync));
                }
            }
            catch (Exception e)
            {
                usLastError = 1080;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.PresentCash, (uint)usLastError, blAsync));
            }
        }

        protected override void CancelLastCommand()
        {
            try
            {
                if (executingService == 0)
                {
                    throw new Exception(Resources.CANCEL_ERROR);
                }

                ServiceAsyncCancelLastCommand();
            }
            catch (Exception e)
            {
                usLastError = 1038;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usLastError, true));
            }
        }

        #endregion Protected Methods

        #region Protected Abstract Methods

        protected abstract void RegisterForEvents(UInt16 hService, bool register, bool blAsync = true);

        #endregion Protected Abstract Methods

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (hServiceCIM != 0)
                {
                    RegisterForEvents(hServiceCIM, false);
                }

                if (hServiceCDM != 0)
                {
                    RegisterForEvents(hServiceCDM, false);
                }

                if (IsConnected)
                {
                    Disconnect();
                }

                if (!blNotFirstInstance)
                {
                    WFS.WFSCleanUp();
                }
                
                pelverexSettings = null;

                pelverexMaintenance = null;
            }

            base.Dispose(disposing);
        }

        #endregion IDisposable Members

        #region Private Methods
        
        private void InitializeCurrencyMaps()
        {
            #region Currency to code

            listCurrencyToCode.Clear();

            listCurrencyToCode.Add("EUR", 1);
            listCurrencyToCode.Add("USD", 2);
            listCurrencyToCode.Add("CNY", 3);
            listCurrencyToCode.Add("HKD", 4);
            listCurrencyToCode.Add("SGD", 5);
            listCurrencyToCode.Add("CHF", 6);
            listCurrencyToCode.Add("MYR", 7);
            listCurrencyToCode.Add("THB", 8);
            listCurrencyToCode.Add("TWD", 9);
            listCurrencyToCode.Add("IDR", 10);
            listCurrencyToCode.Add("GBP", 11);
            listCurrencyToCode.Add("JOD", 12);
            listCurrencyToCode.Add("JPY", 13);
            listCurrencyToCode.Add("EGP", 14);
            listCurrencyToCode.Add("RUB", 15);
            listCurrencyToCode.Add("TRL", 16);
            listCurrencyToCode.Add("PLN", 17);
            listCurrencyToCode.Add("SAR", 18);
            listCurrencyToCode.Add("ZAR", 19);
            listCurrencyToCode.Add("MXN", 20);
            listCurrencyToCode.Add("AUD", 21);
            listCurrencyToCode.Add("NZD", 22);
            listCurrencyToCode.Add("CZK", 23);
            listCurrencyToCode.Add("CAD", 24);
            listCurrencyToCode.Add("QAR", 25);
            listCurrencyToCode.Add("KWD", 26);
            listCurrencyToCode.Add("OMR", 27);
            listCurrencyToCode.Add("PHP", 28);
            listCurrencyToCode.Add("IRR", 29);
            listCurrencyToCode.Add("AED", 30);
            listCurrencyToCode.Add("NOK", 36);
            listCurrencyToCode.Add("CLP", 37);
            listCurrencyToCode.Add("EEK", 38);
            listCurrencyToCode.Add("INR", 39);
            listCurrencyToCode.Add("MOP", 40);
            listCurrencyToCode.Add("MAD", 41);
            listCurrencyToCode.Add("TND", 42);
            listCurrencyToCode.Add("BND", 43);
            listCurrencyToCode.Add("PEI", 44);
            listCurrencyToCode.Add("VEB", 45);
            listCurrencyToCode.Add("COP", 46);
            listCurrencyToCode.Add("KRW", 47);
            listCurrencyToCode.Add("RON", 48);
            listCurrencyToCode.Add("HBD", 49);
            listCurrencyToCode.Add("DKK", 50);
            listCurrencyToCode.Add("SEK", 51);
            listCurrencyToCode.Add("PKR", 52);
            listCurrencyToCode.Add("HRD", 53);
            listCurrencyToCode.Add("HUF", 54);
            listCurrencyToCode.Add("VND", 55);
            listCurrencyToCode.Add("BRL", 56);
            listCurrencyToCode.Add("NGN", 57);
            listCurrencyToCode.Add("UAH", 58);
            listCurrencyToCode.Add("KES", 59);
            listCurrencyToCode.Add("LKR", 60);
            listCurrencyToCode.Add("ISK", 61);
            listCurrencyToCode.Add("GHC", 62);
            listCurrencyToCode.Add("LTL", 68);
            listCurrencyToCode.Add("ZMK", 69);
            listCurrencyToCode.Add("BNG", 70);
            listCurrencyToCode.Add("ARS", 71);
            listCurrencyToCode.Add("LVL", 72);
            listCurrencyToCode.Add("ETB", 76);
            listCurrencyToCode.Add("CRC", 94);
            listCurrencyToCode.Add("LAK", 97);
            listCurrencyToCode.Add("LBP", 156);
            listCurrencyToCode.Add("GGP", 163);
            listCurrencyToCode.Add("ILS", 170);
            listCurrencyToCode.Add("DDK2", 173);
            listCurrencyToCode.Add("IMP", 174);
            listCurrencyToCode.Add("JEP", 175);

            #endregion Currency to code

            #region Code to currency

            listCodeToCurrency.Clear();
            foreach (KeyValuePair<string, byte> kvp in listCurrencyToCode)
            {
                listCodeToCurrency.Add(kvp.Value, kvp.Key);
            }

            #endregion Code to currency

            #region Denomination to code

            listDenominationToCode.Clear();

            // Bills
            listDenominationToCode.Add(1, 1);
            listDenominationToCode.Add(2, 2);
            listDenominationToCode.Add(5, 3);
            listDenominationToCode.Add(10, 4);
            listDenominationToCode.Add(20, 5);
            listDenominationToCode.Add(50, 6);
            listDenominationToCode.Add(100, 7);
            listDenominationToCode.Add(200, 8);
            listDenominationToCode.Add(500, 9);
            listDenominationToCode.Add(1000, 10);
            listDenominationToCode.Add(2000, 11);
            listDenominationToCode.Add(5000, 12);
            listDenominationToCode.Add(10000, 13);
            listDenominationToCode.Add(20000, 14);
            listDenominationToCode.Add(50000, 15);
            listDenominationToCode.Add(100000, 16);
            listDenominationToCode.Add(200000, 17);
            listDenominationToCode.Add(500000, 18);
            listDenominationToCode.Add(1000000, 19);
            listDenominationToCode.Add(2000000, 20);
            listDenominationToCode.Add(5000000, 21);
            listDenominationToCode.Add(10000000, 22);
            listDenominationToCode.Add(20000000, 23);
            listDenominationToCode.Add(50000000, 24);
            listDenominationToCode.Add(100000000, 25);

            // Coins
            listDenominationToCode.Add((float)0.1, 26);
            listDenominationToCode.Add((float)0.2, 27);
            listDenominationToCode.Add((float)0.5, 28);
            listDenominationToCode.Add((float)0.25, 29);

            listDenominationToCode.Add((float)3, 30);

            listDenominationToCode.Add((float)25, 31);
            listDenominationToCode.Add((float)250, 32);
            listDenominationToCode.Add((float)2500, 33);
            listDenominationToCode.Add((float)25000, 34);
            listDenominationToCode.Add((float)250000, 35);
            listDenominationToCode.Add((float)2500000, 36);
            listDenominationToCode.Add((float)25000000, 37);

            listDenominationToCode.Add((float)300000, 38);

            #endregion Denomination to code

            #region Code to denomination

            listCodeToDenomination.Clear();
            foreach (KeyValuePair<float, byte> kvp in listDenominationToCode)
            {
                listCodeToDenomination.Add(kvp.Value, kvp.Key);
            }

            #endregion Code to denomination
        }

        #endregion Private Methods
    }
}
