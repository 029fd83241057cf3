/*
 * Builds the device's cash-move commands and sends them to the CIM service through WFS, either
 * synchronously or asynchronously, and turns CDM status and capability structures into DeviceState
 * values. Each move method maps logical cash unit positions to physical position numbers for the
 * current model and fills one move structure. It copies that structure into unmanaged memory that
 * is registered in listIPToFree so that FreePointers can release it later. Asynchronous sends
 * record the request in executingRequest and leave their buffer allocated; synchronous sends free
 * their buffer and result straight away. Results and failures are reported through NotifyError and
 * the error and command-executed events, and the status extractors read WFS structures from native
 * pointers and parse the key/value extra strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Data;

using WFSImplementation;

using System.Management;
using System.IO.Compression;



namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        /// <summary>
        /// Starts one self-audit move of notes from srcPos to dstPos using the Move2 structure and
        /// command 1376. The model passed in decides which positions can be mapped, and for one
        /// model it also forces the call to be asynchronous. With blAsync it only starts the
        /// command and records the self-audit fields. Otherwise it waits for the result and raises
        /// the command-executed event itself. A count of 0 asks the device to move without a fixed
        /// count.
        /// </summary>
        protected void ServiceSyncAsyncSelfAuditCIMMove2(CashUnitPosition srcPos, CashUnitPosition dstPos, SupportedModel model, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {
            try
            {
                // Stored in a field rather than used only locally, so the switch below and any
                // later reader of selfAuditModel see the same model.
                selfAuditModel = model;

                // Destination and source positions converted in physical number
                Dictionary<CashUnitPosition, int> physicalIndexes = new Dictionary<CashUnitPosition, int>()
                {
                    { CashUnitPosition.Cassette1, 1 }, { CashUnitPosition.Cassette2, 2 }, { CashUnitPosition.Cassette3, 3 }
                };

                // Cassettes 1 to 3 map to physical numbers 1 to 3 on every model, and each case
                // adds that model's extra positions. CassetteA is number 5 even on the model that
                // has no Cassette4, so the numbers are physical slots and not running indexes. A
                // model with no case keeps only the first three positions.
                switch (selfAuditModel)
                {
                    case SupportedModel.G750_SP: // 5 cassettes G750 only
                        physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                        break;

                    case SupportedModel.G730_SP: // 4 cassettes G730 only
                        // This model always uses the asynchronous path, whatever the caller passed
                        // in, so the synchronous result handling and the final FreePointers below
                        // never run for it.
                        blAsync = true;
                        physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                        break;

                    case SupportedModel.G600_SP: // 4 cassette G600
                        physicalIndexes.Add(CashUnitPosition.Cassette4, 4);
                        break;
                }

                // A position that this model does not map, for example Cassette4 on G730_SP, is
                // sent to the device as physical number 0 and not rejected here.
                UInt16 usSrcPhysicalNumber = physicalIndexes.ContainsKey(srcPos) ? (UInt16)physicalIndexes[srcPos] : (UInt16)0;
                UInt16 usDstPhysicalNumber = physicalIndexes.ContainsKey(dstPos) ? (UInt16)physicalIndexes[dstPos] : (UInt16)0;
                int size = Marshal.SizeOf(typeof(UInt16));

                // The count mode is derived as follows: a count of 0 gives mode 2. Otherwise it is
                // 0 when counting from the source and 1 when not. For example, uiCount 50 with
                // blCountNotesFromSrc false gives mode 1, and uiCount 0 gives mode 2 whatever the
                // flag says.
                WFSCIM.WFSCIMEXTINCCMOVE2 cim = new WFSCIM.WFSCIMEXTINCCMOVE2() { usSrcPhysicalPositionName = usSrcPhysicalNumber, usDstPhysicalPositionName = usDstPhysicalNumber, ulCount = uiCount, bCountMode = uiCount.Equals(0) ? 2 : (blCountNotesFromSrc ? 0 : 1) };
                IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTINCCMOVE2)));

                const uint uiTimeout = 600000;

                if (ip != IntPtr.Zero)
                {
                    // Every entry keyed by the source position is dropped from cuInOperation
                    // before the command is sent, even if the send then fails.
                    if (cuInOperation != null)
                    {
                        cuInOperation.RemoveAll(cu => cu.Key == srcPos);
                    }

                    // Registering the buffer first means FreePointers, on any later path including
                    // the catch block, also releases this allocation.
                    listIPToFree.Add(ip);

                    Marshal.StructureToPtr(cim, ip, true);

                    int iReturnCode = 0;
                    IntPtr res = IntPtr.Zero;

                    // The asynchronous call returns at once with the request id in
                    // executingRequest, and its completion is posted to wndHandle. The synchronous
                    // call blocks until the device answers or the timeout runs out, and gives back
                    // a result pointer in res.
                    if (blAsync)
                    {
                        iReturnCode = WFS.WFSAsyncExecute(hServiceCIM, 1376u, ip, uiTimeout, wndHandle, ref executingRequest);
                    }
                    else
                    {
                        iReturnCode = WFS.WFSExecute(hServiceCIM, 1376u, ip, uiTimeout, ref res);
                    }

                    if (blAsync && (iReturnCode == 0))
                    {
                        // This toggles the flag instead of setting it, so two successful
                        // asynchronous starts in a row leave it as it was. The source, destination
                        // and count are kept in fields so they outlive this call.
                        blSelfAuditStarted = !blSelfAuditStarted;
                        selfAuditSrcPos = srcPos; selfAuditDstPos = dstPos; uiSelfAuditCount = uiCount;
                    }

                    // On a failed send the buffer is released at once and the command is reported
                    // as finished with the current usLastError.
                    if (iReturnCode != 0)
                    {
                        FreePointers();

                        WFS.WFSFreeResult(res);
                        NotifyError("CIM", iReturnCode);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                    }
                    else
                    {
                        // Only a successful synchronous call has a result to free and is finished
                        // here. A successful asynchronous call reports nothing yet.
                        if (!blAsync)
                        {
                            WFS.WFSFreeResult(res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                }

                // An asynchronous request may still be reading the buffer, so only the synchronous
                // path frees it here.
                if (!blAsync)
                {
                    FreePointers();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed allocation, frees the buffers, sets
                // ERROR_SELF_AUDIT and reports a finished SelfAudit command instead of
                // executingCommand.
                FreePointers();

                usLastError = ERROR_SELF_AUDIT;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, ex.Message));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Works the same way as ServiceSyncAsyncSelfAuditCIMMove2, including the position mapping,
        /// count mode, async flag and error handling. It differs in two ways: it sends command 1352
        /// with the WFSCIMEXTINCCMOVE_G750 structure, and it leaves cuInOperation untouched.
        /// </summary>
        protected void ServiceSyncAsyncSelfAuditCIMMove(CashUnitPosition srcPos, CashUnitPosition dstPos, SupportedModel model, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {
            try
            {
                selfAuditModel = model;

                // Destination and source positions converted in physical number
                Dictionary<CashUnitPosition, int> physicalIndexes = new Dictionary<CashUnitPosition, int>()
                {
                    { CashUnitPosition.Cassette1, 1 }, { CashUnitPosition.Cassette2, 2 }, { CashUnitPosition.Cassette3, 3 }
                };

                switch (selfAuditModel)
                {
                    case SupportedModel.G750_SP: // 5 cassettes G750 only
                        physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                        break;

                    case SupportedModel.G730_SP: // 4 cassettes G730 only
                        blAsync = true;
                        physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                        break;

                    case SupportedModel.G600_SP: // 4 cassette G600
                        physicalIndexes.Add(CashUnitPosition.Cassette4, 4);
                        break;
                }

                // Unmapped positions become physical number 0, just as in the Move2 variant.
                UInt16 usSrcPhysicalNumber = physicalIndexes.ContainsKey(srcPos) ? (UInt16)physicalIndexes[srcPos] : (UInt16)0;
                UInt16 usDstPhysicalNumber = physicalIndexes.ContainsKey(dstPos) ? (UInt16)physicalIndexes[dstPos] : (UInt16)0;
                int size = Marshal.SizeOf(typeof(UInt16));

                WFSCIM.WFSCIMEXTINCCMOVE_G750 cim = new WFSCIM.WFSCIMEXTINCCMOVE_G750() { usSrcPhysicalPositionName = usSrcPhysicalNumber, usDstPhysicalPositionName = usDstPhysicalNumber, ulCount = uiCount, bCountMode = uiCount.Equals(0) ? 2 : (blCountNotesFromSrc ? 0 : 1) };
                IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTINCCMOVE_G750)));

                const uint uiTimeout = 600000;

                if (ip != IntPtr.Zero)
                {
                    listIPToFree.Add(ip);

                    Marshal.StructureToPtr(cim, ip, true);

                    int iReturnCode = 0;
                    IntPtr res = IntPtr.Zero;

                    if (blAsync)
                    {
                        iReturnCode = WFS.WFSAsyncExecute(hServiceCIM, 1352u, ip, uiTimeout, wndHandle, ref executingRequest);
                    }
                    else
                    {
                        iReturnCode = WFS.WFSExecute(hServiceCIM, 1352u, ip, uiTimeout, ref res);
                    }

                    if (blAsync && (iReturnCode == 0))
                    {
                        // This flips the flag the same way as the Move2 variant and saves the move
                        // parameters for later use.
                        blSelfAuditStarted = !blSelfAuditStarted;
                        selfAuditSrcPos = srcPos; selfAuditDstPos = dstPos; uiSelfAuditCount = uiCount;
                    }

                    if (iReturnCode != 0)
                    {
                        FreePointers();

                        WFS.WFSFreeResult(res);
                        NotifyError("CIM", iReturnCode);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                    }
                    else
                    {
                        if (!blAsync)
                        {
                            WFS.WFSFreeResult(res);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                    }
                }
                else
                {
                    throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                }

                // The buffer stays allocated for a pending asynchronous request and is freed here
                // only after a synchronous one.
                if (!blAsync)
                {
                    FreePointers();
                }
            }
            catch (Exception ex)
            {
                FreePointers();

                usLastError = ERROR_SELF_AUDIT;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, ex.Message));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Sends at most one asynchronous move per call, for the first entry of notesToMove, and
        /// removes that entry from the caller's list. The list therefore shrinks by one each time
        /// this runs, and repeated calls work through it. An empty or null list means nothing is
        /// left to move, so the command is reported as finished with cmd.
        /// </summary>
        protected void ServiceAsyncCassetteMove2EmptyCIM(List<KeyValuePair<CashUnitPosition, UInt32>> notesToMove, CommandType cmd = CommandType.EmptyUnit)
        {
            Int32 iReturnCode = 0;
            UInt32 dwTimeOut = 0;

            try
            {
                if ((notesToMove != null) && (notesToMove.Count > 0))
                {
                    UInt16 dstPos = 0;

                    Dictionary<CashUnitPosition, int> physicalIndexes = new Dictionary<CashUnitPosition, int>()
                    {
                        { CashUnitPosition.Cassette1, 1 }, { CashUnitPosition.Cassette2, 2 }, { CashUnitPosition.Cassette3, 3 }
                    };

                    // dstPos is the emptying target for each model: 5 for G750_SP and G730_SP, and
                    // 6 for G960_SP. Other models keep 0. Collection is not mapped here, so as a
                    // source it becomes 0.
                    switch (model)
                    {
                        case SupportedModel.G750_SP: // 5 cassettes G750 only
                            physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                            dstPos = 5;
                            break;

                        case SupportedModel.G730_SP: // 4 cassettes G730 only
                            physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                            dstPos = 5;
                            break;

                        case SupportedModel.G960_SP:
                            physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                            physicalIndexes.Add(CashUnitPosition.Cassette5, 7); physicalIndexes.Add(CashUnitPosition.Cassette6, 8);
                            physicalIndexes.Add(CashUnitPosition.Cassette7, 9); physicalIndexes.Add(CashUnitPosition.Cassette8, 10);
                            dstPos = 6;
                            break;
                    }

                    // The head entry is taken and removed before the send, so a failed send does
                    // not put it back into the list.
                    KeyValuePair<CashUnitPosition, UInt32> kv = notesToMove[0];
                    notesToMove.RemoveAt(0);

                    UInt16 srcPos = physicalIndexes.ContainsKey(kv.Key) ? (UInt16)physicalIndexes[kv.Key] : (UInt16)0;

                    // On G960_SP, sources numbered 7 to 10 (Cassette5 to Cassette8) go to
                    // CassetteA (5) instead. A zero-count CassetteA entry is then put at the head
                    // so the next call moves CassetteA to 6. For example, [(Cassette6, 100)] sends
                    // 8 to 5 and leaves [(CassetteA, 0)], and the next call sends 5 to 6 in count
                    // mode 2.
                    if (model == SupportedModel.G960_SP && srcPos >= 7)
                    {
                        dstPos = 5;

                        notesToMove.Insert(0, new KeyValuePair<CashUnitPosition, UInt32>(CashUnitPosition.CassetteA, 0));
                    }

                    int size = Marshal.SizeOf(typeof(UInt16));

                    // Only two count modes are used here: 2 when the entry's count is 0, otherwise
                    // 0 with that count.
                    WFSCIM.WFSCIMEXTINCCMOVE2 cim = new WFSCIM.WFSCIMEXTINCCMOVE2() { usSrcPhysicalPositionName = srcPos, usDstPhysicalPositionName = dstPos, ulCount = kv.Value, bCountMode = kv.Value.Equals(0) ? 2 : 0 };
                    IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTINCCMOVE2)));

                    if (ip != IntPtr.Zero)
                    {
                        listIPToFree.Add(ip);

                        Marshal.StructureToPtr(cim, ip, true);

                        // A timeout of 0 is passed to the asynchronous request, unlike the
                        // self-audit moves.
                        iReturnCode = WFS.WFSAsyncExecute(hServiceCIM, 1376u, ip, dwTimeOut, wndHandle, ref executingRequest);

                        // On a successful send, no event is raised and the buffer is kept, because
                        // the request is still pending. A failed send frees the buffer and reports
                        // executingCommand, not cmd, as finished.
                        if (iReturnCode != 0)
                        {
                            FreePointers();

                            NotifyError("CIM", iReturnCode);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                        }
                    }
                    else
                    {
                        throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                    }

                }
                else
                {
                    // An empty list is treated as the end of the emptying sequence. The
                    // command-executed event carries cmd with the current usLastError.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmd, (uint)usLastError, true));
                }
            }
            catch (Exception ex)
            {
                // Exceptions set ERROR_COMMAND_PROCESS and report cmd as finished, so the caller's
                // sequence ends here.
                FreePointers();

                usLastError = ERROR_COMMAND_PROCESS;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(cmd, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Runs the whole emptying list synchronously, one blocking move per entry, in list order.
        /// It maps positions in the same way as the asynchronous version and also maps Collection
        /// to 6. No command-executed event is raised. A device error stops the loop, and an
        /// exception raises only the error event.
        /// </summary>
        protected void ServiceCassetteMove2EmptyCIM(List<KeyValuePair<CashUnitPosition, UInt32>> notesToMove)
        {
            IntPtr ipCIMRes = IntPtr.Zero;
            Int32 iReturnCode = 0;
            UInt32 dwTimeOut = 0;

            try
            {
                if ((notesToMove != null) && (notesToMove.Count > 0))
                {
                    UInt16 dstPos = 0;

                    Dictionary<CashUnitPosition, int> physicalIndexes = new Dictionary<CashUnitPosition, int>()
                    {
                        { CashUnitPosition.Cassette1, 1 }, { CashUnitPosition.Cassette2, 2 }, { CashUnitPosition.Cassette3, 3 }
                    };

                    switch (model)
                    {
                        case SupportedModel.G750_SP: // 5 cassettes G750 only
                            physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                            dstPos = 5;
                            break;

                        case SupportedModel.G730_SP: // 4 cassettes G730 only
                            physicalIndexes.Add(CashUnitPosition.CassetteA, 5);
                            dstPos = 5;
                            break;

                        case SupportedModel.G960_SP:
                            physicalIndexes.Add(CashUnitPosition.Cassette4, 4); physicalIndexes.Add(CashUnitPosition.CassetteA, 5); physicalIndexes.Add(CashUnitPosition.Collection, 6);
                            physicalIndexes.Add(CashUnitPosition.Cassette5, 7); physicalIndexes.Add(CashUnitPosition.Cassette6, 8);
                            physicalIndexes.Add(CashUnitPosition.Cassette7, 9); physicalIndexes.Add(CashUnitPosition.Cassette8, 10);
                            dstPos = 6;
                            break;
                    }

                    // notesToMove.Count is read again on each pass, so entries inserted during the
                    // loop are also processed. The caller's list comes back with those inserted
                    // entries.
                    for (int idx = 0; idx < notesToMove.Count; idx++)
                    {
                        KeyValuePair<CashUnitPosition, UInt32> kv = new KeyValuePair<CashUnitPosition, UInt32>(notesToMove[idx].Key, notesToMove[idx].Value);

                        UInt16 srcPos = physicalIndexes.ContainsKey(kv.Key) ? (UInt16)physicalIndexes[kv.Key] : (UInt16)0;
                        UInt16 moveDstPos = dstPos;

                        // On G960_SP, a source numbered 7 or higher goes to CassetteA, and a
                        // zero-count CassetteA entry is inserted right after it. For example,
                        // [(Cassette5, 30), (Cassette1, 10)] runs 7 to 5, then 5 to 6 in count
                        // mode 2, then 1 to 6.
                        if (model == SupportedModel.G960_SP && srcPos >= 7)
                        {
                            moveDstPos = 5;
                            notesToMove.Insert(idx + 1, new KeyValuePair<CashUnitPosition, UInt32>(CashUnitPosition.CassetteA, 0));
                        }

                        int size = Marshal.SizeOf(typeof(UInt16));

                        WFSCIM.WFSCIMEXTINCCMOVE2 cim = new WFSCIM.WFSCIMEXTINCCMOVE2() { usSrcPhysicalPositionName = srcPos, usDstPhysicalPositionName = moveDstPos, ulCount = kv.Value, bCountMode = kv.Value.Equals(0) ? 2 : 0 };
                        IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTINCCMOVE2)));

                        if (ip != IntPtr.Zero)
                        {
                            listIPToFree.Add(ip);

                            Marshal.StructureToPtr(cim, ip, true);

                            // The timeout is 0. The call blocks until the result is returned in
                            // ipCIMRes, and that result is freed on success.
                            iReturnCode = WFS.WFSExecute(hServiceCIM, 1376u, ip, dwTimeOut, ref ipCIMRes);

                            if (iReturnCode != 0)
                            {
                                FreePointers();

                                NotifyError("CIM", iReturnCode);
                                // The first failed move ends the loop, so the remaining entries
                                // are not moved. The error is reported only through NotifyError.
                                break;
                            }
                            else
                            {
                                WFS.WFSFreeResult(ipCIMRes);
                            }
                        }
                        else
                        {
                            throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                        }

                        // Each iteration frees its own buffer after the blocking call returns, so
                        // allocations do not build up over a long list.
                        FreePointers();
                    }
                }

                FreePointers();
            }
            catch (Exception ex)
            {
                FreePointers();

                usLastError = ERROR_COMMAND_PROCESS;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
            }
        }

        /// <summary>
        /// Reads the generic device status structure and returns the name of its state enum value,
        /// or an empty string for a null pointer. As a side effect it also writes that name into
        /// the shared deviceState.
        /// </summary>
        protected string ExtractStatus(IntPtr ipCDMSTATUS)
        {
            string strStatus = string.Empty;

            if (ipCDMSTATUS != IntPtr.Zero)
            {
                WFS.WFSSYSEDEVICESTATUS dStatus = (WFS.WFSSYSEDEVICESTATUS)Marshal.PtrToStructure(ipCDMSTATUS, typeof(WFS.WFSSYSEDEVICESTATUS));

                strStatus = ((WFS.WFS_DEVICE_STATE)dStatus.dwStatus).ToString();
                deviceState.Status.Status = strStatus;
            }

            return strStatus;
        }

        /// <summary>
        /// Fills state from a CDM status structure: the device name, the enum fields as names, the
        /// hardware error, the sensors for two models, and the output slot and shutter states. The
        /// two cassette register values from the extra strings are stored in fields. A null pointer
        /// leaves state unchanged.
        /// </summary>
        protected void ExtractCDMStatus(IntPtr ipCDMSTATUS, ref DeviceState state)
        {
            if (ipCDMSTATUS != IntPtr.Zero)
            {
                WFSCDM.WFSCDMSTATUS cdmstat = (WFSCDM.WFSCDMSTATUS)Marshal.PtrToStructure(ipCDMSTATUS, typeof(WFSCDM.WFSCDMSTATUS));
                string[] split = Utilities.PtrExtraToArrayWithNulls(cdmstat.lpszExtra);
                string strDevice = Utilities.ReadProperty(split, "Device");
                string strHardError = Utilities.ReadProperty(split, "Hardware Error Code");
                string strErrorDate = Utilities.ReadProperty(split, "Hardware Error Date");

                strCassetteRegister1 = Utilities.ReadProperty(split, "Cassette register");
                strCassetteRegister2 = Utilities.ReadProperty(split, "Cassette register2");              

                state.Name = Utilities.ReadProperty(split, "Device");
                // Enum.Parse accepts the numeric text of each field. A value with no named member
                // still parses, and ToString then gives the number as text instead of a name.
                state.Status.Status = Enum.Parse(typeof(WFS.WFS_DEVICE_STATE), cdmstat.fwDevice.ToString()).ToString();
                state.Status.DevicePosition = Enum.Parse(typeof(WFSCDM.WFS_CDM_DEVICE_POS), cdmstat.wDevicePosition.ToString()).ToString();
                state.Status.SafeDoor = Enum.Parse(typeof(WFS_SAFE_DOOR), cdmstat.fwSafeDoor.ToString()).ToString();
                state.Status.Dispenser = Enum.Parse(typeof(WFS_DISPENSER), cdmstat.fwDispenser.ToString()).ToString();
                state.Status.IntermediateStacker = Enum.Parse(typeof(WFSCDM.WFS_CDM_IM_STACKER), cdmstat.fwIntermediateStacker.ToString()).ToString();

                // An empty value or the literal "none" means there is no hardware error. The
                // category is reset only on that path, and a present error leaves HWErrorCategory
                // as it was.
                if (!string.IsNullOrEmpty(strHardError) && !strHardError.Equals("none"))
                {
                    state.Status.HWError = strHardError;
                    state.Status.HWErrorTimestamp = strErrorDate;
                }
                else
                {
                    state.Status.HWError = string.Empty;
                    state.Status.HWErrorTimestamp = string.Empty;
                    state.Status.HWErrorCategory = 0;
                }

                // Only these two models report sensor registers. For them, the hexadecimal
                // register bytes are decoded into sensor infos, and parts needing service are
                // collected from them.
                switch (model)
                {
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        string[] split1 = Utilities.PtrExtraToArrayWithNulls(cdmstat.lpszExtra);
                        string strCashRes1 = Utilities.ReadProperty(split1, "Sensor register");
                        string strCashRes2 = Utilities.ReadProperty(split1, "Sensor register2");

                        byte[] sensors = null;
                        ExtractCDMSensorStatus(strCashRes1, strCashRes2, ref sensors);
                        state.Status.Sensors = pelverexMaintenance.DecodeSensorData(sensors).SensorInfos;

                        // A sensor counts as a maintenance requirement when its level is neither
                        // None nor NA.
                        List<PartInfo> requirements = state.Status.Sensors.Where(s => s.MaintenanceLevel != SensorMaintenanceLevel.None && s.MaintenanceLevel != SensorMaintenanceLevel.NA).Select(s => s.PartInfo).ToList();
                        if (requirements.Count > 0)
                        {
                            // The event fires only when the sorted part codes differ from those
                            // already stored. For example, stored [B, A] against current [A, B]
                            // compares equal, so nothing is raised. An empty requirement list
                            // raises nothing and leaves partsRequiringService unchanged.
                            IEnumerable<string> codes = partsRequiringService.Select(p => p.Code).OrderBy(p => p);
                            IEnumerable<string> current = requirements.Select(p => p.Code).OrderBy(p => p).ToList();
                            if (!codes.SequenceEqual(current))
                            {
                                partsRequiringService = requirements.OrderBy(p => p.Code).ToList();
                                InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.MaintenanceRequired, requirements.ToArray()));
                            }
                        }

                        break;
                }

                // These defaults stand unless an output position reported by the device changes
                // them. Each position is passed to ExtractCDMDevicePositionState, which receives
                // state by reference.
                state.Status.OutputSlotState = SlotState.Empty;
                state.Status.OutputShutterState = ShutterState.Closed;

                if (cdmstat.lppPositions != IntPtr.Zero)
                {
                    WFSCDM.WFSCDMOUTPOS[] positions = Utilities.PtrToArray<WFSCDM.WFSCDMOUTPOS>(cdmstat.lppPositions);
                    foreach (WFSCDM.WFSCDMOUTPOS position in positions)
                    {
                        ExtractCDMDevicePositionState(position, ref state);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the two sensor register strings from the extra data of a CDM status and decodes
        /// them into bytes. This applies only to the two sensor-reporting models. For any other
        /// model or a null pointer, sensors keeps whatever the caller passed in.
        /// </summary>
        protected void ExtractCDMSensorStatus(IntPtr ipCDMSTATUS, ref byte[] sensors)
        {
            if (ipCDMSTATUS != IntPtr.Zero)
            {
                switch (model)
                {
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        WFSCDM.WFSCDMSTATUS cdmstat = (WFSCDM.WFSCDMSTATUS)Marshal.PtrToStructure(ipCDMSTATUS, typeof(WFSCDM.WFSCDMSTATUS));
                        string strSensorState1 = Utilities.ReadProperty(Utilities.PtrExtraToArrayWithNulls(cdmstat.lpszExtra), "Sensor register");
                        string strSensorState2 = Utilities.ReadProperty(Utilities.PtrExtraToArrayWithNulls(cdmstat.lpszExtra), "Sensor register2");

                        ExtractCDMSensorStatus(strSensorState1, strSensorState2, ref sensors);

                        break;
                }
            }
        }

        /// <summary>
        /// Joins the two register strings with a space and parses each hexadecimal token into a
        /// byte. For example, "1A 0F" and "FF" give 0x1A, 0x0F and 0xFF. strSensorState1 must not
        /// be null unless strSensorState2 is non-empty, since Contains is called on the joined
        /// value.
        /// </summary>
        protected void ExtractCDMSensorStatus(string strSensorState1, string strSensorState2, ref byte[] sensors)
        {
            if (!string.IsNullOrEmpty(strSensorState2))
            {
                strSensorState1 += string.Format(" {0}", strSensorState2);
            }

            List<byte> sensorList = new List<byte>();

            // A space separator takes priority, with NUL as the fallback. Text with neither, such
            // as a single "1A", yields no bytes at all.
            string[] split = strSensorState1.Contains(' ') ? strSensorState1.Split(' ') : strSensorState1.Contains('\0') ? strSensorState1.Split('\0') : new string[] { };

            foreach (string strVal in split)
            {
                if (!string.IsNullOrEmpty(strVal))
                {
                    // Empty tokens from repeated separators are skipped. A token that is not
                    // hexadecimal, or that is larger than FF, makes Convert.ToByte throw, and the
                    // exception passes to the caller.
                    byte value = Convert.ToByte(strVal, 16);
                    sensorList.Add(value);
                }
            }

            sensors = sensorList.ToArray();
        }

        /// <summary>
        /// Copies CDM capability flags into state.Capabilities. Nothing is written for a null
        /// pointer.
        /// </summary>
        protected void ExtractCDMCapabilities(IntPtr ipCDMCAPS, ref DeviceState state)
        {
            if (ipCDMCAPS != IntPtr.Zero)
            {
                WFSCDM.WFSCDMCAPS cdmcaps = (WFSCDM.WFSCDMCAPS)Marshal.PtrToStructure(ipCDMCAPS, typeof(WFSCDM.WFSCDMCAPS));

                // Each native flag is read as an integer, and any nonzero value becomes true.
                state.Capabilities.Shutter = Convert.ToBoolean(Convert.ToInt32(cdmcaps.bShutter));
                state.Capabilities.ShutterControl = Convert.ToBoolean(Convert.ToInt32(cdmcaps.bShutterControl));
                state.Capabilities.CashBox = Convert.ToBoolean(Convert.ToInt32(cdmcaps.bCashBox));
                state.Capabilities.TakenSensor = Convert.ToBoolean(Convert.ToInt32(cdmcaps.bItemsTakenSensor));
                state.Capabilities.PowerSaveControl = Convert.ToBoolean(Convert.ToInt32(cdmcaps.bPowerSaveControl));
                // The intermediate stacker is kept as a number, not a flag.
                state.Capabilities.IntermediateStacker = Convert.ToUInt32(cdmcaps.bIntermediateStacker);

                // Hardware error not supported at the moment, even if present in cdmcaps structure
            }
        }
    }
}
