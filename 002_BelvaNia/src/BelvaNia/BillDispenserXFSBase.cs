using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WFSImplementation;

namespace BelvaNia
{
    internal abstract class BillDispenserXFSBase : DeviceControllerXFSBase
    {
        // Service, user, system and execute event classes.
        private const uint RegisteredEventClasses = 0x0F;

        public BillDispenserXFSBase() : base()
        {

        }

        public override void Init(SupportedModel model)
        {
            this.model = model;

            switch (this.model)
            {
                case SupportedModel.F56_F53_SP:
                case SupportedModel.F510_SP:
                    mServiceProviderNameCDM = "FJSERV_GCDM";
                    break;
            }

            strLogPath = GetXFSLogPath();
            pelverexSettings = new BelvaNia.Settings();
            pelverexSettings.Init(model);
            pelverexSettings.ReadSettings();

            pelverexMaintenance.Init(this.model);
        }

        public override bool IsConnected
        {
            get
            {
                return ((pAppIDCDM != IntPtr.Zero) && (hServiceCDM != 0));
            }
        }

        protected override void Connect(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                int lActualResult = 0;
                usLastError = 0;
                executingCommand = CommandType.Connect;
                executingService = 0;
                executingRequest = 0;
                pAppIDCDM = new IntPtr();

                if ((lActualResult = WFS.WFSCreateAppHandle(ref pAppIDCDM)) == (int)WFS.WFS_SUCCESS)
                {
                    if (blAsync)
                    {
                        ServiceAsyncOpen(pAppIDCDM, mServiceProviderNameCDM, ref hServiceCDM, "CDM");
                    }
                    else
                    {
                        if ((lActualResult = ServiceOpen(pAppIDCDM, mServiceProviderNameCDM, ref hServiceCDM, "CDM")) == (int)WFS.WFS_SUCCESS)
                        {
                            FreePointers();
                            RegisterForEvents(hServiceCDM, true);
                            executingReconnect = false;
                            ExtractCDMSupportedBankNotes();
                        }
                        else
                        {
                            NotifyError("CDM", lActualResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    NotifyError("CDM", lActualResult);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)UserErrorCodes.General;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
            }
        }

        protected override void Disconnect(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.Disconnect)
                {
                    if (executingCommand != CommandType.None)
                    {
                        throw new Exception(Properties.Resources.CTRL_BUSY);
                    }
                    if (hServiceCDM != 0)
                    {
                        usLastError = 0;
                        executingCommand = CommandType.Disconnect;
                        executingService = 0;
                        executingRequest = 0;
                        if (blAsync)
                        {
                            ServiceAsyncClose(hServiceCDM, "CDM");
                        }
                        else
                        {
                            WFS.WFSClose(hServiceCDM);
                            hServiceCDM = 0;
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        throw new Exception(Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)UserErrorCodes.Disconnect;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, blAsync));
            }
        }

        private void ExtractCDMSupportedBankNotes()
        {
            RegistryKey rKey = null;
            string strCurrencyID = string.Empty;
            UInt32 ulValues;
            List<WFSCIM.WFSCIMNOTETYPE> noteTypes = new List<WFSCIM.WFSCIMNOTETYPE>();
            try
            {
                for (int i = 1; i <= 99; i++)
                {
                    rKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Fujitsu\GBDU\HandlingNoteInfo-{0:d2}", i), false);
                    if (rKey != null)
                    {
                        strCurrencyID = (string)rKey.GetValue("bdu_curid", string.Empty);
                        ulValues = Convert.ToUInt32(rKey.GetValue("bdu_value", 0));
                        noteTypes.Add(new WFSCIM.WFSCIMNOTETYPE()
                        {
                            cCurrencyID = Encoding.ASCII.GetBytes(strCurrencyID),
                            ulValues = ulValues
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)UserErrorCodes.ReadSettings;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }

            bankNotes = noteTypes.ToArray();
        }

        protected override void WndProc(ref Message m)
        {
            WFS.WFSRESULT lpResult;
            switch ((WFS.WFSEvents)m.Msg)
            {
                //Open session to the Service Provider interface to retrieve and exchange status and command information.
                case WFS.WFSEvents.WFS_OPEN_COMPLETE:
                    lpResult = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
                    WFS.WFSFreeResult(m.LParam);
                    if (lpResult.hService == hServiceCDM)
                    {
                        FreePointers();
                        if (lpResult.hResult == (int)WFS.WFS_SUCCESS)
                        {
                            hServiceCDM = lpResult.hService;
                            RegisterForEvents(hServiceCDM, true, true);
                            ExtractCDMSupportedBankNotes();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, true));
                            executingReconnect = false;
                        }
                        else
                        {
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, true));
                            executingReconnect = false;
                        }
                    }
                    break;

                case WFS.WFSEvents.WFS_CLOSE_COMPLETE:
                    lpResult = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
                    WFS.WFSFreeResult(m.LParam);
                    if (lpResult.hService == hServiceCDM)
                    {
                        hServiceCDM = 0;
                        pAppIDCDM = IntPtr.Zero;
                        if (lpResult.hResult == (int)WFS.WFS_SUCCESS)
                        {
                            if (hServiceCIM != 0)
                            {
                                ServiceAsyncClose(hServiceCIM, "CIM");
                            }
                            else
                            {
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, true));
                                if (executingReconnect)
                                {
                                    BeginReconnectRoutine(true);
                                }
                            }
                        }
                        else
                        {
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, true));
                            executingReconnect = false;
                        }
                    }
                    break;

                case WFS.WFSEvents.WFS_GETINFO_COMPLETE:
                    WndProcInfo(m);
                    break;

                case WFS.WFSEvents.WFS_EXECUTE_COMPLETE:
                    WndProcExecute(m);
                    break;

                case WFS.WFSEvents.WFS_EXECUTE_EVENT:
                case WFS.WFSEvents.WFS_SERVICE_EVENT:
                case WFS.WFSEvents.WFS_USER_EVENT:
                case WFS.WFSEvents.WFS_SYSTEM_EVENT:
                    WndProcEvent(m);
                    break;
            }
            base.WndProc(ref m);
        }

        private void WndProcInfo(Message m)
        {
            WFS.WFSRESULT lpResult = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
            if (lpResult.hService == hServiceCDM)
            {
                switch (lpResult.dwEventID)
                {
                    case (uint)WFSCDM.CDMInfoCommands.WFS_INF_CDM_CASH_UNIT_INFO:
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, (uint)usLastError, true));
                        }
                        else
                        {
                            ExtractCDMCashUnits(lpResult.lpBuffer, ref cashUnitsGet);
                            WFS.WFSFreeResult(m.LParam);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnitsGet.ToArray(), (uint)usLastError, true));
                        }
                        break;

                    case (uint)WFSCDM.CDMInfoCommands.WFS_INF_CDM_STATUS:
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                        else
                        {
                            switch (executingCommand)
                            {
                                case CommandType.GetState:
                                    ExtractCDMStatus(lpResult.lpBuffer, ref deviceState);
                                    WFS.WFSFreeResult(m.LParam);
                                    ServiceAsyncGetCapabilitiesCDM();
                                    break;

                                default:
                                    byte[] sensorStates = new byte[0];
                                    ExtractCDMSensorStatus(lpResult.lpBuffer, ref sensorStates);
                                    WFS.WFSFreeResult(m.LParam);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, sensorStates, (uint)usLastError, true));
                                    break;
                            }
                        }
                        break;

                    case (uint)WFSCDM.CDMInfoCommands.WFS_INF_CDM_CAPABILITIES:
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError, true));
                        }
                        else
                        {
                            ExtractCDMCapabilities(lpResult.lpBuffer, ref deviceState);

                            WFS.WFSFreeResult(m.LParam);

                            if (bankNotes != null)
                            {
                                List<Currency> IOCurrencies = new List<Currency>();
                                foreach (WFSCIM.WFSCIMNOTETYPE bankNote in bankNotes)
                                {
                                    Currency c = new Currency(Encoding.ASCII.GetString(bankNote.cCurrencyID), bankNote.ulValues, bankNote.usNoteID);
                                    if (!IOCurrencies.Contains(c))
                                    {
                                        IOCurrencies.Add(c);
                                    }
                                }
                                deviceState.SupportedCurrencies = IOCurrencies.ToArray();
                                deviceState.AvailableCurrencies = IOCurrencies.ToArray();
                            }

                            switch (model)
                            {
                                //Status query support for the CIM interface.
                                case SupportedModel.G60_SP:
                                case SupportedModel.G600_SP:
                                case SupportedModel.G750_SP:
                                case SupportedModel.GSR50_SP:
                                case SupportedModel.G730_SP:
                                case SupportedModel.G960_SP:
                                    ServiceAsyncGetStatusCIM();
                                    break;

                                case SupportedModel.F56_F53_SP:
                                case SupportedModel.F510_SP:
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError, true));
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        private void WndProcExecute(Message m)
        {
            WFS.WFSRESULT lpResult = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
            if (lpResult.hService == hServiceCDM)
            {
                switch (lpResult.dwEventID)
                {
                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_START_EXCHANGE:
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                            ServiceAsyncCancelLastCommand();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                        else if (executingCommand == CommandType.SetDeviceCashUnits)
                        {
                            ServiceAsyncSetCDMCashUnitsEnd(cashUnitsExchange);
                        }
                        else if (executingCommand == CommandType.RefillUnit)
                        {
                            ServiceAsyncRefillUnitEnd(cuInOperation, m.LParam);
                        }
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_END_EXCHANGE:
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                        else if (executingCommand == CommandType.SetDeviceCashUnits)
                        {
                            switch (model)
                            {
                                case SupportedModel.G60_SP:
                                case SupportedModel.G600_SP:
                                case SupportedModel.G750_SP:
                                case SupportedModel.GSR50_SP:
                                case SupportedModel.G730_SP:
                                case SupportedModel.G960_SP:
                                    ServiceAsyncSetCIMCashUnitsStart();
                                    break;

                                case SupportedModel.F56_F53_SP:
                                case SupportedModel.F510_SP:
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                                    break;
                            }
                        }
                        else
                        {
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_SET_TELLER_INFO:
                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_SET_CASH_UNIT_INFO:
                        WFS.WFSFreeResult(m.LParam);
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE:
                        var dispenseCounts = ExtractCDMDispenseCounts(lpResult.lpBuffer);
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, dispenseCounts, (uint)usLastError, true));
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_OPEN_SHUTTER:
                        WFS.WFSFreeResult(m.LParam);
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError, true));
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_CLOSE_SHUTTER:
                        WFS.WFSFreeResult(m.LParam);
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError, true));
                        break;

                    case (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RESET:
                        WFS.WFSFreeResult(m.LParam);
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, true));
                        }
                        else if (hServiceCIM != 0)
                        {
                            ServiceAsyncResetDeviceCIM();
                        }
                        else
                        {
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, true));
                        }
                        break;

                    default:
                        WFS.WFSFreeResult(m.LParam);
                        if (lpResult.hResult != (int)WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", lpResult);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        break;
                }
            }
            if (blCancellingLastCommand)
            {
                blCancellingLastCommand = false;
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usLastError, true));
            }
        }

        private void WndProcEvent(Message m)
        {
            WFS.WFSRESULT lpResult = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
            EventClass eventClass = (m.Msg == (int)WFS.WFSEvents.WFS_USER_EVENT ? EventClass.UserEvent
                : m.Msg == (int)WFS.WFSEvents.WFS_SYSTEM_EVENT ? EventClass.SystemEvent : EventClass.ServiceEvent);

            EventType eventType = EventType.None;
            UnitEventArgs unitEventArgs = null;

            if (lpResult.hService == hServiceCDM)
            {
                switch (lpResult.dwEventID)
                {
                    case (uint)WFSCDM.CDMMessages.WFS_USRE_CDM_CASHUNITTHRESHOLD:
                        eventType = EventType.CashUnitThreshold;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnit(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_CASHUNITINFOCHANGED:
                        eventType = EventType.CashUnitInfoChanged;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnit(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCIM.CIMMessages.WFS_EXEE_CIM_CASHUNITERROR:
                        eventType = EventType.CashUnitError;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnitError(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_DELAYEDDISPENSE:
                        eventType = EventType.DelayedDispense;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_DEVICEPOSITION:
                        eventType = EventType.DevicePosition;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMDevicePosition(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_INCOMPLETEDISPENSE:
                        eventType = EventType.IncompleteDispense;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_INPUT_P6:
                        eventType = EventType.InputP6;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_ITEMSPRESENTED:
                        eventType = EventType.ItemsPresented;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_ITEMSTAKEN:
                        eventType = EventType.ItemsTaken;
                        if (lpResult.lpBuffer != IntPtr.Zero)
                        {
                            WFS_CDM_POSITION eNumValue = (WFS_CDM_POSITION)(UInt16)Marshal.PtrToStructure(lpResult.lpBuffer, typeof(ushort));
                            unitEventArgs = new UnitEventArgs(eventClass, eventType, eNumValue.ToString());
                        }
                        break;

                    case (uint)WFSCIM.CIMMessages.WFS_SRVE_CIM_ITEMSINSERTED:
                        eventType = EventType.MediaDetected;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMItemPosition(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_NOTEERROR:
                        eventType = EventType.NoteError;
                        if (lpResult.lpBuffer != IntPtr.Zero)
                        {
                            WFSCDM.WFS_CDM_NOTE_ERROR eNumValue = (WFSCDM.WFS_CDM_NOTE_ERROR)(UInt16)Marshal.PtrToStructure(lpResult.lpBuffer, typeof(UInt16));
                            unitEventArgs = new UnitEventArgs(eventClass, eventType, eNumValue.ToString());
                        }
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_PARTIALDISPENSE:
                        eventType = EventType.PartialDispense;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_POWER_SAVE_CHANGE:
                        eventType = EventType.PowerSaveChange;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_SAFEDOORCLOSED:
                        eventType = EventType.SafeDoorClosed;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_SAFEDOOROPEN:
                        eventType = EventType.SafeDoorOpen;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_SUBDISPENSEOK:
                        eventType = EventType.SubDispenseOK;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_COUNTS_CHANGED:
                        eventType = EventType.CountsChanged;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractCDMCounts(lpResult.lpBuffer));
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_EXEE_CDM_STARTDISPENSE:
                        eventType = EventType.StartDispense;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_DEVICE_STATUS:
                        eventType = EventType.DeviceStatus;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_APP_DISCONNECT:
                        eventType = EventType.AppDisconnect;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_HARDWARE_ERROR:
                        eventType = EventType.HardwareError;
                        unitEventArgs = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(lpResult.lpBuffer));
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_FRAUD_ATTEMPT:
                        eventType = EventType.FraudAttempt;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_LOCK_REQUESTED:
                        eventType = EventType.LockRequested;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_SOFTWARE_ERROR:
                        eventType = EventType.SoftwareError;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_USER_ERROR:
                        eventType = EventType.UserError;
                        break;

                    case (uint)WFSCDM.CDMMessages.WFS_SRVE_CDM_TELLERINFOCHANGED:
                        eventType = EventType.TellerInfoChanged;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_UNDELIVERABLE_MSG:
                        eventType = EventType.UndeliverableMessage;
                        break;

                    case (uint)WFS.WFS_SYSTEM_EVENT_TYPES.WFS_SYSE_VERSION_ERROR:
                        eventType = EventType.VersionError;
                        break;
                }
            }

            WFS.WFSFreeResult(m.LParam);

            if (unitEventArgs == null)
            {
                InvokeUnitEvent(new UnitEventArgs(eventClass, eventType));
            }
            else
            {
                InvokeUnitEvent(unitEventArgs);
            }
        }

        protected override object GetDeviceState(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = 0;
                    executingCommand = CommandType.GetState;
                    executingService = 0;
                    executingRequest = 0;
                    deviceState = new DeviceState();
                    listIPToFree = new List<IntPtr>();
                    if (blAsync)
                    {
                        ServiceAsyncGetStatusCDM();
                    }
                    else
                    {
                        ServiceGetStatusAndCapsCDM();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.GetStatus;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (uint)usLastError, blAsync));
            }

            if (blAsync)
            {
                return null;
            }

            return deviceState;
        }

        protected override object GetDeviceCashUnits(bool blAsync = true)
        {
            try
            {
                if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = 0;
                    executingService = 0;
                    executingRequest = 0;
                    cashUnitsGet = new List<CashUnit>();

                    if (blAsync)
                    {
                        ServiceAsyncGetCashUnitsCDM();
                    }
                    else
                    {
                        ServiceGetCashUnitsCDM();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnitsGet != null ? cashUnitsGet.ToArray<CashUnit>() : null, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.INVALID_STATE);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.GetCashUnits;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, (uint)usLastError, blAsync));
            }

            if (blAsync)
            {
                return null;
            }

            if (cashUnitsGet == null)
            {
                return null;
            }

            return cashUnitsGet.ToArray<CashUnit>();
        }

        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if ((cashUnits == null) || (cashUnits.Where<CashUnit>((u) => u.CashUnitDeviceType == ControllerDeviceType.Bill).Count<CashUnit>() == 0))
                {
                    usLastError = (UInt16)UserErrorCodes.WrongArguments;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
                }
                else if (pAppIDCDM != IntPtr.Zero)
                {
                    cashUnits = cashUnits.Where<CashUnit>((c) => c.CashUnitDeviceType == ControllerDeviceType.Bill).ToArray<CashUnit>();
                    usLastError = 0;
                    executingCommand = CommandType.SetDeviceCashUnits;
                    executingService = 0;
                    executingRequest = 0;
                    cashUnitsExchange = cashUnits;
                    if (blAsync)
                    {
                        ServiceAsyncSetCDMCashUnitsStart();
                    }
                    else
                    {
                        ServiceSetCDMCashUnits(cashUnits);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.SetCashUnits;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
            }
        }

        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = 0;
                    executingCommand = CommandType.ResetUnit;
                    executingService = 0;
                    executingRequest = 0;
                    if (blAsync)
                    {
                        ServiceAsyncResetDeviceCDM();
                    }
                    else
                    {
                        ServiceResetDeviceCDM();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.START_SVC);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.ResetDevice;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
            }
        }

        protected override object GetIOPortReading(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = 0;
                    executingCommand = CommandType.GetIOPort;
                    executingService = 0;
                    executingRequest = 0;
                    if (blAsync)
                    {
                        ServiceAsyncGetStatusCDM();
                    }
                    else
                    {
                        ServiceGetSensorStatusCDM();
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, wfsIOPortInfo.szIOPort, (uint)usLastError, blAsync));
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.UNIT_STATE);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.GetIOPort;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, (uint)usLastError, blAsync));
            }

            if (blAsync)
            {
                return null;
            }
            return wfsIOPortInfo.szIOPort;
        }

        protected override void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                if ((executingCommand != CommandType.None) || (pAppIDCDM == IntPtr.Zero))
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if (mode == ShutterMode.Dispense)
                {
                    usLastError = 0;
                    executingCommand = CommandType.OpenShutter;
                    executingService = 0;
                    executingRequest = 0;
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
                    throw new Exception(Properties.Resources.UNSUPPORTED_ERROR);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.OpenShutter;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError, blAsync));
            }
        }

        protected override void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {
            try
            {
                if ((executingCommand != CommandType.None) || (pAppIDCDM == IntPtr.Zero))
                {
                    throw new Exception(Properties.Resources.CTRL_BUSY);
                }
                if (mode == ShutterMode.Dispense)
                {
                    usLastError = 0;
                    executingCommand = CommandType.CloseShutter;
                    executingService = 0;
                    executingRequest = 0;
                    if (blAsync)
                    {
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
                    throw new Exception(Properties.Resources.UNSUPPORTED_ERROR);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.CloseShutter;
                strLastError = exception.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError, blAsync));
            }
        }

        protected override void RegisterForEvents(ushort hService, bool register, bool blAsync = true)
        {
            try
            {
                int lActualResult = 0;
                if (register)
                {
                    lActualResult = WFS.WFSRegister(hService, RegisteredEventClasses, wndHandle);
                }
                else
                {
                    lActualResult = WFS.WFSDeregister(hService, RegisteredEventClasses, wndHandle);
                }
                if (lActualResult != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CDM", lActualResult);
                }
            }
            catch (Exception exception)
            {
                usLastError = (UInt16)UserErrorCodes.RegisterForEvent;
                strLastError = exception.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, blAsync));
            }
        }

        private String GetXFSLogPath()
        {
            String strLogPath = String.Empty;
            try
            {
                string strRegPath = @"SOFTWARE\Fujitsu\GBDU\Parameters\";
                RegistryKey paraKey = Registry.LocalMachine.OpenSubKey(strRegPath, false);
                if (paraKey != null)
                {
                    FileInfo fileInfo = new FileInfo((string)paraKey.GetValue("DCTracePath", string.Empty));
                    strLogPath = fileInfo.DirectoryName;
                    paraKey.Close();
                }
            }
            catch (Exception ex)
            {
                usLastError = (UInt16)UserErrorCodes.GetLogPath;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, false));
            }

            return strLogPath;
        }
    }
}
