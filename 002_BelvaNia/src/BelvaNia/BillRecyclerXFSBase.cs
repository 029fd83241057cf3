/*
 * Drives a bill recycler through two XFS services, a dispenser (CDM) and an acceptor (CIM), behind
 * the controller's generic command interface. ExecuteCommand and the base class send each
 * CommandType to a method that, in most cases, refuses to start while executingCommand is set and
 * records the new command. It then either makes blocking Service* calls and raises the completion
 * at once, or queues an asynchronous XFS request. Replies come back as window messages to WndProc,
 * which hands them to WndProcInfo, WndProcExecute or WndProcEvent. Those handlers read and free
 * each result and then either queue the next step of a chain (usually CDM first, then CIM) or
 * raise the completion. Fields such as the service handles, deviceState, cashUnitsGet,
 * cuInOperation, bankNotes and the P6 lists carry data between steps, so chain steps must run in
 * the order the handlers issue them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using WFSImplementation;
using System.IO;
using System.Windows.Forms;

namespace BelvaNia
{
    /// <summary>
    /// Used for G60, GSR50, G600, G730, G750 and G960
    /// </summary>
    internal abstract class BillRecyclerXFSBase : DeviceControllerXFSBase
    {
        /// <summary>
        /// Result codes that the CDM end-exchange handler accepts like success, so the
        /// SetDeviceCashUnits chain still goes on to the CIM side when usLastError holds one of
        /// them. The constructor fills the list once and nothing in this class changes it
        /// afterwards.
        /// </summary>
        protected List<ushort> ignorableWarnings;
        /// <summary>
        /// Notes passed to the last asynchronous SetAcceptedNotes. After the configure-notetypes
        /// command succeeds they become deviceState.AvailableCurrencies, and every state query uses
        /// them when AvailableCurrencies is still null. While this is null, state queries report
        /// every supported currency as available.
        /// </summary>
        protected Currency[] availNotes;

        #region Public members

        /// <summary>
        /// Executes command from the list of <see cref="CommandType"/> enumeration. This is used from main interface of the controller. <seealso cref="DeviceControllerBase"/>
        /// </summary>
        /// <param name="cmdType">Specifies command.</param>
        /// <param name="blAsync">Specifies asynchronous or synchronous execution of command.</param>
        /// <param name="cmdArgs">Specifies arguments for command.</param>
        public override object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null)
        {
            // cmdArgs is read by position and cast directly, so each listed command needs its
            // arguments in the order and types used below. A missing array or a wrong type throws
            // out of this method instead of being turned into an error event. Only AcceptCash,
            // GetNoteSignature and the base call assign retObj; the other commands report only
            // through events.
            object retObj = null;
            switch (cmdType)
            {
                case CommandType.AcceptCash:
                    retObj = AcceptCash((bool)cmdArgs[0], blAsync); break;
                case CommandType.RollbackAcceptCash:
                    RollbackAcceptCash(blAsync); break;
                case CommandType.RetractCash:
                    RetractCash((bool)cmdArgs[0], (bool)cmdArgs[1], blAsync); break;
                case CommandType.PresentCash:
                    PresentCash((bool)cmdArgs[0], blAsync); break;
                case CommandType.ScanMedia:
                    ScanMedia((string)cmdArgs[0]); break;
                case CommandType.SetAcceptedNotes:
                    SetAcceptedNotes((Currency[])cmdArgs[0], blAsync); break;
                case CommandType.EmptyUnit:
                    // An explicit CashUnit[] as the first argument empties the named units. Any
                    // other argument, or no arguments, falls back to the settings-driven empty,
                    // whose purge options come from pelverexSettings.
                    if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(CashUnit[])))
                        EmptyUnit((CashUnit[])cmdArgs[0], blAsync);
                    else
                    {
                        // CurrentSettings may be null before any settings were read. An empty list
                        // then leaves both defaults below in force.
                        List<SettingEntry> settings = pelverexSettings.CurrentSettings != null ?
                            ((SettingEntry[])pelverexSettings.CurrentSettings).ToList() : new List<SettingEntry>();

                        // Defaults used when the settings have no matching entry: no purge, and
                        // stackers-only mode.
                        bool purge = false;
                        PurgeMode pMode = PurgeMode.StackersOnly;
                        try
                        {
                            // Purge is stored as numeric text and converted with Convert.ToInt32
                            // and then Convert.ToBoolean. "1" gives true, "0" gives false, and any
                            // other non-zero number also gives true. A non-string or empty value
                            // keeps the default, and non-numeric text throws into the catch below.
                            if (settings.Where(s => s.Name.Equals("Purge")).Count() > 0)
                            {
                                object value = settings.First(s => s.Name.Equals("Purge")).Value;
                                if (value.GetType() == typeof(string) && !String.IsNullOrEmpty((string)value))
                                    purge = Convert.ToBoolean(Convert.ToInt32((string)value));
                            }

                            // PurgeTarget text is cast straight to PurgeMode, so "2" gives
                            // (PurgeMode)2. The cast does not check that the number is a defined
                            // member of the enum.
                            if (settings.Where(s => s.Name.Equals("PurgeTarget")).Count() > 0)
                            {
                                object value = settings.First(s => s.Name.Equals("PurgeTarget")).Value;
                                if (value.GetType() == typeof(string) && !String.IsNullOrEmpty((string)value))
                                    pMode = (PurgeMode)Convert.ToInt32((string)value);
                            }
                        }
                        catch (Exception ex) { InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)1077, ex.Message, model)); }
                        // Runs even after a parse failure, because the catch only raises error
                        // 1077. For example, a valid Purge of "1" with PurgeTarget "x" still
                        // empties with purge true and the stackers-only default.
                        EmptyUnit(blAsync, purge, pMode);
                    } 
                    break;
                case CommandType.RefillUnit:
                    RefillUnit((CashUnit[])cmdArgs[0], blAsync); break;
                case CommandType.ExtractTransactions:
                    // ExtractTransactions queues the save request through GetBVInfo. Its file name
                    // arrives later in the WndProcExecute case for that command.
                    GetBVInfo(); break;
                case CommandType.GetP6NoteImages:
                    GetP6NoteImages((P6SignatureLevel[])cmdArgs[0]); break;
                case CommandType.GetNoteSignature:
                    // GetNoteSignature is called here with its default blAsync of true, so retObj
                    // is null and the images come only with the GetNoteSignature completion event.
                    retObj = GetNoteSignature((NoteCategory)cmdArgs[0], (ushort)cmdArgs[1]); break;
                case CommandType.MiniSelfAudit:
                    MiniSelfAudit((CashUnitPosition)cmdArgs[0], (uint)cmdArgs[1], blAsync); break;
                case CommandType.SelfAudit:
                    // Four arguments: source position, destination position, count, and at index 3
                    // the count-from-source flag. blAsync comes from this call, not from cmdArgs.
                    SelfAudit((CashUnitPosition)cmdArgs[0], (CashUnitPosition)cmdArgs[1], (uint)cmdArgs[2], blAsync, (bool)cmdArgs[3]); break;
                default:
                    // Commands with no case above, such as Connect or GetState, go to the base
                    // ExecuteCommand unchanged, and its return value is passed back.
                    retObj = base.ExecuteCommand(cmdType, blAsync, cmdArgs); break;
            }

            // Null for every command except those whose case assigns retObj.
            return retObj;
        }

        /// <summary>
        /// Fills ignorableWarnings with the codes from 5681 up to but not including 5696. That is
        /// 15 consecutive values, 5681 through 5695.
        /// </summary>
        public BillRecyclerXFSBase()
        {
            ignorableWarnings = new List<ushort>();
            for (ushort warning = 5681; warning < 5696; warning++)
                ignorableWarnings.Add(warning);
        }

        /// <summary>
        /// Initialize vendor device controller. This sets property values for the controller and must be executed as a first method of the controller. <seealso cref="DeviceControllerBase"/>
        /// </summary>
        /// <param name="model">Specifies supported model</param>
        public override void Init(SupportedModel model)
        {
            // Setup only happens while disconnected. Calling Init after a successful Connect keeps
            // the earlier model, service names and settings.
            if (!IsConnected)
            {
                this.model = model;
                // Each model maps to a pair of logical service names, one for the dispenser and
                // one for the acceptor, and Connect opens them in that order. G750_SP and G730_SP
                // share a pair. Models without a case, such as F56_F53_SP or F510_SP, keep
                // whatever names the fields already held.
                switch (this.model)
                {
                    case SupportedModel.G60_SP:
                        mServiceProviderNameCDM = "FJSERV_G60CDM";
                        mServiceProviderNameCIM = "FJSERV_G60CIM";
                        break;
                    case SupportedModel.G600_SP:
                        mServiceProviderNameCDM = "FJSERV_CDM";
                        mServiceProviderNameCIM = "FJSERV_CIM";
                        break;
                    case SupportedModel.G750_SP:
                    case SupportedModel.G730_SP:
                        mServiceProviderNameCDM = "FJSERV_XCDM";
                        mServiceProviderNameCIM = "FJSERV_XCIM";
                        break;
                    case SupportedModel.GSR50_SP:
                        mServiceProviderNameCDM = "FJSERV_GSR50CDM";
                        mServiceProviderNameCIM = "FJSERV_GSR50CIM";
                        break;
                    case SupportedModel.G960_SP:
                        mServiceProviderNameCDM = "FJSERV_G960CDM";
                        mServiceProviderNameCIM = "FJSERV_G960CIM";
                        break;
                }

                // The log path depends on this.model, so it is read only after the model is
                // assigned. GetXFSLogPath returns an empty string when no key matches the model.
                strLogPath = GetXFSLogPath();

                // Settings are initialised and read for the chosen model before maintenance is set
                // up. ExecuteCommand's settings-driven EmptyUnit and RefillUnit read
                // pelverexSettings later.
                pelverexSettings.Init(this.model);
                pelverexSettings.ReadSettings();
                pelverexMaintenance.Init(this.model);
            }
        }

        /// <summary>
        /// Receives the XFS completion and event messages sent to this window. Each handled message
        /// carries a WFSRESULT pointer in LParam. Message numbers not listed in the switch are only
        /// passed to the base window procedure.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            WFS.WFSRESULT res;

            switch ((WFS.WFSEvents)m.Msg)
            {
                case WFS.WFSEvents.WFS_OPEN_COMPLETE:
                    #region WFS_OPEN_COMPLETE
                    // The result is copied into a managed structure and the unmanaged block is
                    // freed at once. Everything below reads the copy; lpBuffer is not used in this
                    // case.
                    res = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
                    WFS.WFSFreeResult(m.LParam);

                    // Open replies arrive in chain order. A CDM success opens CIM, and a CIM
                    // success registers events and queues the supported-banknote query; Connect
                    // completes only when that query replies in WndProcInfo. The comparisons rely
                    // on hServiceCIM and hServiceCDM already holding the handles of the pending
                    // opens.
                    if (res.hService == hServiceCIM)
                    {
                        FreePointers();
                        // Any CIM open reply, success or failure, ends a reconnect in progress, so
                        // a later close does not restart it.
                        executingReconnect = false;

                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", res);
                            // A failed CIM open completes Connect with the error at once. The CDM
                            // service opened in the previous step stays open.
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError));
                        }
                        else
                        {
                            hServiceCIM = res.hService;
                            // Events are registered on each service as soon as it opens. For CIM
                            // this happens before the banknote query that finishes Connect.
                            RegisterForEvents(hServiceCIM, true, true);
                            ServiceAsyncSupportedBankNotesGet();
                        }

                    }
                    else if (res.hService == hServiceCDM)
                    {
                        FreePointers();
                        // A CDM success opens CIM next with the CIM application handle that
                        // Connect created earlier. A failure never opens CIM: Connect completes
                        // with the CDM error and any reconnect is abandoned.
                        if (res.hResult == (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            hServiceCDM = res.hService;
                            RegisterForEvents(hServiceCDM, true, true);
                            ServiceAsyncOpen(pAppIDCIM, mServiceProviderNameCIM, ref hServiceCIM, "CIM");
                        }
                        else
                        {
                            NotifyError("CDM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError));
                            executingReconnect = false; 
                        }
                    }
                    break;
                #endregion
                case WFS.WFSEvents.WFS_CLOSE_COMPLETE:
                    #region WFS_CLOSE_COMPLETE
                    res = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
                    WFS.WFSFreeResult(m.LParam);

                    // Close replies arrive in the reverse chain. Disconnect closes CDM first, the
                    // CDM branch below closes CIM if it is still open, and Disconnect completes
                    // after the CIM close, or straight after the CDM close when CIM was never
                    // open.
                    if (res.hService == hServiceCIM)
                    {
                        // Clearing the handle and application id makes IsConnected false.
                        // bankNotes is dropped so that no banknote list outlives the connection.
                        hServiceCIM = 0;
                        pAppIDCIM = IntPtr.Zero;
                        bankNotes = null;
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", res);
                        
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError));
                        // For a close started as part of a reconnect, the reconnect routine runs
                        // again only after Disconnect has been reported.
                        if (executingReconnect)
                            BeginReconnectRoutine(true);
                        
                    }
                    else if (res.hService == hServiceCDM)
                    {
                        hServiceCDM = 0;
                        pAppIDCDM = IntPtr.Zero;
                        if (res.hResult == (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            // CIM is closed only after a successful CDM close, so a CDM close
                            // failure leaves the CIM service open.
                            if (hServiceCIM != 0)
                                ServiceAsyncClose(hServiceCIM, "CIM");
                            else
                            {
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError));
                                if (executingReconnect)
                                    BeginReconnectRoutine(true);
                            }
                        }
                        else
                        {
                            // A failed CDM close reports Disconnect with the error, leaves CIM
                            // open and abandons any reconnect.
                            NotifyError("CDM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError));
                            executingReconnect = false;
                        }
                    }
                    break;
                #endregion
                case WFS.WFSEvents.WFS_GETINFO_COMPLETE:
                    #region WFS_GETINFO_COMPLETE
                    // GetInfo replies go to a handler that matches the service handle and then the
                    // info category.
                    WndProcInfo(m);
                    break;
                #endregion
                case WFS.WFSEvents.WFS_EXECUTE_COMPLETE:
                    #region WFS_EXECUTE_COMPLETE
                    // Execute replies may advance a multi-step command or complete it.
                    WndProcExecute(m);
                    break;
                #endregion
                case WFS.WFSEvents.WFS_EXECUTE_EVENT:
                case WFS.WFSEvents.WFS_SERVICE_EVENT:
                case WFS.WFSEvents.WFS_USER_EVENT:
                case WFS.WFSEvents.WFS_SYSTEM_EVENT:
                    #region WFS_EXECUTE_EVENT and WFS_SERVICE_EVENT and WFS_USER_EVENT and WFS_SYSTEM_EVENT
                    // All four event kinds share one handler, which works out the event class from
                    // the message number.
                    WndProcEvent(m);
                    break;
                #endregion
            }

            // The base procedure runs after every message, handled or not.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Handles GetInfo replies, matched first by service handle and then by the category in
        /// dwEventID. Several categories continue a chain instead of completing. GetState goes CDM
        /// status, CDM capabilities, CIM status, CIM capabilities. GetDeviceCashUnits goes CDM cash
        /// units, then CIM cash units. Note images go P6 info, then one signature request per reply
        /// until none remain.
        /// </summary>
        private void WndProcInfo(Message m)
        {
            WFS.WFSRESULT res = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));

            if (res.hService == hServiceCIM)
            {
                #region CIM
                switch (res.dwEventID)
                {
                    // These categories, 1304, 1305 and 1307, are accepted without processing and
                    // raise no event.
                    case 1304:
                        break;

                    case 1305:
                        break;

                    case 1307:
                        break;

                    case 1303: //WFS_INF_CIM_CASH_UNIT_INFO
                        #region WFS_INF_CIM_CASH_UNIT_INFO
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", res);

                        // CIM units are appended to cashUnitsGet, which already holds the CDM
                        // units from the earlier CDM reply. Extraction runs whatever the result
                        // code was. Like the other asynchronous GetDeviceCashUnits completions,
                        // this one uses the NoReset variant of the completion event.
                        ExtractCIMCashUnits(res.lpBuffer, ref cashUnitsGet);
                        WFS.WFSFreeResult(m.LParam);
                        InvokeCommandExecutedEventNoReset(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnitsGet.ToArray(), (uint)usLastError));
                        break;
                    #endregion
                    case 1301: //WFS_INF_CIM_STATUS
                        #region WFS_INF_CIM_STATUS
                        // A CIM status failure frees the result and completes GetState at once,
                        // whichever command was running.
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CIM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (uint)usLastError));
                            return;
                        }
                        else
                            ExtractCIMStatus(res.lpBuffer, ref deviceState);
                        WFS.WFSFreeResult(m.LParam);
                        // One status reply serves two commands. GetState goes on to CIM
                        // capabilities, while GetIOPort completes with btPortInfo.
                        switch (executingCommand)
                        {
                            case CommandType.GetState:
                                ServiceAsyncGetCapabilitiesCIM();
                                break;
                            case CommandType.GetIOPort:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, btPortInfo, (uint)usLastError));
                                break;
                        }
                        break;
                    #endregion
                    case 1302: // WFS_INF_CIM_CAPABILITIES
                        #region WFS_INF_CIM_CAPABILITIES
                        // A capabilities failure still raises GetState below, with whatever
                        // deviceState gathered from the earlier CDM and CIM replies.
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CIM", res);
                        }
                        else
                        {
                            ExtractCIMCapabilities(res.lpBuffer, ref deviceState);
                            WFS.WFSFreeResult(m.LParam);
                            // Supported currencies come from the banknote list read during Connect
                            // and are rebuilt on each state query. Each note type becomes a
                            // Currency of its ASCII currency id, value and note id, and entries
                            // that Contains already reports as present are skipped.
                            // AvailableCurrencies is filled only while null: from availNotes after
                            // an asynchronous SetAcceptedNotes, otherwise from the whole supported
                            // list.
                            if (bankNotes != null)
                            {
                                List<Currency> currencies = new List<Currency>();
                                foreach (WFSCIM.WFSCIMNOTETYPE notes in bankNotes)
                                {
                                    Currency cur = new Currency(Encoding.ASCII.GetString(notes.cCurrencyID), notes.ulValues, notes.usNoteID);
                                    if (!currencies.Contains(cur))
                                        currencies.Add(cur);
                                }
                                deviceState.SupportedCurrencies = currencies.ToArray();
                                if (deviceState.AvailableCurrencies == null)
                                    deviceState.AvailableCurrencies = availNotes == null ? currencies.ToArray() : availNotes.ToArray();
                            }
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError));
                        break;
                    #endregion
                    case 1306: // WFS_INF_CIM_SUPPORTED_BANKNOTES
                        #region WFS_INF_CIM_SUPPORTED_BANKNOTES
                        // This reply ends the asynchronous Connect chain. Connect completes here
                        // even when the query failed, and bankNotes then keeps its earlier value.
                        if (res.hResult == (int)WFSImplementation.WFS.WFS_SUCCESS)
                            ExtractCIMSupportedBankNotes(res.lpBuffer);
                        else
                            NotifyError("CIM", res);
                        WFS.WFSFreeResult(m.LParam);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError));
                        break;
                    #endregion
                    case 1351: //WFS_INF_CIM_EXT_GET_IO_PORT
                        #region WFS_INF_CIM_EXT_GET_IO_PORT
                        WFSCIM.WFSCIMEXTGETIOPORT ioPortInfo = new WFSCIM.WFSCIMEXTGETIOPORT();
                        // On failure ioPortInfo keeps its default value, so the completion carries
                        // the default szIOPort together with the error code.
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", res);
                        else
                            ioPortInfo = (WFSCIM.WFSCIMEXTGETIOPORT)Marshal.PtrToStructure(res.lpBuffer, typeof(WFSCIM.WFSCIMEXTGETIOPORT));

                        WFS.WFSFreeResult(m.LParam);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, ioPortInfo.szIOPort, (uint)usLastError));
                        break;
                    #endregion

                    case 1308: //WFS_INF_CIM_GET_P6_INFO
                        #region WFS_INF_CIM_GET_P6_INFO
                        // A P6 info failure completes as GetP6NoteImages with the error, whichever
                        // of the two P6 commands was running.
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", res);
                            WFS.WFSFreeResult(m.LParam);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError));
                        }
                        else
                        {
                            // The true argument makes ExtractCIMP6Info fill p6Infos. p6Images is
                            // then recreated empty so the signature replies can collect into it.
                            ExtractCIMP6Info(res.lpBuffer, true);
                            WFS.WFSFreeResult(m.LParam);
                            p6Images = new List<byte[]>();
                            // When no P6 levels are reported, the running command completes with
                            // no images.
                            if (p6Infos.Count > 0)
                            {
                                switch (executingCommand)
                                {
                                    case CommandType.GetP6NoteImages:
                                        // Signatures are fetched from the end: the last level in
                                        // p6Infos at its highest index, usNumOfSignatures minus
                                        // one. Each signature reply then works backwards until
                                        // p6Infos is empty.
                                        ServiceAsyncGetP6Signature((ushort)p6Infos[p6Infos.Count - 1].usLevel, (ushort)(p6Infos[p6Infos.Count - 1].usNumOfSignatures - 1));
                                        break;
                                    case CommandType.GetNoteSignature:
                                        // GetNoteSignature asks for one level only. The signature
                                        // is requested only when that level reports more
                                        // signatures than iP6ImageIndex. For example, with 3
                                        // signatures, index 2 is requested and index 3 completes
                                        // with no images. A level missing from the reply gives a
                                        // default entry with zero signatures.
                                        var info = p6Infos.FirstOrDefault(pi => pi.usLevel == (ushort)lP6SignatureLevel);

                                        if (info.usNumOfSignatures > 0 && iP6ImageIndex < info.usNumOfSignatures)
                                            ServiceAsyncGetP6Signature(info.usLevel, (ushort)iP6ImageIndex);
                                        else
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                        break;
                                }
                            }
                            else
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }

                        break;
                    #endregion

                    case 1309: //WFS_INF_CIM_GET_P6_SIGNATURE
                        #region WFS_INF_CIM_GET_P6_SIGNATURE
                        FreePointers();

                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CIM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                        {
                            byte[][] signature = null;

                            switch (executingCommand)
                            {
                                case CommandType.GetP6NoteImages:
                                    // Worked order for level A with 2 signatures and level B with
                                    // 1. First B index 0 is fetched and B is removed. Then A index
                                    // 1 is fetched and A's count drops to 1. Then A index 0 is
                                    // fetched, A is removed, and the list is empty, so the command
                                    // completes. Because each reply is put at the front, p6Images
                                    // ends as A0, A1, B0.
                                    var num = p6Infos[p6Infos.Count - 1].usNumOfSignatures - 1;
                                    signature = ExtractCIMP6Signature(res.lpBuffer, num);
                                    // Walking the reply backwards while inserting at position 0
                                    // keeps the reply's own order when it is put in front of the
                                    // earlier images.
                                    for (int i = signature.Length - 1; i >= 0; i--)
                                        p6Images.Insert(0, signature[i]);
                                    WFS.WFSFreeResult(m.LParam);

                                    // A positive num means lower indices of this level are still
                                    // to come. The entry is copied out, decremented and stored
                                    // back, which is what makes the change stick when the element
                                    // is a value type. At num 0 the level is removed.
                                    if (num > 0)
                                    {
                                        var info = p6Infos[p6Infos.Count - 1];
                                        info.usNumOfSignatures--;
                                        p6Infos[p6Infos.Count - 1] = info;
                                    }
                                    else
                                        p6Infos.Remove(p6Infos[p6Infos.Count - 1]);

                                    if (p6Infos.Count > 0)
                                        ServiceAsyncGetP6Signature((ushort)p6Infos[p6Infos.Count - 1].usLevel, (ushort)(p6Infos[p6Infos.Count - 1].usNumOfSignatures - 1));
                                    else
                                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, p6Images.ToArray(), (uint)usLastError));
                                    break;

                                case CommandType.GetNoteSignature:
                                    // Only the element at iP6ImageIndex is kept. A reply with too
                                    // few elements raises error 1065, and the completion then
                                    // carries an empty image array.
                                    signature = ExtractCIMP6Signature(res.lpBuffer, iP6ImageIndex);
                                    if (signature.Length > iP6ImageIndex)
                                        p6Images.Add(signature[iP6ImageIndex]);
                                    else
                                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)1065, strLastError));
                                    WFS.WFSFreeResult(m.LParam);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, p6Images.ToArray(), (uint)usLastError));
                                    break;
                            }
                        }
                        break;
                        #endregion
                }
                #endregion
            }
            else if (res.hService == hServiceCDM)
            {
                #region CDM
                switch (res.dwEventID)
                {
                    // CDM cash units are extracted into cashUnitsGet first. The G-series models
                    // then ask for the CIM units. F56_F53_SP and F510_SP complete here with the
                    // CDM units only.
                    case 303: //WFS_INF_CDM_CASH_UNIT_INFO
                        #region WFS_INF_CDM_CASH_UNIT_INFO
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", res);
                            // A CDM failure completes GetDeviceCashUnits without units, and the
                            // CIM units are never queried.
                            InvokeCommandExecutedEventNoReset(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, (uint)usLastError));
                        }
                        else
                        {
                            ExtractCDMCashUnits(res.lpBuffer, ref cashUnitsGet);
                            WFS.WFSFreeResult(m.LParam);
                            switch (model)
                            {
                                case SupportedModel.G60_SP:
                                case SupportedModel.GSR50_SP:
                                case SupportedModel.G600_SP:
                                case SupportedModel.G750_SP:
                                case SupportedModel.G730_SP:
                                case SupportedModel.G960_SP:
                                    ServiceAsyncGetCashUnitsCIM();
                                    break;
                                case SupportedModel.F56_F53_SP:
                                case SupportedModel.F510_SP:
                                    InvokeCommandExecutedEventNoReset(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnitsGet.ToArray(), (uint)usLastError));
                                    break;
                            }
                        }
                        break;
                    #endregion
                    // A CDM status failure completes the running command with the error and stops
                    // any GetState chain.
                    case 301: //WFS_INF_CDM_STATUS
                        #region WFS_INF_CDM_STATUS
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                        {
                            // GetState stores the CDM status and goes on to CDM capabilities. For
                            // any other running command, the reply is read as sensor values and
                            // returned as a byte array.
                            switch (executingCommand)
                            {
                                case CommandType.GetState:
                                    ExtractCDMStatus(res.lpBuffer, ref deviceState);
                                    WFS.WFSFreeResult(m.LParam);
                                    ServiceAsyncGetCapabilitiesCDM();
                                    break;
                                default:
                                    byte[] sensorValues = new byte[0];
                                    ExtractCDMSensorStatus(res.lpBuffer, ref sensorValues);
                                    WFS.WFSFreeResult(m.LParam);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, sensorValues, (uint)usLastError));
                                    break;
                            }
                        }
                        break;
                    #endregion
                    // A CDM capabilities failure raises GetState with the CDM status gathered so
                    // far and skips the CIM queries.
                    case 302: // WFS_INF_CDM_CAPABILITIES
                        #region WFS_INF_CDM_CAPABILITIES
                        if (res.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CDM", res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError));
                        }
                        else
                        {
                            ExtractCDMCapabilities(res.lpBuffer, ref deviceState);
                            WFS.WFSFreeResult(m.LParam);
                            if (bankNotes != null)
                            {
                                List<Currency> currencies = new List<Currency>();
                                foreach (WFSCIM.WFSCIMNOTETYPE notes in bankNotes)
                                {
                                    Currency cur = new Currency(Encoding.ASCII.GetString(notes.cCurrencyID), notes.ulValues, notes.usNoteID);
                                    if (!currencies.Contains(cur))
                                        currencies.Add(cur);
                                }
                                deviceState.SupportedCurrencies = currencies.ToArray();
                                if (deviceState.AvailableCurrencies == null)
                                    deviceState.AvailableCurrencies = availNotes == null ? currencies.ToArray() : availNotes.ToArray();
                            }

                            // After CDM capabilities, the G-series models go on to CIM status and
                            // capabilities, which raise GetState later and rebuild the currency
                            // lists. F56_F53_SP and F510_SP raise GetState here.
                            switch (model)
                            {
                                case SupportedModel.G60_SP:
                                case SupportedModel.GSR50_SP:
                                case SupportedModel.G600_SP:
                                case SupportedModel.G750_SP:
                                case SupportedModel.G730_SP:
                                case SupportedModel.G960_SP:
                                    ServiceAsyncGetStatusCIM();
                                    break;
                                case SupportedModel.F56_F53_SP:
                                case SupportedModel.F510_SP:
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError));
                                    break;
                            }
                        }
                        break;
                        #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// Handles Execute replies. Most cases free the result, report any error and complete the
        /// running command. Others advance a multi-step operation by queuing its next request:
        /// cash-in, cash-unit exchange, cassette moves, refill and reset. Whichever reply arrives,
        /// a pending cancel is reported after it.
        /// </summary>
        private void WndProcExecute(Message m)
        {
            var recRes = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));

            if (recRes.hService == hServiceCIM)
            {
                #region CIM
                switch (recRes.dwEventID)
                {
                    // The CIM reset is the second half of an asynchronous ResetDevice. The CDM
                    // reset reply queues it, and this reply completes ResetUnit.
                    case 1313: //WFS_CMD_CIM_RESET
                        #region WFS_CMD_CIM_RESET
                        WFS.WFSFreeResult(m.LParam);

                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);

                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError));
                        break;
                    #endregion
                    case 1301: //WFS_CMD_CIM_CASH_IN_START
                        #region WFS_CMD_CIM_CASH_IN_START
                        FreePointers();
                        WFS.WFSFreeResult(m.LParam);
                        // Cash-in start is shared by AcceptCash and ScanMedia. A failure raises
                        // both an error event and the completion. On success each command queues
                        // its own next step.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", recRes);
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                        {
                            switch (executingCommand)
                            {
                                case CommandType.AcceptCash:
                                    ServiceAsyncAcceptCash(); break;
                                case CommandType.ScanMedia:
                                    ServiceAsyncScanMedia(); break;
                            }
                        }
                        break;
                    #endregion
                    case 1302: //WFS_CMD_CIM_CASH_IN
                        #region WFS_CMD_CIM_CASH_IN
                        FreePointers(); //Free pointers
                        // executingAcceptCash is cleared here. ExecuteAcceptCashAsync uses this
                        // flag to tell whether a cash-in request is still outstanding.
                        executingAcceptCash = false;
                        NoteDenominationAmount[] recognizedNotes = null;
                        // While finishingAcceptCash is set, the request was cancelled on purpose,
                        // and the error it returns is not reported.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            if (!finishingAcceptCash)
                                NotifyError("CIM", recRes);
                        }
                        else
                            recognizedNotes = ExtractCIMAcceptedNotes(m.LParam);

                        WFS.WFSFreeResult(m.LParam);
                        // A normal reply completes with the recognised notes and the refused count
                        // from a fresh cash-in status read. A reply to a cancelled request instead
                        // goes on to cash-in end for AcceptCash, or to rollback when
                        // RollbackAcceptCash took over the command.
                        if (!finishingAcceptCash)
                        {
                            WFSCIM.WFSCIMCASHINSTATUS status = ExtractCIMAcceptCashStatus();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, recognizedNotes, (uint)status.usNumOfRefused, (uint)usLastError));
                        }
                        else
                        {
                            if (executingCommand == CommandType.AcceptCash)
                                ServiceAsyncAcceptCashEnd();
                            else if (executingCommand == CommandType.RollbackAcceptCash)
                                ServiceAsyncRollbackAcceptCash();
                        }
                        break;
                    #endregion
                    case 1304: //WFS_CMD_CIM_CASH_IN_ROLLBACK
                        #region WFS_CMD_CIM_CASH_IN_ROLLBACK
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        WFS.WFSFreeResult(m.LParam);
                        // RollbackAcceptCash completes without data. A ScanMedia ending in
                        // rollback completes with the bitmaps read from the image folder.
                        switch (executingCommand)
                        {
                            case CommandType.RollbackAcceptCash:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                break;
                            case CommandType.ScanMedia:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, GetScannedImages(), (uint)usLastError));
                                break;
                        }

                        break;
                    #endregion
                    case 1357:
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        WFS.WFSFreeResult(m.LParam);
                        // Like the rollback and cash-in end replies, this completion returns the
                        // images found in strImageFolderPath to the running command.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, GetScannedImages(), (uint)usLastError));
                        break;
                    case 1303: //WFS_CMD_CIM_CASH_IN_END
                        #region WFS_CMD_CIM_CASH_IN_END
                        FreePointers(); //Free pointers
                        WFS.WFSFreeResult(m.LParam);
                        // asyncExecution is cleared once cash-in end replies.
                        // ExecuteAcceptCashAsync and RollbackAcceptCash need it set before they
                        // cancel a running accept.
                        asyncExecution = false;

                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);

                        switch (executingCommand)
                        {
                            case CommandType.AcceptCash:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                break;
                            case CommandType.ScanMedia:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, GetScannedImages(), (uint)usLastError));
                                break;
                        }
                        break;
                    #endregion
                    case 1315: //WFS_CMD_CIM_CONFIGURE_NOTETYPES
                        #region WFS_CMD_CIM_CONFIGURE_NOTETYPES
                        FreePointers(); //Free pointers
                        WFS.WFSFreeResult(m.LParam);
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        else
                        {
                            // Only a successful configure copies availNotes, stored by
                            // SetAcceptedNotes, into deviceState.AvailableCurrencies. A failure
                            // leaves the previous list in place.
                            if (availNotes != null)
                            {
                                deviceState.AvailableCurrencies = availNotes.ToArray();
                            }
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        break;
                    #endregion
                    case 1393: //WFS_CMD_CIM_EXT_REFILL_REQUEST
                        #region WFS_CMD_CIM_EXT_REFILL_REQUEST
                        FreePointers();
                        WFS.WFSFreeResult(m.LParam);
                        // A successful refill request goes on to the refill itself. Its reply,
                        // case 1395, completes RefillUnit. A failure completes at once.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", recRes);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                            ServiceAsyncRefillExtDD();
                        break;
                    #endregion
                    case 1394: //WFS_CMD_CIM_EXT_REFILL_END
                        #region WFS_CMD_CIM_EXT_REFILL_END
                        FreePointers();
                        WFS.WFSFreeResult(m.LParam);
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        // The refill end step always continues with ServiceAsynRefillUnitEndExtDD,
                        // even after an error has been reported.
                        ServiceAsynRefillUnitEndExtDD();
                        break;
                    #endregion
                    case 1395: //WFS_CMD_CIM_EXT_REFILL
                        #region WFS_CMD_CIM_EXT_REFILL
                        FreePointers();
                        WFS.WFSFreeResult(m.LParam);
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError));
                        break;
                    #endregion
                    case 1351: //WFS_CMD_CIM_EXT_SAVE_TRANSACTION_IMAGES_ONLY_2
                        #region WFS_CMD_CIM_EXT_SAVE_TRANSACTION_IMAGES_ONLY_2
                        FreePointers();
                        string fileName = String.Empty;
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        else
                        {
                            // The saved file name is read through the pointer in lpBuffer before
                            // the result is freed, because the buffer lives inside that result. On
                            // failure the completion carries an empty file name.
                            WFSCIM.WFSCIMEXTSAVEBVINFO saveInfo = (WFSCIM.WFSCIMEXTSAVEBVINFO)Marshal.PtrToStructure(recRes.lpBuffer, typeof(WFSCIM.WFSCIMEXTSAVEBVINFO));
                            fileName = Marshal.PtrToStringAnsi(saveInfo.lpszFileName);
                        }
                        WFS.WFSFreeResult(m.LParam);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, fileName, (uint)usLastError, false));
                        break;
                    #endregion
                    case 1310: //WFS_CMD_CIM_START_EXCHANGE
                        #region WFS_CMD_CIM_START_EXCHANGE
                        FreePointers();
                        // A failed exchange start cancels the last command and completes the
                        // running command with the error.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            WFS.WFSFreeResult(m.LParam);
                            NotifyError("CIM", recRes);
                            ServiceAsyncCancelLastCommand();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                        {
                            // Note ids of the CIM units are extracted before the branch. The
                            // SetDeviceCashUnits path frees the result and ends the exchange with
                            // cashUnitsExchange. The EmptyUnit and RefillUnit paths do not free it
                            // here and pass m.LParam on to their follow-up calls.
                            ExtractCIMCashUnitNoteIDs(recRes.lpBuffer);
                            switch (executingCommand)
                            {
                                case CommandType.SetDeviceCashUnits:
                                    WFS.WFSFreeResult(m.LParam);
                                    ServiceAsyncSetCIMCashUnitsEnd(cashUnitsExchange);
                                    break;
                                case CommandType.EmptyUnit:
                                    ServiceAsyncEmptyUnitEnd(cuInOperation, m.LParam);
                                    break;
                                case CommandType.RefillUnit:
                                    ServiceAsynRefillUnitEndCIM(m.LParam);
                                    break;
                            }
                        }
                        break;
                    #endregion
                    case 1306: //WFS_CMD_CIM_OPEN_SHUTTER
                        #region WFS_CMD_CIM_OPEN_SHUTTER
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError));
                        break;
                    #endregion
                    case 1307: //WFS_CMD_CIM_CLOSE_SHUTTER
                        #region WFS_CMD_CIM_CLOSE_SHUTTER
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError));
                        break;
                    #endregion
                    case 1352: //WFS_CMD_CIM_EXT_STATUS_UPDATE
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        // A failure completes the running command with the error here. The switch
                        // below still runs afterwards.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", recRes);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }

                        // Status updates drive EmptyUnit. While cuInOperation holds entries, the
                        // next cassette move for the model is issued, and the command completes
                        // once the list is null or empty. For G750_SP and G730_SP, a first entry
                        // with value 0 selects a move-to-empty, otherwise a counted move.
                        // MiniSelfAudit and SelfAudit complete on this reply.
                        switch (executingCommand)
                        {
                            case CommandType.EmptyUnit:
                                if (cuInOperation == null || cuInOperation.Count == 0)
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                else
                                {
                                    switch (model)
                                    {
                                        case SupportedModel.G600_SP:
                                            ServiceAsyncCassetteMoveG600(cuInOperation);
                                            break;
                                        case SupportedModel.G750_SP:
                                        case SupportedModel.G730_SP:
                                            if (cuInOperation[0].Value == 0)
                                                ServiceAsyncCassetteMove2EmptyCIM(cuInOperation, CommandType.EmptyUnit);
                                            else
                                                ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                            break;
                                        case SupportedModel.G960_SP:
                                            ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                            break;
                                    }
                                }
                                break;
                            case CommandType.MiniSelfAudit:
                            case CommandType.SelfAudit:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                break;
                        }
                        break;

                    case 1376: //WFS_CMD_CIM_EXT_RETRACT
                        #region WFS_CMD_CIM_EXT_RETRACT
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        // A failure clears blSelfAuditStarted, so the later CDM items-taken event
                        // completes SelfAudit instead of starting its return move.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            blSelfAuditStarted = false;
                            NotifyError("CIM", recRes);
                        }

                        // The extended retract continues EmptyUnit the same way as G750_SP in a
                        // status update. For any other command it completes as SelfAudit.
                        switch (executingCommand)
                        {
                            case CommandType.EmptyUnit:
                                if (cuInOperation == null || cuInOperation.Count == 0)
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError));
                                else if (cuInOperation[0].Value == 0)
                                    ServiceAsyncCassetteMove2EmptyCIM(cuInOperation, CommandType.EmptyUnit);
                                else
                                    ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                break;
                            default:
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError));
                                break;
                        }
                        break;
                    #endregion
                    case 1305: //WFS_CMD_CIM_RETRACT
                        #region WFS_CMD_CIM_RETRACT
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        // As with the extended retract, a failure stops a started self-audit
                        // before the running command completes.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            blSelfAuditStarted = false;
                            NotifyError("CIM", recRes);
                        }
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        break;
                    #endregion
                    default:
                        #region Default
                        // Any CIM reply not listed above completes the running command with the
                        // current error code.
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CIM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        break;
                        #endregion
                }
                #endregion
            }
            else if (recRes.hService == hServiceCDM)
            {
                #region CDM
                switch (recRes.dwEventID)
                {
                    case 321: //WFS_CMD_CDM_RESET
                        #region WFS_CMD_CDM_RESET
                        WFS.WFSFreeResult(m.LParam);

                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);

                        // The CIM reset follows only when CIM is open. Otherwise ResetUnit
                        // completes with the CDM result.
                        if (hServiceCIM != 0)
                        {
                            switch (model)
                            {
                                case SupportedModel.G60_SP:
                                    // On G60_SP, a blocked sensor raises PickPresentedItems, then
                                    // window messages are pumped with Application.DoEvents until
                                    // SensorIsBlocked(3, 32) returns false. Only then is the CIM
                                    // reset queued. During the wait other messages, including XFS
                                    // replies, can reach WndProc re-entrantly.
                                    if (SensorIsBlocked(3, 32))
                                    {
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.PickPresentedItems));
                                    }
                                    while (SensorIsBlocked(3, 32))
                                    {
                                        Application.DoEvents();
                                    }
                                    break;
                            }

                            // usLastError is cleared so the ResetUnit completion reflects only the
                            // CIM reset. Any CDM reset error has already gone to NotifyError.
                            usLastError = 0;
                            ServiceAsyncResetDeviceCIM();
                        }
                        else 
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError));
                        break;
                    #endregion
                    case 311: //WFS_CMD_CDM_START_EXCHANGE
                        #region WFS_CMD_CDM_START_EXCHANGE
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        // A failed exchange start cancels the last command and completes with the
                        // error.
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            NotifyError("CDM", recRes);
                            ServiceAsyncCancelLastCommand();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        }
                        else
                        {
                            // A successful start continues SetDeviceCashUnits with the stored
                            // cashUnitsExchange, or RefillUnit with cuInOperation and m.LParam.
                            switch (executingCommand)
                            {
                                case CommandType.SetDeviceCashUnits:
                                    ServiceAsyncSetCDMCashUnitsEnd(cashUnitsExchange);
                                    break;
                                case CommandType.RefillUnit:
                                    ServiceAsyncRefillUnitEnd(cuInOperation, m.LParam);
                                    break;
                            }
                        }
                        break;
                    #endregion
                    case 312: //WFS_CMD_CDM_END_EXCHANGE
                        #region WFS_CMD_CDM_END_EXCHANGE
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        // The chain goes on only when the result is clean or its code is in
                        // ignorableWarnings. For example, usLastError 5690 lets SetDeviceCashUnits
                        // go on to the CIM exchange, while 5696 completes with that error.
                        // F56_F53_SP and F510_SP stop after the CDM exchange.
                        if (usLastError == 0 || ignorableWarnings.Contains(usLastError))
                        {
                            switch (executingCommand)
                            {
                                case CommandType.SetDeviceCashUnits:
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
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                            break;
                                    }
                                    break;
                                default:
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                                    break; 
                            }
                        }
                        else
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        break;
                    #endregion
                    case 302: //WFS_CMD_CDM_DISPENSE
                        #region WFS_CMD_CDM_DISPENSE
                        // Dispense counts are read from lpBuffer before WFSFreeResult, because
                        // that buffer belongs to the result being freed.
                        var dispenseCounts = ExtractCDMDispenseCounts(recRes.lpBuffer);
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, dispenseCounts, (uint)usLastError));
                        break;
                    #endregion
                    case 307: //WFS_CMD_CDM_OPEN_SHUTTER
                        #region WFS_CMD_CDM_OPEN_SHUTTER
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.OpenShutter, (uint)usLastError));
                        break;
                    #endregion
                    case 308: //WFS_CMD_CDM_CLOSE_SHUTTER
                        #region WFS_CMD_CDM_CLOSE_SHUTTER
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CloseShutter, (uint)usLastError));
                        break;
                    #endregion
                    case 391: //WFS_CMD_CDM_EXT_DO_SELF_AUDIT
                        #region WFS_CMD_CDM_EXT_DO_SELF_AUDIT
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        // This reply completes MiniSelfAudit, which
                        // ServiceSyncAsyncMiniSelfAuditCDM starts for G750_SP and G730_SP.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, (uint)usLastError));
                        break;
                    #endregion
                    case 305:

                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);

                        // For G730_SP, G750_SP, G960_SP and G60_SP the CDM status is read again
                        // before the completion, which carries deviceState.
                        if (model == SupportedModel.G730_SP ||
                        model == SupportedModel.G750_SP ||
                        model == SupportedModel.G960_SP ||
                        model == SupportedModel.G60_SP)
                            ServiceGetStatusCDM();

                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, deviceState, (uint)usLastError));
                        break;
                    default:
                        #region Default
                        WFS.WFSFreeResult(m.LParam);
                        FreePointers();
                        if (recRes.hResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            NotifyError("CDM", recRes);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
                        break;
                        #endregion
                }
                #endregion
            }

            // After any CIM or CDM Execute reply, a pending CancelLastCommand is reported once and
            // the flag cleared. The cancelled command's own completion is therefore raised before
            // the cancel's.
            if (blCancellingLastCommand)
            {
                blCancellingLastCommand = false;
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usLastError));
            }
        }

        /// <summary>
        /// Turns XFS events into UnitEvent notifications. Each case sets an EventType and, where
        /// there is a payload, parses lpBuffer into the arguments. The shared tail then frees the
        /// result and raises the event. A case sets skipFreeResult when it frees early or hands the
        /// pointer on, and skipDefaultInvocation when it raises a different event or none.
        /// </summary>
        private void WndProcEvent(Message m)
        {
            bool skipFreeResult = false, skipDefaultInvocation = false;
            WFS.WFSRESULT res = (WFS.WFSRESULT)Marshal.PtrToStructure(m.LParam, typeof(WFS.WFSRESULT));
            // The class comes from the message number: 1045 gives class 0, 1047 gives class 2, and
            // any other of the four event messages gives class 1.
            EventClass eventClass = (EventClass)(m.Msg == 1045 ? 0 : m.Msg == 1047 ? 2 : 1);
            EventType eventType = EventType.None;
            UnitEventArgs args = null;
            if (res.hService == hServiceCIM)
            {
                #region CIM
                switch (res.dwEventID)
                {
                    case 1: //WFS_SYSE_UNDELIVERABLE_MSG
                        #region WFS_SYSE_UNDELIVERABLE_MSG
                        eventType = EventType.UndeliverableMessage;
                        ushort errorReqId = 0;
                        WFS.WFSRESULT errorRes = new WFS.WFSRESULT();
                        // An undeliverable-message event carries the original request's id and
                        // result. For ids from WFS_OPEN_COMPLETE to 1124, the result is copied
                        // into newly allocated unmanaged memory and sent back through WndProc as a
                        // message with that id. The matching completion handler then runs as if
                        // the reply had arrived normally. Exceptions during the re-dispatch are
                        // swallowed.
                        args = new UnitEventArgs(eventClass, eventType, ExtractMessageDetails(res.lpBuffer, ref errorReqId, ref errorRes));
                        if (errorReqId >= (ushort)WFS.WFSEvents.WFS_OPEN_COMPLETE && errorReqId <= 1124)
                        {
                            try
                            {
                                IntPtr ipPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFS.WFSRESULT)));
                                if (ipPointer != IntPtr.Zero)
                                {
                                    Marshal.StructureToPtr(errorRes, ipPointer, true);
                                    Message mess = Message.Create(m.HWnd, (int)errorReqId, IntPtr.Zero, ipPointer);
                                    WndProc(ref mess);
                                }
                            }
                            catch { }
                        }
                        break;
                    #endregion
                    case 5: //WFS_SYSE_APP_DISCONNECT
                        #region WFS_SYSE_APP_DISCONNECT
                        eventType = EventType.AppDisconnect;
                        args = new UnitEventArgs(eventClass, eventType, ExtractAppDisconnectDetails(res.lpBuffer));
                        break;
                    #endregion
                    case 2: //WFS_SYSE_HARDWARE_ERROR
                        eventType = EventType.HardwareError;
                        // The error events carry parsed error details. Lock-request and
                        // fraud-attempt events below carry no payload.
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 6: //WFS_SYSE_SOFTWARE_ERROR
                        eventType = EventType.SoftwareError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 7: //WFS_SYSE_USER_ERROR
                        eventType = EventType.UserError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 3: //WFS_SYSE_VERSION_ERROR
                        eventType = EventType.VersionError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractVersionErrorDetails(res.lpBuffer));
                        break;
                    case 4: //WFS_SYSE_DEVICE_STATUS
                        eventType = EventType.DeviceStatus;
                        args = new UnitEventArgs(eventClass, eventType, ExtractStatus(res.lpBuffer));
                        break;
                    case 8: //WFS_SYSE_LOCK_REQUESTED
                        eventType = EventType.LockRequested;
                        break;
                    case 9: //WFS_SYSE_FRAUD_ATTEMPT
                        eventType = EventType.FraudAttempt;
                        break;
                    case 1307: //WFS_SRVE_CIM_ITEMSTAKEN
                        #region WFS_SRVE_CIM_ITEMSTAKEN
                        eventType = EventType.ItemsTaken;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMPositionInfo(res.lpBuffer));
                        // During ScanMedia, taking the items ends the cash-in. The result is freed
                        // first and skipFreeResult is set so the shared tail does not free it
                        // again.
                        if (executingCommand == CommandType.ScanMedia)
                        {
                            skipFreeResult = true;
                            WFS.WFSFreeResult(m.LParam);
                            ServiceAsyncAcceptCashEnd();
                        }
                        break;
                    #endregion
                    case 1306: //WFS_EXEE_CIM_CASHUNITERROR
                        #region WFS_EXEE_CIM_CASHUNITERROR
                        eventType = EventType.CashUnitError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMCashUnitError(res.lpBuffer));
                        break;
                    #endregion
                    case 1320: //WFS_EXEE_CIM_INCOMPLETEREPLENISH
                        #region WFS_EXEE_CIM_INCOMPLETEREPLENISH
                        eventType = EventType.IncompleteReplenish;
                        break;
                    #endregion

                    case 1316: //WFS_EXEE_CIM_INFO_AVAILABLE
                        #region WFS_EXEE_CIM_INFO_AVAILABLE
                        eventType = EventType.InfoAvailable;
                        break;
                    #endregion
                    case 1315: //WFS_EXEE_CIM_INPUT_P6
                        #region WFS_EXEE_CIM_INPUT_P6
                        eventType = EventType.InputP6;
                        // The false argument makes ExtractCIMP6Info return the data for the event
                        // arguments. The WndProcInfo call passes true instead.
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMP6Info(res.lpBuffer, false));
                        break;
                    #endregion
                    case 1309: //WFS_EXEE_CIM_INPUTREFUSE
                        #region WFS_EXEE_CIM_INPUTREFUSE
                        eventType = EventType.InputRefuse;
                        // The refuse reason is one ushort at lpBuffer, turned into text through
                        // the enum, so a value with no enum member prints as its number. A null
                        // buffer leaves args null and a plain event is raised.
                        if (res.lpBuffer != IntPtr.Zero)
                            args = new UnitEventArgs(eventClass, eventType, ((WFSCIM.WFS_CIM_INPUTREFUSE_REASON)(ushort)Marshal.PtrToStructure(res.lpBuffer, typeof(ushort))).ToString());
                        break;
                    #endregion
                    case 1317: //WFS_EXEE_CIM_INSERTITEMS
                        #region WFS_EXEE_CIM_INSERTITEMS
                        eventType = EventType.InsertItems;
                        break;
                    #endregion
                    case 1312: //WFS_EXEE_CIM_NOTEERROR
                        #region WFS_EXEE_CIM_NOTEERROR
                        eventType = EventType.NoteError;
                        // The note error is read the same way as the refuse reason: one ushort
                        // shown as its enum name.
                        if (res.lpBuffer != IntPtr.Zero)
                            args = new UnitEventArgs(eventClass, eventType, ((WFSCIM.WFS_CIM_NOTE_ERROR)(ushort)Marshal.PtrToStructure(res.lpBuffer, typeof(ushort))).ToString());
                        break;
                    #endregion
                    case 1313: //WFS_EXEE_CIM_SUBCASHIN
                        #region WFS_EXEE_CIM_SUBCASHIN
                        eventType = EventType.SubCashIn;
                        break;
                    #endregion

                    case 1304: //WFS_SRVE_CIM_CASHUNITINFOCHANGED
                        #region WFS_SRVE_CIM_CASHUNITINFOCHANGED
                        eventType = EventType.CashUnitInfoChanged;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMCashUnit(res.lpBuffer));
                        break;
                    #endregion
                    case 1308: //WFS_SRVE_CIM_COUNTS_CHANGED
                        #region WFS_SRVE_CIM_COUNTS_CHANGED
                        eventType = EventType.CountsChanged;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMCounts(res.lpBuffer));
                        break;
                    #endregion
                    case 1318: //WFS_SRVE_CIM_DEVICEPOSITION
                        #region WFS_SRVE_CIM_DEVICEPOSITION
                        eventType = EventType.DevicePosition;
                        break;
                    #endregion
                    case 1311: //WFS_SRVE_CIM_ITEMSINSERTED
                        #region WFS_SRVE_CIM_ITEMSINSERTED
                        eventType = EventType.ItemsInserted;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMPositionInfo(res.lpBuffer));
                        break;
                    #endregion
                    case 1310: //WFS_SRVE_CIM_ITEMSPRESENTED
                        #region WFS_SRVE_CIM_ITEMSPRESENTED
                        eventType = EventType.ItemsPresented;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMPositionInfo(res.lpBuffer));
                        break;
                    #endregion
                    case 1314: //WFS_SRVE_CIM_MEDIADETECTED
                        #region WFS_SRVE_CIM_MEDIADETECTED
                        eventType = EventType.MediaDetected;
                        break;
                    #endregion
                    case 1319: //WFS_SRVE_CIM_POWER_SAVE_CHANGE
                        #region WFS_SRVE_CIM_POWER_SAVE_CHANGE
                        eventType = EventType.PowerSaveChange;
                        break;
                    #endregion
                    case 1302: //WFS_SRVE_CIM_SAFEDOORCLOSED
                        #region WFS_SRVE_CIM_SAFEDOORCLOSED
                        eventType = EventType.SafeDoorClosed;
                        break;
                    #endregion
                    case 1301: //WFS_SRVE_CIM_SAFEDOOROPEN
                        #region WFS_SRVE_CIM_SAFEDOOROPEN
                        eventType = EventType.SafeDoorOpen;
                        break;
                    #endregion
                    case 1305: //WFS_SRVE_CIM_TELLERINFOCHANGED
                        #region WFS_SRVE_CIM_TELLERINFOCHANGED
                        eventType = EventType.TellerInfoChanged;
                        break;
                    #endregion
                    case 1303: //WFS_USRE_CIM_CASHUNITTHRESHOLD
                        #region WFS_USRE_CIM_CASHUNITTHRESHOLD
                        eventType = EventType.CashUnitThreshold;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCIMCashUnit(res.lpBuffer));
                        break;
                    #endregion
                    case 1352: //WFS_USRE_CIM_NOTE_DATA
                        #region WFS_USRE_CIM_NOTE_DATA
                        eventType = EventType.NoteData;
                        // The result pointer itself goes to subscribers, and the shared tail skips
                        // the free, so the block is still valid after this handler returns.
                        // Nothing here frees it.
                        args = new UnitEventArgs(eventClass, eventType, m.LParam);
                        skipFreeResult = true;
                        break;
                    #endregion
                    case 1350: //WFS_SRVE_CIM_EXT_GET_P5_CONFIRM
                        #region WFS_SRVE_CIM_EXT_GET_P5_CONFIRM
                        skipDefaultInvocation = true;
                        // No unit event is raised. A note-processed event is raised only when
                        // executingCommand has bit 2048 or bit 128 set, tested with a bitwise AND
                        // on the enum values.
                        if ((executingCommand & (CommandType)2048) > 0 || (executingCommand & (CommandType)128) > 0)
                            InvokeNoteProcessedEvent(new NoteProcessedEventArgs(ExtractCIMNote(res.lpBuffer)));
                        break;
                        #endregion
                }
                #endregion
            }
            else if (res.hService == hServiceCDM)
            {
                #region CDM
                switch (res.dwEventID)
                {
                    case 1: //WFS_SYSE_UNDELIVERABLE_MSG
                        #region WFS_SYSE_UNDELIVERABLE_MSG
                        eventType = EventType.UndeliverableMessage;
                        ushort errorReqId = 0;
                        WFS.WFSRESULT errorRes = new WFS.WFSRESULT();
                        // The same re-dispatch of undeliverable requests as in the CIM branch.
                        args = new UnitEventArgs(eventClass, eventType, ExtractMessageDetails(res.lpBuffer, ref errorReqId, ref errorRes));
                        if (errorReqId >= (ushort)WFS.WFSEvents.WFS_OPEN_COMPLETE && errorReqId <= 1124)
                        {
                            try
                            {
                                IntPtr ipPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFS.WFSRESULT)));
                                if (ipPointer != IntPtr.Zero)
                                {
                                    Marshal.StructureToPtr(errorRes, ipPointer, true);
                                    Message mess = Message.Create(m.HWnd, (int)errorReqId, IntPtr.Zero, ipPointer);
                                    WndProc(ref mess);
                                }
                            }
                            catch { }
                        }

                        break;
                    #endregion
                    case 5: //WFS_SYSE_APP_DISCONNECT
                        #region WFS_SYSE_APP_DISCONNECT
                        eventType = EventType.AppDisconnect;
                        args = new UnitEventArgs(eventClass, eventType, ExtractAppDisconnectDetails(res.lpBuffer));
                        break;
                    #endregion
                    case 2: //WFS_SYSE_HARDWARE_ERROR
                        eventType = EventType.HardwareError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 6: //WFS_SYSE_SOFTWARE_ERROR
                        eventType = EventType.SoftwareError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 7: //WFS_SYSE_USER_ERROR
                        eventType = EventType.UserError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractErrorDetails(res.lpBuffer));
                        break;
                    case 3: //WFS_SYSE_VERSION_ERROR
                        eventType = EventType.VersionError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractVersionErrorDetails(res.lpBuffer));
                        break;
                    case 4: //WFS_SYSE_DEVICE_STATUS
                        eventType = EventType.DeviceStatus;
                        args = new UnitEventArgs(eventClass, eventType, ExtractStatus(res.lpBuffer));
                        break;
                    case 8: //WFS_SYSE_LOCK_REQUESTED
                        eventType = EventType.LockRequested;
                        break;
                    case 9: //WFS_SYSE_FRAUD_ATTEMPT
                        eventType = EventType.FraudAttempt;
                        break;
                    case 308: //WFS_EXEE_CDM_CASHUNITERROR
                        #region WFS_EXEE_CDM_CASHUNITERROR
                        eventType = EventType.CashUnitError;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnitError(res.lpBuffer));
                        break;
                    #endregion
                    case 306: //WFS_EXEE_CDM_DELAYEDDISPENSE
                        #region WFS_EXEE_CDM_DELAYEDDISPENSE
                        eventType = EventType.DelayedDispense;
                        break;
                    #endregion
                    case 315: //WFS_EXEE_CDM_INCOMPLETEDISPENSE
                        #region WFS_EXEE_CDM_INCOMPLETEDISPENSE
                        eventType = EventType.IncompleteDispense;
                        break;
                    #endregion
                    case 318: //WFS_EXEE_CDM_INPUT_P6
                        #region WFS_EXEE_CDM_INPUT_P6
                        eventType = EventType.InputP6;
                        break;
                    #endregion
                    case 316: //WFS_EXEE_CDM_NOTEERROR
                        #region WFS_EXEE_CDM_NOTEERROR
                        eventType = EventType.NoteError;
                        if (res.lpBuffer != IntPtr.Zero)
                            args = new UnitEventArgs(eventClass, eventType, ((WFSCDM.WFS_CDM_NOTE_ERROR)(ushort)Marshal.PtrToStructure(res.lpBuffer, typeof(ushort))).ToString());
                        break;
                    #endregion
                    case 310: //WFS_EXEE_CDM_PARTIALDISPENSE
                        #region WFS_EXEE_CDM_PARTIALDISPENSE
                        eventType = EventType.PartialDispense;
                        break;
                    #endregion
                    case 307: //WFS_EXEE_CDM_STARTDISPENSE
                        #region WFS_EXEE_CDM_STARTDISPENSE
                        eventType = EventType.StartDispense;
                        break;
                    #endregion
                    case 311: //WFS_EXEE_CDM_SUBDISPENSEOK
                        #region WFS_EXEE_CDM_SUBDISPENSEOK
                        eventType = EventType.SubDispenseOK;
                        break;
                    #endregion
                    case 304: //WFS_SRVE_CDM_CASHUNITINFOCHANGED
                        #region WFS_SRVE_CDM_CASHUNITINFOCHANGED
                        eventType = EventType.CashUnitInfoChanged;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnit(res.lpBuffer));
                        break;
                    #endregion
                    case 314: //WFS_SRVE_CDM_COUNTS_CHANGED
                        #region WFS_SRVE_CDM_COUNTS_CHANGED
                        eventType = EventType.CountsChanged;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMCounts(res.lpBuffer));
                        break;
                    #endregion
                    case 319: //WFS_SRVE_CDM_DEVICEPOSITION
                        #region WFS_SRVE_CDM_DEVICEPOSITION
                        eventType = EventType.DevicePosition;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMDevicePosition(res.lpBuffer));
                        break;
                    #endregion
                    case 313: //WFS_SRVE_CDM_ITEMSPRESENTED
                        eventType = EventType.ItemsPresented;
                        break;
                    case 309: //WFS_SRVE_CDM_ITEMSTAKEN
                        #region WFS_SRVE_CDM_ITEMSTAKEN
                        eventType = EventType.ItemsTaken;
                        if (res.lpBuffer != IntPtr.Zero)
                            args = new UnitEventArgs(eventClass, eventType, ((WFS_CDM_POSITION)(ushort)Marshal.PtrToStructure(res.lpBuffer, typeof(ushort))).ToString());

                        // During SelfAudit, taking the items starts the return move of a started
                        // audit, with source and destination swapped and the count-from-source
                        // flag inverted. The result is freed before that move is queued. If a
                        // retract failure cleared blSelfAuditStarted, SelfAudit completes instead.
                        if (executingCommand == CommandType.SelfAudit)
                        {
                            if (blSelfAuditStarted)
                            {
                                skipFreeResult = true;
                                WFS.WFSFreeResult(m.LParam);
                                ServiceSyncAsyncSelfAuditCIMMove2(selfAuditDstPos, selfAuditSrcPos, selfAuditModel, uiSelfAuditCount, true, !blSelfAuditCountNotesFromSrc);
                            }
                            else
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError));
                        }
                        break;
                    #endregion
                    case 317: //WFS_SRVE_CDM_MEDIADETECTED
                        #region WFS_SRVE_CDM_MEDIADETECTED
                        eventType = EventType.MediaDetected;
                        // Media detection carries the parsed item position, unlike the CIM
                        // media-detected event, which has no payload.
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMItemPosition(res.lpBuffer));
                        break;
                    #endregion
                    case 320: //WFS_SRVE_CDM_POWER_SAVE_CHANGE
                        #region WFS_SRVE_CDM_POWER_SAVE_CHANGE
                        eventType = EventType.PowerSaveChange;
                        break;
                    #endregion
                    case 302: //WFS_SRVE_CDM_SAFEDOORCLOSED
                        #region WFS_SRVE_CDM_SAFEDOORCLOSED
                        eventType = EventType.SafeDoorClosed;
                        break;
                    #endregion
                    case 301: //WFS_SRVE_CDM_SAFEDOOROPEN
                        #region WFS_SRVE_CDM_SAFEDOOROPEN
                        eventType = EventType.SafeDoorOpen;
                        break;
                    #endregion
                    case 305: //WFS_SRVE_CDM_TELLERINFOCHANGED
                        #region WFS_SRVE_CDM_TELLERINFOCHANGED
                        eventType = EventType.TellerInfoChanged;
                        break;
                    #endregion
                    case 303: //WFS_USRE_CDM_CASHUNITTHRESHOLD
                        #region WFS_USRE_CDM_CASHUNITTHRESHOLD
                        eventType = EventType.CashUnitThreshold;
                        args = new UnitEventArgs(eventClass, eventType, ExtractCDMCashUnit(res.lpBuffer));
                        break;
                    #endregion
                    case 352: //WFS_USRE_CDM_NOTE_DATA
                        eventType = EventType.NoteData;
                        // As in the CIM branch, the raw result pointer goes to subscribers and is
                        // not freed here.
                        args = new UnitEventArgs(eventClass, eventType, m.LParam);
                        skipFreeResult = true;
                        break;
                    case 350: //WFS_SRVE_CDM_EXT_GET_P6_CONFIRM
                        // No unit event and no other action follow this confirmation.
                        skipDefaultInvocation = true;
                        break;
                }
                #endregion
            }
            // Shared tail: free the result unless a case freed it or handed it on, then raise the
            // unit event. Events without a parsed payload get arguments holding only the class and
            // type.
            if (!skipFreeResult)
                WFS.WFSFreeResult(m.LParam);

            if (!skipDefaultInvocation)
                InvokeUnitEvent(args == null ? new UnitEventArgs(eventClass, eventType) : args);
        }
        #endregion

        #region Private members

        /// <summary>
        /// Returns state of object indicating whether it is connected to ATM device and ready to operate. <seealso cref="DeviceControllerBase"/>
        /// </summary>
        public override bool IsConnected { get { return (pAppIDCIM != IntPtr.Zero && hServiceCIM != 0 && pAppIDCDM != IntPtr.Zero && hServiceCDM != 0); } }

        #region Connect/Disconnect

        /// <summary>
        /// Connects controller to the ATM device. Actual connect is performed if same method is sent asynchronously. <seealso cref="DeviceControllerBase"/>
        /// </summary>
        /// <param name="blAsync">Specifies whether same methods in main control interface is synchronous or asynchronous. <seealso cref="DeviceControllerBase"/></param>
        protected override void Connect(bool blAsync = true)
        {
            try
            {
                // Only one command may run at a time. A set executingCommand throws the busy
                // message, which the catch turns into error 1025.
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                int res = (int)WFSImplementation.WFS.WFS_SUCCESS;
                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                executingCommand = CommandType.Connect;
                executingService = 0;
                executingRequest = 0;

                // Both application handles are created up front, CIM first. A CIM failure stops
                // before the CDM handle is created and completes Connect with that error.
                pAppIDCIM = new IntPtr();
                if ((res = WFSImplementation.WFS.WFSCreateAppHandle(ref pAppIDCIM)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                    NotifyError("CIM", res);

                if (usLastError == (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    pAppIDCDM = new IntPtr();
                    if ((res = WFSImplementation.WFS.WFSCreateAppHandle(ref pAppIDCDM)) == (int)WFSImplementation.WFS.WFS_SUCCESS)
                    {
                        // An asynchronous connect only opens CDM here. WndProc then runs the CIM
                        // open and the banknote query and raises Connect at the end.
                        if (blAsync)
                            ServiceAsyncOpen(pAppIDCDM, mServiceProviderNameCDM, ref hServiceCDM, "CDM");
                        else
                        {
                            // A synchronous connect opens CDM, then CIM; the && skips the CIM open
                            // after a CDM failure, and either failure is reported under the CDM
                            // label. On success both services get events and the banknote list is
                            // read synchronously before Connect completes.
                            if ((res = ServiceOpen(pAppIDCDM, mServiceProviderNameCDM, ref hServiceCDM, "CDM")) == (int)WFSImplementation.WFS.WFS_SUCCESS &&
                                (res = ServiceOpen(pAppIDCIM, mServiceProviderNameCIM, ref hServiceCIM, "CIM")) == (int)WFSImplementation.WFS.WFS_SUCCESS)
                            {
                                FreePointers(); //Free pointers
                                RegisterForEvents(hServiceCDM, true, true);
                                RegisterForEvents(hServiceCIM, true, true);
                                executingReconnect = false;
                                ServiceSupportedBankNotesGet();
                            }
                            else
                                NotifyError("CDM", res); //If success code is not returned from both open service invocations

                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
                        }
                    }
                    else
                    {
                        NotifyError("CDM", res); //If success code is not returned from CDM service open invocation
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
                    }
                }
                else
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
            }
            catch (Exception ex)
            {
                // Any exception, the busy check included, becomes error 1025 with its message,
                // plus a Connect completion.
                usLastError = 1025;
                strLastError = ex.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Disconnects controller from the ATM device. Actual disconnect is performed if same method is sent asynchronously. <seealso cref="DeviceControllerBase"/>.
        /// </summary>
        /// <param name="blAsync">Specifies whether same methods in main control interface is synchronous or asynchronous. <seealso cref="DeviceControllerBase"/></param>
        protected override void Disconnect(bool blAsync = true)
        {
            try
            {
                // A Disconnect already in progress makes a second call do nothing and raise no
                // event. Another running command, or hServiceCDM still zero, throws the busy
                // message and ends in error 1026.
                if (executingCommand != CommandType.Disconnect)
                {
                    if (executingCommand != CommandType.None)
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                    if (hServiceCDM != 0)
                    {
                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.Disconnect;
                        executingService = 0;
                        executingRequest = 0;

                        // Both services are deregistered, with the same event mask used to
                        // register them, before any close is issued.
                        if (hServiceCIM != 0)
                            RegisterForEvents(hServiceCIM, false, true);

                        if (hServiceCDM != 0)
                            RegisterForEvents(hServiceCDM, false, true);

                        // An asynchronous disconnect closes CDM only, and the CDM close reply then
                        // closes CIM. The synchronous path closes CIM and then CDM with WFSClose,
                        // zeroing each handle.
                        if (blAsync)
                            ServiceAsyncClose(hServiceCDM, "CDM");
                        else
                        {
                            int res = WFSImplementation.WFS.WFSClose(hServiceCIM);
                            hServiceCIM = 0;
                            res = WFSImplementation.WFS.WFSClose(hServiceCDM);
                            hServiceCDM = 0;

                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, blAsync));
                        }
                    }
                    else
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1026;
                strLastError = ex.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region GetState

        /// <summary>
        /// Gets state from the device along with a number of currency/denominations supported by the device. Actual invocation of method to get device state is performed if same method is sent asynchronously. <seealso cref="DeviceControllerBase"/>
        /// </summary>
        /// <param name="blAsync">Specifies whether same methods in main control interface is synchronous or asynchronous. <seealso cref="DeviceControllerBase"/></param>
        protected override object GetDeviceState(bool blAsync = true)
        {
            try
            {
                // Needs no running command and a CDM application handle. A missing handle throws
                // the busy message, and either failure ends in error 1027.
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.GetState;
                        executingService = 0;
                        executingRequest = 0;
                        // deviceState is a new object for every query, so no values from an
                        // earlier query carry over.
                        deviceState = new DeviceState();

                        listIPToFree = new List<IntPtr>();
                        // The asynchronous path only queues the CDM status, and WndProcInfo chains
                        // the rest. The synchronous path reads status and capabilities from both
                        // services and then builds the currency lists here, in the same way as the
                        // asynchronous handlers.
                        if (blAsync)
                            ServiceAsyncGetStatusCDM();
                        else
                        {
                            ServiceGetStatusAndCapsCDM(); //Start with CDM since some states could affect CIM state
                            if (pAppIDCIM != IntPtr.Zero)
                                ServiceGetStatusAndCapsCIM();

                            if (bankNotes != null)
                            {
                                List<Currency> currencies = new List<Currency>();
                                foreach (WFSCIM.WFSCIMNOTETYPE notes in bankNotes)
                                {
                                    Currency cur = new Currency(Encoding.ASCII.GetString(notes.cCurrencyID), notes.ulValues, notes.usNoteID);
                                    if (!currencies.Contains(cur))
                                        currencies.Add(cur);
                                }
                                deviceState.SupportedCurrencies = currencies.ToArray();
                                if (deviceState.AvailableCurrencies == null)
                                    deviceState.AvailableCurrencies = availNotes == null ? currencies.ToArray() : availNotes.ToArray();
                            }

                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, deviceState, (uint)usLastError, blAsync));
                        }
                    }
                    else throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1027;
                strLastError = ex.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (uint)usLastError, blAsync));
            }

            // Only the synchronous call returns deviceState. Asynchronous callers get null and
            // receive the state in the GetState completion.
            if (!blAsync)
                return deviceState;
            return null;
        }

        /// <summary>
        /// Queues the supported-banknote query on CIM with a 60000 ms timeout. The reply completes
        /// Connect in WndProcInfo. A failure to queue the request completes GetState with the
        /// error.
        /// </summary>
        private void ServiceAsyncSupportedBankNotesGet()
        {
            try
            {
                int res = (int)WFSImplementation.WFS.WFS_SUCCESS;
                uint m_timeout = 60000;
                // executingService and executingRequest record the pending request.
                // WFSAsyncGetInfo fills the request id through its ref argument.
                executingService = (ushort)hServiceCIM;
                if ((res = WFSImplementation.WFS.WFSAsyncGetInfo(hServiceCIM, 1306 /*WFS_INF_CIM_SUPPORTED_BANKNOTES*/,
                    IntPtr.Zero, m_timeout, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", res);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (uint)usLastError));
                }
            }
            catch (Exception ex)
            {
                usLastError = 1027;
                strLastError = ex.Message;

                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, (uint)usLastError));
            }
        }

        /// <summary>
        /// Synchronous counterpart used by the blocking Connect. It reads the banknote list, stores
        /// it in bankNotes and frees the result. Failures raise only an error event; Connect raises
        /// its own completion afterwards.
        /// </summary>
        private void ServiceSupportedBankNotesGet()
        {
            try
            {
                int res = (int)WFSImplementation.WFS.WFS_SUCCESS;
                uint m_timeout = 60000;
                executingService = (ushort)hServiceCIM;

                IntPtr resPointer = IntPtr.Zero;
                if ((res = WFSImplementation.WFS.WFSGetInfo(hServiceCIM, 1306/*WFS_INF_CIM_SUPPORTED_BANKNOTES*/,
                    IntPtr.Zero, m_timeout, ref resPointer)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                    NotifyError("CIM", res);
                else
                {
                    WFS.WFSRESULT WFSResult = (WFS.WFSRESULT)Marshal.PtrToStructure(resPointer, typeof(WFS.WFSRESULT));
                    ExtractCIMSupportedBankNotes(WFSResult.lpBuffer);
                }
                WFS.WFSFreeResult(resPointer);
            }
            catch (Exception ex)
            {
                usLastError = 1027;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
        }

        private void ExtractCIMSupportedBankNotes(IntPtr ipCIMNOTETYPELIST)
        {
            // A null list pointer leaves bankNotes unchanged. Otherwise the list's count and
            // pointer array become a managed array of note types, which later feeds
            // SupportedCurrencies and SetAcceptedNotes.
            if (ipCIMNOTETYPELIST != IntPtr.Zero)
            {
                //Extract structure from pointer
                WFSCIM.WFSCIMNOTETYPELIST cimNoteTypeList = (WFSCIM.WFSCIMNOTETYPELIST)
                    Marshal.PtrToStructure(ipCIMNOTETYPELIST, typeof(WFSCIM.WFSCIMNOTETYPELIST));

                bankNotes = Utilities.PtrToArray<WFSCIM.WFSCIMNOTETYPE>(cimNoteTypeList.usNumOfNoteTypes, (IntPtr)cimNoteTypeList.lppNoteTypes);
            }
        }
        #endregion

        #region Logical status
        /// <summary>
        /// Reads every cash unit into a fresh cashUnitsGet: CDM first, then CIM for the G-series
        /// models. It neither checks nor sets executingCommand. Both EmptyUnit overloads pick units
        /// and counts from cashUnitsGet, so it has to be filled before emptying on those models.
        /// </summary>
        protected override object GetDeviceCashUnits(bool blAsync = true)
        {
            try
            {
                if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                    executingService = 0;
                    executingRequest = 0;
                    cashUnitsGet = new List<CashUnit>();

                    if (blAsync)
                        ServiceAsyncGetCashUnitsCDM();
                    else
                    {
                        ServiceGetCashUnitsCDM();
                        ServiceGetCashUnitsCIM();
                        // The synchronous path reads both services back to back and completes with
                        // a copy of the combined list.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnitsGet != null ? cashUnitsGet.ToArray() : null, (uint)usLastError, blAsync));
                    }
                }
                else throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
            }
            catch (Exception ex)
            {
                usLastError = 1028;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, (uint)usLastError, blAsync));
            }

            // Synchronous callers get a copy of cashUnitsGet, or null when it was never filled.
            // Asynchronous callers get null.
            if (!blAsync)
            {
                if (cashUnitsGet == null)
                    return null;
                else
                    return cashUnitsGet.ToArray();
            }
            else
                return null;
        }

        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);

                // Null input, or input without a unit of type Bill, fails with code 1078 before
                // the device is touched.
                if (cashUnits == null || cashUnits.Where(u=>u.CashUnitDeviceType == ControllerDeviceType.Bill).Count() == 0)
                {
                    usLastError = 1078;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
                }
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        // Only Bill units go on. They are stored in cashUnitsExchange, which the
                        // asynchronous chain reuses: CDM exchange start and end, then, for the
                        // G-series models, CIM exchange start and end.
                        cashUnits = cashUnits.Where(u => u.CashUnitDeviceType == ControllerDeviceType.Bill).ToArray();

                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.SetDeviceCashUnits;
                        executingService = 0;
                        executingRequest = 0;


                        cashUnitsExchange = cashUnits;

                        if (blAsync)
                            ServiceAsyncSetCDMCashUnitsStart();
                        else
                        {
                            ServiceSetCDMCashUnits(cashUnits);
                            ServiceSetCIMCashUnits(cashUnits);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
                        }
                    }
                    else throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1029;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region ResetDevice

        protected override void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {
            try
            {
                // The asynchronous reset resets CDM, and its reply resets CIM, including the
                // G60_SP sensor wait. The synchronous reset calls both back to back. A missing CDM
                // handle throws START_SVC, and failures end in code 1030.
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (pAppIDCDM != IntPtr.Zero)
                    {
                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.ResetUnit;
                        executingService = 0;
                        executingRequest = 0;

                        if (blAsync)
                            ServiceAsyncResetDeviceCDM();
                        else
                        {
                            ServiceResetDeviceCDM();
                            ServiceResetDeviceCIM();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
                        }
                    }
                    else throw new Exception(BelvaNia.Properties.Resources.START_SVC);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1030;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region Accept media

        /// <summary>
        /// Splits by blAsync into separate blocking and queued paths. Both paths refuse F56_F53_SP
        /// and F510_SP with code 1033.
        /// </summary>
        protected override object AcceptCash(bool blFinishAccepting = false, bool blAsync = true)
        {
            if (!blAsync)
                return ExecuteAccetpCashSync(blFinishAccepting);
            else
                return ExecuteAcceptCashAsync(blFinishAccepting);
        }

        /// <summary>
        /// Blocking accept. With a cash-in already active, it either ends the cash-in or accepts
        /// another batch. With none active and no finish requested, it starts a cash-in and
        /// accepts, and ends the cash-in if the start fails. A finish request with no active
        /// cash-in completes without action.
        /// </summary>
        private object ExecuteAccetpCashSync(bool blFinishAccepting = false)
        {
            NoteDenominationAmount[] AcceptedNotes = null;
            try
            {
                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError, false));
                }
                else
                {
                    if (executingCommand != CommandType.None)
                        throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    else
                    {
                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.AcceptCash;

                        // A status of WFS_CIM_CIACTIVE means a cash-in transaction is already
                        // open, which decides the branch below. The refused count reported later
                        // comes from a status read taken after accepting.
                        WFSCIM.WFSCIMCASHINSTATUS cashInStatus = ExtractCIMAcceptCashStatus();
                        if (cashInStatus.wStatus == (ushort)WFSCIM.WFS_CIM_CASHIN_STATUS.WFS_CIM_CIACTIVE)
                        {
                            if (blFinishAccepting)
                                ServiceAcceptCashEnd();
                            else
                            {
                                AcceptedNotes = (NoteDenominationAmount[])ServiceAcceptCash();
                                cashInStatus = ExtractCIMAcceptCashStatus();
                            }
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, AcceptedNotes, (uint)cashInStatus.usNumOfRefused, (uint)usLastError, false));
                        }
                        else if (!blFinishAccepting)
                        {
                            executingService = 0;
                            executingRequest = 0;
                            if (ServiceAcceptCashStart())
                            {
                                AcceptedNotes = (NoteDenominationAmount[])ServiceAcceptCash();
                                cashInStatus = ExtractCIMAcceptCashStatus();
                            }
                            else
                                ServiceAcceptCashEnd();
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, AcceptedNotes, (uint)cashInStatus.usNumOfRefused, (uint)usLastError, false));
                        }
                        else
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError, false));
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1034;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError, false));
            }

            return AcceptedNotes;
        }

        /// <summary>
        /// Queued accept. executingAcceptCash and asyncExecution track an outstanding cash-in
        /// request. A new call starts or continues a cash-in. A finish request while a request is
        /// outstanding cancels it and sets finishingAcceptCash, so the cancelled reply goes on to
        /// cash-in end.
        /// </summary>
        private object ExecuteAcceptCashAsync(bool blFinishAccepting = false)
        {
            NoteDenominationAmount[] AcceptedNotes = null;

            try
            {
                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError));
                }
                else if (!executingAcceptCash)
                {
                    WFSCIM.WFSCIMCASHINSTATUS cashInStatus = ExtractCIMAcceptCashStatus();

                    // Example: a first call with false starts a cash-in, and the start reply
                    // queues the accept. A second call with true while that accept is pending
                    // cancels it, the cancelled reply queues cash-in end, and that reply completes
                    // AcceptCash. A second call with false instead just raises an AcceptCash
                    // completion.
                    switch (executingCommand)
                    {
                        case CommandType.None:
                            usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                            executingCommand = CommandType.AcceptCash;
                            finishingAcceptCash = false;
                            if (cashInStatus.wStatus == (ushort)WFSCIM.WFS_CIM_CASHIN_STATUS.WFS_CIM_CIACTIVE)
                            {
                                if (blFinishAccepting)
                                    ServiceAsyncAcceptCashEnd();
                                else
                                    ServiceAsyncAcceptCash();
                            }
                            else if (!blFinishAccepting)
                            {
                                executingService = 0;
                                executingRequest = 0;
                                ServiceAsyncAcceptCashStart();
                            }
                            else
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError));
                            break;

                        case CommandType.AcceptCash:
                            if (asyncExecution)
                            {
                                if (blFinishAccepting)
                                {
                                    finishingAcceptCash = true;
                                    ServiceAsyncCancelLastCommand();
                                }
                                else
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError));
                            }
                            else
                                throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                            // Any other running command makes the accept fail with the busy
                            // message and code 1034.
                            break;
                        default:
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
                // async execution
                else
                {
                    // An outstanding cash-in request follows the same finish-or-report rule as the
                    // AcceptCash case above.
                    if (asyncExecution)
                    {
                        if (blFinishAccepting)
                        {
                            finishingAcceptCash = true;
                            ServiceAsyncCancelLastCommand();
                        }
                        else
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError));
                    }
                    else
                        throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1034;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, (uint)usLastError));
            }

            return AcceptedNotes;
        }
        /// <summary>
        /// With nothing running, rollback needs an active cash-in and otherwise throws UNIT_STATE.
        /// During an outstanding queued accept, it takes over executingCommand and cancels, and the
        /// cancelled cash-in reply then queues the rollback itself. A blocking call during an
        /// accept throws INVALID_STATE. Failures use code 1041.
        /// </summary>
        protected override void RollbackAcceptCash(bool blAsync = true)
        {
            try
            {
                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    usLastError = 1033;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usLastError, blAsync));
                }
                else
                {
                    switch (executingCommand)
                    {
                        case CommandType.None:
                            usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                            executingCommand = CommandType.RollbackAcceptCash;

                            WFSCIM.WFSCIMCASHINSTATUS cashInStatus = ExtractCIMAcceptCashStatus();
                            if (cashInStatus.wStatus == (ushort)WFSCIM.WFS_CIM_CASHIN_STATUS.WFS_CIM_CIACTIVE)
                            {
                                if (blAsync)
                                    ServiceAsyncRollbackAcceptCash();
                                else
                                {
                                    ServiceRollbackAcceptCash();
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usLastError, blAsync));
                                }
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
                            break;
                        case CommandType.AcceptCash:
                            if (asyncExecution && blAsync)
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.RollbackAcceptCash;
                                ServiceAsyncCancelLastCommand();
                            }
                            else
                                throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                            break;
                        default:
                            throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1041;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, (uint)usLastError, blAsync));
            }
        }
        /// <summary>
        /// Always asynchronous. It needs an existing folder that is neither hidden nor system, and
        /// the scan starts with the same cash-in start as AcceptCash. When the scan completes, the
        /// .bmp files in the folder are returned. Failures use code 1035.
        /// </summary>
        protected override void ScanMedia(string strFolderName)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                    {
                        usLastError = 1033;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ScanMedia, (uint)usLastError));
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(strFolderName))
                        {
                            DirectoryInfo dInfo = new DirectoryInfo(strFolderName);
                            if (dInfo.Exists && ((dInfo.Attributes & System.IO.FileAttributes.Hidden) == 0) && ((dInfo.Attributes & System.IO.FileAttributes.System) == 0))
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.ScanMedia;
                                executingService = 0;
                                executingRequest = 0;
                                // The folder path is kept for GetScannedImages, which the
                                // rollback, cash-in end and 1357 replies call.
                                strImageFolderPath = strFolderName;
                                ServiceAsyncAcceptCashStart();
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.FOLDER_EXIST_ERROR);
                        }
                        else throw new Exception(BelvaNia.Properties.Resources.FOLDER_NAME_ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1035;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ScanMedia, (uint)usLastError));
            }
        }
        #endregion

        #region SetAcceptedNotes
        /// <summary>
        /// Failures, including null notes, use code 1042. availNotes is stored only on the
        /// asynchronous path; a blocking call leaves it unchanged.
        /// </summary>
        protected override void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                    {
                        usLastError = 1033;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, (uint)usLastError, blAsync));
                    }
                    else
                    {
                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                        executingCommand = CommandType.SetAcceptedNotes;

                        List<WFSCIM.WFSCIMNOTETYPE> selectedNotes = new List<WFSCIM.WFSCIMNOTETYPE>();
                        foreach (Currency note in notes)
                        {
                            // Each Currency is matched to the banknote entry with the same NoteID.
                            // An unknown id yields the default entry, whose note id is 0, so it is
                            // dropped. For example, ids 1, 2 and 99 against a list holding 1 and 2
                            // configure two note types.
                            WFSCIM.WFSCIMNOTETYPE notetype = bankNotes.FirstOrDefault(b => b.usNoteID == note.NoteID);
                            if (notetype.usNoteID != 0)
                                selectedNotes.Add(notetype);
                        }

                        // An empty request array configures no note types. A non-empty array with
                        // no known ids throws NOTE_ID_ERROR.
                        if (selectedNotes.Count > 0 || notes.Length == 0)
                        {
                            if (blAsync)
                            {
                                availNotes = notes.ToArray();
                                ServiceAsyncSetAcceptedNotes(selectedNotes); 
                            }
                            else
                            {
                                ServiceSetAcceptedNotes(selectedNotes);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, (uint)usLastError, blAsync));
                            }
                        }
                        else throw new Exception(BelvaNia.Properties.Resources.NOTE_ID_ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1042;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region EmptyUnit
        /// <summary>
        /// Empties units according to the model. G60_SP and GSR50_SP pass the purge flag and mode
        /// to the empty routine with an empty cuInOperation. The other models build cuInOperation
        /// from cashUnitsGet and use cassette moves. Unknown models fail with 1033, and exceptions
        /// use 1036.
        /// </summary>
        protected override void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (pAppIDCIM != IntPtr.Zero)
                    {
                        switch (model)
                        {
                            case SupportedModel.G60_SP:
                            case SupportedModel.GSR50_SP:
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.EmptyUnit;
                                executingService = 0;
                                executingRequest = 0;
                                cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>();

                                if (blAsync)
                                    ServiceAsyncEmptyUnitStart(blPurge, pMode);
                                else
                                {
                                    ServiceEmptyUnit(cuInOperation, blPurge, pMode);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                }
                                break;
                            case SupportedModel.G600_SP:
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.EmptyUnit;
                                executingService = 0;
                                executingRequest = 0;

                                // Skips empty units, CassetteA, and any position whose enum name
                                // starts with Reject's name. Example: CassetteA with 100, a
                                // Reject-named unit with 5 and another unit P with 50 give [(P,
                                // 50)] here. A cashUnitsGet that is still null throws and ends in
                                // error 1036.
                                cuInOperation = cashUnitsGet.Where(c => c.Count > 0 && c.Position != CashUnitPosition.CassetteA &&
                                    !c.Position.ToString().StartsWith(CashUnitPosition.Reject.ToString())).
                                    Select(c => new KeyValuePair<CashUnitPosition, uint>(c.Position, c.Count)).ToList();

                                if (blAsync)
                                    ServiceAsyncCassetteMoveG600(cuInOperation);
                                else
                                {
                                    ServiceCassetteMoveG600(cuInOperation);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                }
                                break;
                            case SupportedModel.G750_SP:
                            case SupportedModel.G730_SP:
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.EmptyUnit;
                                executingService = 0;
                                executingRequest = 0;
                                // The same selection with value 0 for every unit. From the example
                                // above this gives [(P, 0)], and that 0 selects the move-to-empty
                                // routine.
                                cuInOperation = cashUnitsGet.Where(c => c.Count > 0 && c.Position != CashUnitPosition.CassetteA &&
                                    !c.Position.ToString().StartsWith(CashUnitPosition.Reject.ToString())).
                                    Select(c => new KeyValuePair<CashUnitPosition, uint>(c.Position, 0)).ToList();
                                if (blAsync)
                                    ServiceAsyncCassetteMove2EmptyCIM(cuInOperation, CommandType.EmptyUnit);
                                else
                                {
                                    ServiceCassetteMove2EmptyCIM(cuInOperation);
                                    if (cuInOperation != null)
                                        cuInOperation.Clear();
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                }
                                break;
                            case SupportedModel.G960_SP:
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.EmptyUnit;
                                executingService = 0;
                                executingRequest = 0;
                                // G960_SP also skips Collection and keeps the counts, so each
                                // entry is a counted move.
                                cuInOperation = cashUnitsGet.Where(c => c.Count > 0 && c.Position != CashUnitPosition.CassetteA && c.Position != CashUnitPosition.Collection &&
                                    !c.Position.ToString().StartsWith(CashUnitPosition.Reject.ToString())).
                                    Select(c => new KeyValuePair<CashUnitPosition, uint>(c.Position, c.Count)).ToList();

                                if (blAsync)
                                    ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                else
                                {
                                    ServiceCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                    if (cuInOperation != null)
                                        cuInOperation.Clear();
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                }
                                break;

                            default:
                                usLastError = 1033;
                                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                break;
                        }
                    }
                    else throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                }
            }
            catch (Exception ex)
            {
                usLastError = 1036;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Each requested Bill unit states the count to leave behind, and the amount to move is
        /// worked out from its current count in cashUnitsGet. Units not found there, and units not
        /// above their target, add nothing. With nothing to move, the command completes at once.
        /// Failures use code 1036.
        /// </summary>
        protected override void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                    {
                        usLastError = 1033;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                    }
                    else
                    {
                        if (pAppIDCIM != IntPtr.Zero)
                        {
                            usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                            executingCommand = CommandType.EmptyUnit;
                            executingService = 0;
                            executingRequest = 0;

                            cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>();
                            foreach (CashUnit cUnit in cashUnits.Where(c => c.CashUnitDeviceType.Equals(ControllerDeviceType.Bill)))
                            {
                                switch (model)
                                {
                                    case SupportedModel.G750_SP:
                                    case SupportedModel.G730_SP:
                                        if (cashUnitsGet != null)
                                        {
                                            CashUnit curCurrentUnit = cashUnitsGet.FirstOrDefault(g => g.Position == cUnit.Position);
                                            if (curCurrentUnit.Position != 0)
                                            {
                                                // For G750_SP and G730_SP, a target of 0 on a
                                                // non-empty unit records 0, meaning empty it
                                                // completely. Otherwise the entry is current minus
                                                // target. Example: current 300 with target 100 gives
                                                // 200; target 0 gives 0; target 400 adds nothing.
                                                if (cUnit.Count == 0 && curCurrentUnit.Count != 0)
                                                    cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, 0));
                                                else
                                                {
                                                    if (curCurrentUnit.Count > cUnit.Count)
                                                        cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, curCurrentUnit.Count - cUnit.Count));
                                                }
                                            }
                                        }
                                        break;
                                    case SupportedModel.G960_SP:
                                        if (cashUnitsGet != null)
                                        {
                                            CashUnit curCurrentUnit = cashUnitsGet.FirstOrDefault(g => g.Position == cUnit.Position);
                                            if (curCurrentUnit.Position != 0)
                                            {
                                                // G960_SP records the full current count for a
                                                // target of 0, for example 300 instead of 0, so
                                                // every move it issues is counted.
                                                if (cUnit.Count == 0 && curCurrentUnit.Count != 0)
                                                    cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, curCurrentUnit.Count));
                                                else
                                                {
                                                    if (curCurrentUnit.Count > cUnit.Count)
                                                        cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, curCurrentUnit.Count - cUnit.Count));
                                                }
                                            }
                                        }
                                        break;
                                    case SupportedModel.G600_SP:
                                        // G600_SP subtracts as signed integers, so a target above
                                        // the current count gives a negative result that is
                                        // skipped. Without cashUnitsGet the result is 0 and
                                        // nothing is added. Example: current 80 with target 50
                                        // moves 30; target 120 gives -40 and is skipped.
                                        int cnt = cashUnitsGet != null ? (int)cashUnitsGet.FirstOrDefault(g => g.Position == cUnit.Position).Count - (int)cUnit.Count : 0;
                                        if (cnt > 0)
                                            cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, (uint)cnt));
                                        break;
                                    default:
                                        // Models without a case pass each requested count through
                                        // unchanged to the empty routine.
                                        cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, cUnit.Count));
                                        break;
                                }
                            }
                            if (cuInOperation.Count > 0)
                            {
                                switch (model)
                                {
                                    case SupportedModel.G750_SP:
                                    case SupportedModel.G730_SP:
                                        if (blAsync)
                                        {
                                            // Only the first entry decides the queued move: 0
                                            // starts a move-to-empty, anything else a counted
                                            // move. The status-update and retract replies apply
                                            // the same test when continuing.
                                            if (cuInOperation[0].Value == 0)
                                                ServiceAsyncCassetteMove2EmptyCIM(cuInOperation, CommandType.EmptyUnit);
                                            else
                                                ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                        }
                                        else
                                        {
                                            ServiceCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                        }
                                        break;
                                    case SupportedModel.G960_SP:
                                        if (blAsync)
                                            ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                        else
                                        {
                                            ServiceCassetteMoveG750(cuInOperation, CommandType.EmptyUnit, CashUnitPosition.None);
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                        }
                                        break;
                                    case SupportedModel.G600_SP:
                                        if (blAsync)
                                            ServiceAsyncCassetteMoveG600(cuInOperation);
                                        else
                                        {
                                            ServiceCassetteMoveG600(cuInOperation);
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                        }
                                        break;
                                    default:
                                        // Models without cassette moves use the generic empty
                                        // routine with purging off.
                                        if (blAsync)
                                            ServiceAsyncEmptyUnitStart(false, PurgeMode.StackersOnly);
                                        else
                                        {
                                            ServiceEmptyUnit(cuInOperation, false, PurgeMode.StackersOnly);
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                                        }
                                        break;
                                }
                            }
                            else InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
                        }
                        else throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1036;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region RefillUnit
        /// <summary>
        /// Supported only for G60_SP, GSR50_SP and G960_SP; any other model fails with 1033.
        /// G960_SP uses the extended refill chain. GSR50_SP with a non-zero ReplenishFromEntrySlot
        /// refills through CIM. Every other case uses the CDM exchange with each requested unit's
        /// position and count, and only this last path reads cashUnits. Failures use code 1037.
        /// </summary>
        protected override void RefillUnit(CashUnit[] cashUnits, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    if (model == SupportedModel.G60_SP ||
                        model == SupportedModel.GSR50_SP ||
                        model == SupportedModel.G960_SP)
                    {
                        switch (model)
                        {
                            case SupportedModel.G960_SP:
                                if (pAppIDCIM != IntPtr.Zero)
                                {
                                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                    executingCommand = CommandType.RefillUnit;
                                    executingService = 0;
                                    executingRequest = 0;
                                    cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>();

                                    if (blAsync)
                                        ServiceAsynRefillUnitStartExtDD();
                                    else
                                    {
                                        ServiceRefillUnitExtDD();
                                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError, blAsync));
                                    }
                                }
                                else
                                    throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                                break;
                            default:
                                if (model == SupportedModel.GSR50_SP && pelverexSettings.ReplenishFromEntrySlot != 0)
                                {
                                    if (pAppIDCIM != IntPtr.Zero)
                                    {
                                        usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                        executingCommand = CommandType.RefillUnit;
                                        executingService = 0;
                                        executingRequest = 0;
                                        cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>();

                                        if (blAsync)
                                            ServiceAsynRefillUnitStartCIM();
                                        else
                                        {
                                            ServiceRefillUnitCIM();
                                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError, blAsync));
                                        }
                                    }
                                    else
                                        throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);
                                }
                                else if (pAppIDCDM != IntPtr.Zero)
                                {
                                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                    executingCommand = CommandType.RefillUnit;
                                    executingService = 0;
                                    executingRequest = 0;
                                    cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>();

                                    // The requested counts go into cuInOperation unchanged. The
                                    // CDM exchange-start reply later passes this list to
                                    // ServiceAsyncRefillUnitEnd.
                                    foreach (CashUnit cUnit in cashUnits)
                                        cuInOperation.Add(new KeyValuePair<CashUnitPosition, uint>(cUnit.Position, cUnit.Count));
                                    if (blAsync)
                                        ServiceAsyncRefillUnitStart(cuInOperation);
                                    else
                                    {
                                        ServiceRefillUnit(cuInOperation);
                                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError, blAsync));
                                    }
                                }
                                else throw new Exception(BelvaNia.Properties.Resources.INVALID_STATE);

                                break;
                        }
                    }
                    else
                    {
                        usLastError = 1033;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError, blAsync));
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1037;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usLastError, blAsync));
            }
        }
        #endregion

        #region GetIOPort
        /// <summary>
        /// Requires the CDM application handle and reads the port through a CIM status query. The
        /// asynchronous path completes in the CIM status reply with btPortInfo. The synchronous
        /// path passes GetIOPort to ServiceGetStatusCIM and then returns wfsIOPortInfo.szIOPort.
        /// Failures use code 1040.
        /// </summary>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else if (pAppIDCDM != IntPtr.Zero)
                {
                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                    executingCommand = CommandType.GetIOPort;
                    executingService = 0;
                    executingRequest = 0;

                    if (blAsync)
                        ServiceAsyncGetStatusCIM();
                    else
                    {
                        ServiceGetStatusCIM(executingCommand);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, wfsIOPortInfo.szIOPort, (uint)usLastError, blAsync));
                    }
                }
                else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
            }
            catch (Exception ex)
            {
                usLastError = 1040;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, (uint)usLastError, blAsync));
            }

            if (!blAsync)
                return wfsIOPortInfo.szIOPort;
            else
                return null;
        }
        #endregion

        #region GetBVInfo
        /// <summary>
        /// Queues the save-transaction-images command on CIM with a 60000 ms timeout. It does not
        /// check or set executingCommand. The request structure and its file-name string are
        /// allocated unmanaged and added to listIPToFree. FreePointers is called on both failure
        /// paths here and again by the completion handler, which reports the file name as
        /// ExtractTransactions.
        /// </summary>
        internal override void GetBVInfo()
        {
            try
            {
                listIPToFree = new List<IntPtr>();
                int res = (int)WFSImplementation.WFS.WFS_SUCCESS;
                uint m_timeout = 60000;

                WFSCIM.WFSCIMEXTSAVEBVINFO saveInfo = new WFSCIM.WFSCIMEXTSAVEBVINFO();
                IntPtr ipFolderName = Marshal.StringToHGlobalAnsi(String.Empty);
                listIPToFree.Add(ipFolderName);
                saveInfo.lpszFileName = ipFolderName;

                IntPtr ipSaveInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTSAVEBVINFO)));
                listIPToFree.Add(ipSaveInfo);
                Marshal.StructureToPtr(saveInfo, ipSaveInfo, true);

                if ((res = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1351 /*WFS_CMD_CIM_EXT_SAVE_TRANSACTION_IMAGES_ONLY_2*/,
                    ipSaveInfo, m_timeout, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    FreePointers();
                    NotifyError("CIM", res);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, (uint)usLastError));
                }
            }
            catch (Exception ex)
            {
                FreePointers();
                usLastError = 1039;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, (uint)usLastError));
            }
        }
        #endregion

        #region Note image management
        /// <summary>
        /// Only G60_SP and GSR50_SP query P6 data; other models complete at once without images.
        /// The requested levels go to the P6 info query, and WndProcInfo then fetches every
        /// signature of every level the reply reports. Failures use code 1063.
        /// </summary>
        protected override void GetP6NoteImages(P6SignatureLevel[] levels)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else if (pAppIDCIM != IntPtr.Zero)
                {
                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                    executingCommand = CommandType.GetP6NoteImages;
                    executingService = 0;
                    executingRequest = 0;

                    if (model == SupportedModel.G60_SP || model == SupportedModel.GSR50_SP)
                        ServiceAsyncGetP6Info(levels);
                    else
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError));
                }
                else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
            }
            catch (Exception ex)
            {
                usLastError = 1063;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError));
            }
        }

        /// <summary>
        /// Fetches one stored signature by category and index. The synchronous path returns
        /// p6Images right after ServiceGetP6Signature. The asynchronous path clears the P6 lists,
        /// records the index and the level, and starts with a P6 info query for that single level.
        /// Failures use code 1063.
        /// </summary>
        protected override object GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            byte[][] images = null;

            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else if (pAppIDCIM != IntPtr.Zero)
                {
                    usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                    executingCommand = CommandType.GetNoteSignature;
                    executingService = 0;
                    executingRequest = 0;

                    if (!blAsync)
                    {
                        ServiceGetP6Signature((ushort)category, usNoteIndex);
                        images = p6Images.ToArray();
                    }
                    else
                    {
                        p6Levels = null;
                        p6Infos = null;
                        p6Images = null;
                        iP6ImageIndex = usNoteIndex;
                        // Category2 and Category3 map to their own levels, and every other
                        // category maps to Category4.
                        lP6SignatureLevel = category == NoteCategory.Category2 ? P6SignatureLevel.Category2 :
                            (category == NoteCategory.Category3 ? P6SignatureLevel.Category3 : P6SignatureLevel.Category4);
                        ServiceAsyncGetP6Info(new List<P6SignatureLevel>() { lP6SignatureLevel }.ToArray());
                    }
                }
                else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
            }
            catch (Exception ex)
            {
                usLastError = 1063;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetNoteSignature, (uint)usLastError));
            }

            return images;
        }
        #endregion

        #region MiniSelfAudit
        /// <summary>
        /// G750_SP and G730_SP run the CDM self-audit. G960_SP instead moves uiCount notes from pos
        /// through a single-entry cuInOperation, and the CIM status update completes it. Both paths
        /// reset cashUnitsGet and listIPToFree. Other models fail with 1033, and exceptions use
        /// 1067.
        /// </summary>
        protected override void MiniSelfAudit(CashUnitPosition pos, uint uiCount, bool blAsync = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    switch (model)
                    {
                        case SupportedModel.G750_SP:
                        case SupportedModel.G730_SP:
                            if (pAppIDCDM != IntPtr.Zero)
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.MiniSelfAudit;
                                executingService = 0;
                                executingRequest = 0;
                                cashUnitsGet = new List<CashUnit>();
                                listIPToFree = new List<IntPtr>();
                                ServiceSyncAsyncMiniSelfAuditCDM(pos, uiCount, blAsync);
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
                            break;
                        case SupportedModel.G960_SP:
                            if (pAppIDCDM != IntPtr.Zero)
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.MiniSelfAudit;
                                executingService = 0;
                                executingRequest = 0;
                                cashUnitsGet = new List<CashUnit>();
                                listIPToFree = new List<IntPtr>();
                                cuInOperation = new List<KeyValuePair<CashUnitPosition, uint>>() { new KeyValuePair<CashUnitPosition, uint>(pos, uiCount) };
                                if (blAsync)
                                    ServiceAsyncCassetteMoveG750(cuInOperation, CommandType.MiniSelfAudit, CashUnitPosition.None);
                                else
                                {
                                    ServiceCassetteMoveG750(cuInOperation, CommandType.MiniSelfAudit, CashUnitPosition.None);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, (uint)usLastError, blAsync));
                                }
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
                            break;
                        default:
                            usLastError = 1033;
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, (uint)usLastError));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1067;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, (uint)usLastError));
            }
        }
        #endregion

        #region SelfAudit
        /// <summary>
        /// G600_SP, G750_SP and G730_SP use the two-way move, except G730_SP with a non-zero count,
        /// which uses the single move. Example: G730_SP with count 0, or G750_SP with count 20,
        /// uses Move2; G730_SP with count 20 uses Move. Failures use code 1067.
        /// </summary>
        protected override void SelfAudit(CashUnitPosition srcPos, CashUnitPosition dstPos, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {
            try
            {
                if (executingCommand != CommandType.None)
                    throw new Exception(BelvaNia.Properties.Resources.CTRL_BUSY);
                else
                {
                    switch (model)
                    {
                        case SupportedModel.G600_SP:
                        case SupportedModel.G750_SP:
                        case SupportedModel.G730_SP:
                            if (pAppIDCIM != IntPtr.Zero)
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.SelfAudit;
                                executingService = 0;
                                executingRequest = 0;
                                listIPToFree = new List<IntPtr>();
                                if (model != SupportedModel.G730_SP || uiCount == 0)
                                    ServiceSyncAsyncSelfAuditCIMMove2(srcPos, dstPos, model, uiCount, blAsync, blCountNotesFromSrc);
                                else
                                    ServiceSyncAsyncSelfAuditCIMMove(srcPos, dstPos, model, uiCount, blAsync, blCountNotesFromSrc);
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
                            break;
                        case SupportedModel.G960_SP:
                            if (pAppIDCIM != IntPtr.Zero)
                            {
                                usLastError = (int)WFSImplementation.WFS.WFS_SUCCESS;
                                executingCommand = CommandType.SelfAudit;
                                executingService = 0;
                                executingRequest = 0;
                                listIPToFree = new List<IntPtr>();
                                // The model is recorded and the audit marked as started. The CDM
                                // items-taken event needs both to run the return move, and a
                                // retract failure clears the flag.
                                selfAuditModel = model;
                                blSelfAuditStarted = true;
                                if (blAsync)
                                    ServiceAsyncCassetteMove2G960(srcPos, dstPos, uiCount);
                                else
                                {
                                    ServiceCassetteMove2G960(srcPos, dstPos, uiCount);
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError));
                                }
                            }
                            else throw new Exception(BelvaNia.Properties.Resources.UNIT_STATE);
                            break;
                        default:
                            usLastError = 1033;
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, String.Empty));
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1067;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError));
            }
        }
        #endregion

        /// <summary>
        /// Registers or deregisters this window for events from one service, using the same mask 15
        /// both ways. A failure is reported under CIM when the handle equals hServiceCIM and under
        /// CDM otherwise. An exception gives 1044 and a completion of the running command.
        /// </summary>
        protected override void RegisterForEvents(ushort hService, bool register, bool blAsync = true)
        {
            try
            {
                int res = (int)WFSImplementation.WFS.WFS_SUCCESS;
                if (register)
                    res = WFSImplementation.WFS.WFSRegister(hService, 15, wndHandle);
                else
                    res = WFSImplementation.WFS.WFSDeregister(hService, 15, wndHandle);
                if (res != (int)WFSImplementation.WFS.WFS_SUCCESS)
                    NotifyError(hService == hServiceCIM ? "CIM" : "CDM", res);
            }
            catch (Exception ex)
            {
                usLastError = 1044;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, blAsync));
            }
        }

        /// <summary>
        /// Picks a per-model registry key under HKLM and returns the directory of its DCTracePath
        /// value. A model without a case, or a missing key, gives an empty string. If the key
        /// exists but the value does not, the empty default makes FileInfo throw, which raises
        /// error 1043 and also returns an empty path.
        /// </summary>
        private string GetXFSLogPath()
        {
            string logPath = string.Empty;
            try
            {
                string logRegistryKey = String.Empty;
                switch (model)
                {
                    case SupportedModel.G60_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\G60U\Parameters\";
                        break;
                    case SupportedModel.G600_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\GBRU\Parameters\";
                        break;
                    case SupportedModel.G750_SP:
                    case SupportedModel.G730_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\XBRU\Parameters\";
                        break;
                    case SupportedModel.G960_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\G960\Parameters\";
                        break;
                    case SupportedModel.GSR50_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\GSR50\Parameters\";
                        break;
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        logRegistryKey = @"SOFTWARE\Fujitsu\GBDU\Parameters\";
                        break;
                }

                if (!string.IsNullOrEmpty(logRegistryKey))
                {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(logRegistryKey, false);
                    if (key != null)
                    {
                        FileInfo dcTraceInfo = new FileInfo((string)key.GetValue("DCTracePath", string.Empty));
                        logPath = dcTraceInfo.DirectoryName;
                        key.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = 1043;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError));
            }
            return logPath;
        }

        /// <summary>
        /// Reads every .bmp file in strImageFolderPath into memory, in the order GetFiles returns
        /// them; a missing folder gives an empty array. Files of other types are ignored, and
        /// bitmaps left by earlier scans in the same folder are returned as well.
        /// </summary>
        private byte[][] GetScannedImages()
        {
            List<byte[]> images = new List<byte[]>();

            DirectoryInfo dInfo = new DirectoryInfo(strImageFolderPath);
            if (dInfo.Exists)
            {
                FileInfo[] files = dInfo.GetFiles("*.bmp");
                foreach (FileInfo file in files)
                    images.Add(File.ReadAllBytes(file.FullName));
            }

            return images.ToArray();
        }
        #endregion
    }
}
