/*
 * Drives the CIM and CDM services of an XFS device through the WFSImplementation wrapper. It
 * covers a refill-unit command sequence, cancelling the pending async request, reading the CIM I/O
 * port and testing sensor bits, fetching P6 signature data, opening and closing shutters, and
 * starting a cash-unit exchange. Synchronous variants call WFSExecute or WFSGetInfo and free the
 * returned result themselves. Asynchronous variants pass wndHandle and only report a failure to
 * submit, leaving completion to code that handles the posted result. State shared across calls
 * includes executingService and executingRequest (the request a cancel targets), listIPToFree
 * (unmanaged buffers released by FreePointers), the cached wfsIOPortInfo, and p6Levels, p6Infos
 * and p6Images.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.InteropServices;
using WFSImplementation;
using System.ServiceProcess;

namespace BelvaNia
{
    /// <summary>
    /// Provides all functions that manages a XFS device controller for CIM/CDM view.
    /// </summary>
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        /// <summary>
        /// Submits command 1395 asynchronously on the CIM service with no input buffer. The timeout
        /// of 0 is the XFS value for an indefinite wait. On successful submission nothing else
        /// happens here, and the outcome arrives later through the window message.
        /// </summary>
        protected void ServiceAsynRefillUnitEndExtDD()
        {
            int iStatus = 0;
            uint dwTimeout = 0;
            
            try
            {
                // Recorded before submission so ServiceAsyncCancelLastCommand targets the CIM
                // handle, while the ref argument below stores the new request ID in
                // executingRequest.
                executingService = this.hServiceCIM;

                if ((iStatus = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1395u, IntPtr.Zero, dwTimeout, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    // Releases whatever buffers listIPToFree currently holds before the failure is
                    // reported.
                    FreePointers();
                    NotifyError("CIM", iStatus);
                    // Failure paths in this file pass true as the last argument, while the
                    // completed GetNoteSignature path passes false.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)this.usLastError, true));
                }
            }
            catch (Exception ex)
            {
                FreePointers();
                // A fixed code marks an exception thrown in this method, as distinct from an XFS
                // status code routed through NotifyError.
                usLastError = 1037;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)this.usLastError, true));
            }
        }

        /// <summary>
        /// Runs commands 1393, 1394 and 1395 on CIM synchronously, each with a 600000 ms
        /// (ten-minute) timeout. A step runs only if the previous one returned WFS_SUCCESS, so
        /// exactly one NotifyError is raised, for the first failing step, and later steps are
        /// skipped.
        /// </summary>
        protected void ServiceRefillUnitExtDD()
        {
            // A fresh list means the FreePointers call at the end releases only the buffer
            // allocated in this method.
            listIPToFree = new List<IntPtr>();

            WFSImplementation.WFSCIM.WFSCIMEXTDDSTART ddStruct = new WFSCIM.WFSCIMEXTDDSTART();
            IntPtr ipResult = IntPtr.Zero;
            int iStatus = 0;
            uint dwTimeout = 600000;

            this.asyncExecution = false;

            ddStruct.wAction = 0;
            // The structure is copied into unmanaged memory because the XFS call takes a raw
            // pointer to its input.
            IntPtr ipDDStart = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMEXTDDSTART)));
            Marshal.StructureToPtr(ddStruct, ipDDStart, true);

            listIPToFree.Add(ipDDStart);

            executingService = this.hServiceCIM;

            // Only the first command of the chain receives the marshalled structure; the second
            // and third are sent with no input buffer.
            if ((iStatus = WFSImplementation.WFS.WFSExecute(hServiceCIM, 1393u, ipDDStart, dwTimeout, ref ipResult)) == (int)WFS.WFS_SUCCESS)
            {
                if ((iStatus = WFSImplementation.WFS.WFSExecute(hServiceCIM, 1394u, IntPtr.Zero, dwTimeout, ref ipResult)) == (int)WFS.WFS_SUCCESS)
                {
                    if ((iStatus = WFSImplementation.WFS.WFSExecute(hServiceCIM, 1395u, IntPtr.Zero, dwTimeout, ref ipResult)) != (int)WFS.WFS_SUCCESS)
                    {
                        NotifyError("CIM", iStatus);
                    }
                }
                else
                {
                    NotifyError("CIM", iStatus);
                }
            }
            else
            {
                NotifyError("CIM", iStatus);
            }

            // Runs after every outcome of the chain, releasing ipDDStart through listIPToFree.
            FreePointers();
        }

        /// <summary>
        /// Cancels whatever request is stored in executingRequest on executingService. The flag is
        /// raised before the call and lowered only if the cancel cannot be submitted, so on success
        /// it stays true for the code that handles the cancelled completion.
        /// </summary>
        protected void ServiceAsyncCancelLastCommand()
        {
            int iStatus = 0;

            this.blCancellingLastCommand = true;

            if ((iStatus = WFSImplementation.WFS.WFSCancelAsyncRequest(executingService, executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
            {
                this.blCancellingLastCommand = false;
                // The error source is chosen by comparing handles: "CDM" when the pending request
                // was on hServiceCDM, otherwise "CIM".
                NotifyError(executingService == this.hServiceCDM ? "CDM" : "CIM", iStatus);
            }
        }

        /// <summary>
        /// Submits the extended I/O port info query on CIM asynchronously with a 60000 ms timeout,
        /// storing the request ID in executingRequest so it can be cancelled. The port data is not
        /// read here.
        /// </summary>
        protected void ServiceAsyncGetIOPortCIM()
        {
            try
            {
                int iStatus = 0;
                uint dwTimeout = 60000;

                executingService = this.hServiceCIM;

                if ((iStatus = WFSImplementation.WFS.WFSAsyncGetInfo(hServiceCIM, (uint)WFSCIM.CIMInfoCommands.WFS_INF_CIM_EXT_GET_IOPORT, IntPtr.Zero, dwTimeout, wndHandle, ref executingRequest)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iStatus);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, (uint)this.usLastError, true));
                }
            }
            catch (Exception ex)
            {
                // Uses the same error code as the synchronous port read, so both report exceptions
                // identically.
                this.usLastError = 1040;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetIOPort, (uint)this.usLastError, true));
            }
        }

        /// <summary>
        /// Reads the CIM I/O port synchronously. Failure is checked at two levels: the status
        /// returned by WFSGetInfo, then hResult inside the returned WFSRESULT. wfsIOPortInfo is
        /// replaced only when both succeed and otherwise keeps its previous value.
        /// </summary>
        protected void ServiceGetIOPortCIM()
        {
            try
            {
                IntPtr ipResult = IntPtr.Zero;
                int iStatus = 0;
                uint dwTimeout = 60000;

                executingService = this.hServiceCIM;

                if ((iStatus = WFSImplementation.WFS.WFSGetInfo(hServiceCIM, (uint)WFSCIM.CIMInfoCommands.WFS_INF_CIM_EXT_GET_IOPORT, IntPtr.Zero, dwTimeout, ref ipResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iStatus);
                }
                else
                {
                    WFSImplementation.WFS.WFSRESULT result = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));
                    if (result.hResult != 0)
                    {
                        NotifyError("CIM", result);
                    }
                    else
                    {
                        // PtrToStructure copies the data into a managed struct, which is what
                        // allows the result buffer to be freed right after.
                        this.wfsIOPortInfo = (WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT)Marshal.PtrToStructure(result.lpBuffer, typeof(WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT));
                    }

                    // Reached on both hResult branches, so the XFS-allocated result is released
                    // whenever WFSGetInfo succeeded.
                    WFSImplementation.WFS.WFSFreeResult(ipResult);
                }
            }
            catch (Exception ex)
            {
                this.usLastError = 1040;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

        /// <summary>
        /// Re-reads the port and tests one element of szIOPort against a bit mask. For example,
        /// with szIOPort[2] = 0x0014, mask 0x0004 gives 0x0004 &gt; 0, so true, while mask 0x0001
        /// gives 0, so false. If hResult fails, the test runs on the previously cached
        /// wfsIOPortInfo. The result is false when WFSGetInfo fails or anything throws, such as an
        /// index outside szIOPort, because the catch swallows it.
        /// </summary>
        protected bool SensorIsBlocked(int iSensorIdx, UInt16 usMask)
        {
            bool blRet = false;

            try
            {
                IntPtr ipResult = IntPtr.Zero;
                uint dwTimeout = 60000;

                executingService = this.hServiceCIM;

                if (WFSImplementation.WFS.WFSGetInfo(hServiceCIM, (uint)WFSCIM.CIMInfoCommands.WFS_INF_CIM_EXT_GET_IOPORT, IntPtr.Zero, dwTimeout, ref ipResult) == (int)WFS.WFS_SUCCESS)
                {
                    WFSImplementation.WFS.WFSRESULT result = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));

                    if (result.hResult == (int)WFS.WFS_SUCCESS)
                    {
                        this.wfsIOPortInfo = (WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT)Marshal.PtrToStructure(result.lpBuffer, typeof(WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT));
                    }

                    WFSImplementation.WFS.WFSFreeResult(ipResult);

                    // The comparison runs only when WFSGetInfo succeeded, even if the cache was
                    // not refreshed.
                    blRet = ((this.wfsIOPortInfo.szIOPort[iSensorIdx] & usMask) > 0 ? true : false);
                }
            }
            catch { }
                
            return blRet;
        }

        /// <summary>
        /// Same port read as SensorIsBlocked, but ORs the test over several (index, mask) pairs and
        /// returns true if any masked bit is set. An empty list returns false.
        /// </summary>
        protected bool SensorsAreBlocked(List<KeyValuePair<int, ushort>> iSensors)
        {
            bool blRet = false;

            try
            {
                IntPtr ipResult = IntPtr.Zero;
                uint dwTimeout = 60000;

                executingService = this.hServiceCIM;

                if (WFSImplementation.WFS.WFSGetInfo(hServiceCIM, (uint)WFSCIM.CIMInfoCommands.WFS_INF_CIM_EXT_GET_IOPORT, IntPtr.Zero, dwTimeout, ref ipResult) == (int)WFS.WFS_SUCCESS)
                {
                    WFSImplementation.WFS.WFSRESULT result = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));

                    if (result.hResult == (int)WFS.WFS_SUCCESS)
                    {
                        this.wfsIOPortInfo = (WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT)Marshal.PtrToStructure(result.lpBuffer, typeof(WFSImplementation.WFSCIM.WFSCIMEXTGETIOPORT));
                    }

                    WFSImplementation.WFS.WFSFreeResult(ipResult);

                    foreach (KeyValuePair<int, ushort> iSensor in iSensors)
                    {
                        // The || short-circuits, so once a pair matches, later pairs are not
                        // evaluated and an invalid index after a match cannot throw. For example,
                        // pairs (0, 0x01) and (3, 0x80) with szIOPort[0] = 0x02 and szIOPort[3] =
                        // 0x80 give false, then true.
                        blRet = blRet || ((this.wfsIOPortInfo.szIOPort[iSensor.Key] & iSensor.Value) > 0 ? true : false);
                    }
                    
                }
            }
            catch { }

            return blRet;
        }
        
        /// <summary>
        /// Synchronously fetches one P6 signature. It first calls info command 1308 and parses the
        /// result with ExtractCIMP6Info. If that yields entries, it marshals level and index, calls
        /// 1309 and keeps signature usIndex. Unless an exception occurs, it ends by raising
        /// GetNoteSignature with p6Images, which holds zero or one image, and false.
        /// </summary>
        protected void ServiceGetP6Signature(ushort usLevel, ushort usIndex)
        {
            try
            {
                // A new list per call is what limits the reported array to at most one image.
                p6Images = new List<byte[]>();

                uint dwTimeout = 60000;
                int iStatus = 0;

                IntPtr ipResult = IntPtr.Zero;

                if ((iStatus = WFSImplementation.WFS.WFSGetInfo(this.hServiceCIM, 1308u, IntPtr.Zero, dwTimeout, ref ipResult)) == (int)WFS.WFS_SUCCESS)
                {
                    WFSImplementation.WFS.WFSRESULT result = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));
                    P6SignatureData[] p6Info = ExtractCIMP6Info(result.lpBuffer, false);
                    WFSImplementation.WFS.WFSFreeResult(ipResult);
                    // Cleared after the free so the unconditional WFSFreeResult near the end does
                    // not receive the already-freed first result when 1309 is never called.
                    ipResult = IntPtr.Zero;

                    if (p6Info != null && p6Info.Length > 0)
                    {
                        IntPtr ipP6Signature = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMGETP6SIGNATURE)));
                        // Appended to the existing listIPToFree and released by the FreePointers
                        // call after the branches.
                        listIPToFree.Add(ipP6Signature);

                        WFSCIM.WFSCIMGETP6SIGNATURE p6Signature = new WFSCIM.WFSCIMGETP6SIGNATURE() { usLevel = usLevel, usIndex = usIndex };
                        Marshal.StructureToPtr(p6Signature, ipP6Signature, true);

                        if ((iStatus = WFSImplementation.WFS.WFSGetInfo(this.hServiceCIM, 1309u, ipP6Signature, dwTimeout, ref ipResult)) == (int)WFS.WFS_SUCCESS)
                        {
                            result = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));
                            byte[][] p6Signatures = ExtractCIMP6Signature(result.lpBuffer, usIndex);

                            // Guards the lookup. For example, usIndex 2 needs at least three
                            // extracted signatures; otherwise error 1065 is raised with the
                            // current strLastError.
                            if (p6Signatures.Length > usIndex)
                            {
                                p6Images.Add(p6Signatures[usIndex]);
                            }
                            else
                            {
                                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)1065, strLastError, 0));
                            }
                        }
                        else
                        {
                            NotifyError("CIM", iStatus);
                        }
                    }
                    else
                    {
                        // Raised when ExtractCIMP6Info returns null or an empty array, in which
                        // case command 1309 is never sent.
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)1064, strLastError, 0));
                    }

                }
                else
                {
                    NotifyError("CIM", iStatus);
                }

                // Frees the 1309 result, or receives IntPtr.Zero when that call was never made or
                // returned no result.
                WFSImplementation.WFS.WFSFreeResult(ipResult);
                FreePointers();

                // Carries whatever usLastError holds at this point, together with the collected
                // images.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetNoteSignature, p6Images.ToArray(), (uint)usLastError, false));
            }
            catch (Exception ex)
            {
                // All P6 state is dropped on an exception so later calls do not use partial data.
                this.p6Levels = null;
                this.p6Infos = null;
                this.p6Images = null;

                usLastError = 1063;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetNoteSignature, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Stores the requested levels in p6Levels before submitting info command 1308
        /// asynchronously, so completion handling can read them. They are cleared again if
        /// submission fails or throws. The request ID goes into the local uiRequestId, so
        /// executingRequest is not updated by this call.
        /// </summary>
        protected void ServiceAsyncGetP6Info(P6SignatureLevel[] levels)
        {
            try
            {
                uint uiRequestId = 0;
                int iStatus = 0;
                uint dwTimeout = 60000;

                executingService = this.hServiceCIM;
                this.p6Levels = levels;

                if ((iStatus = WFSImplementation.WFS.WFSAsyncGetInfo(this.hServiceCIM, 1308u, IntPtr.Zero, dwTimeout, wndHandle, ref uiRequestId)) != (int)WFS.WFS_SUCCESS)
                {
                    this.p6Levels = null;
                    NotifyError("CIM", iStatus);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError, true));
                }
            }
            catch (Exception ex)
            {
                this.p6Levels = null;
                usLastError = 1062;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Submits info command 1309 asynchronously with a marshalled level/index structure. The
        /// buffer stays in listIPToFree after a successful submission, since the service reads it
        /// while the request is pending. On failure it is freed immediately and all P6 state is
        /// cleared. executingService is not set here.
        /// </summary>
        protected void ServiceAsyncGetP6Signature(ushort usLevel, ushort usIndex)
        {
            try
            {
                uint uiRequestId = 0;
                uint dwTimeout = 60000;
                int iStatus = 0;

                IntPtr ipP6Signature = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMGETP6SIGNATURE)));
                listIPToFree.Add(ipP6Signature);

                WFSCIM.WFSCIMGETP6SIGNATURE p6Signature = new WFSCIM.WFSCIMGETP6SIGNATURE() { usLevel = usLevel, usIndex = usIndex };
                Marshal.StructureToPtr(p6Signature, ipP6Signature, true);

                if ((iStatus = WFSImplementation.WFS.WFSAsyncGetInfo(this.hServiceCIM, 1309u, ipP6Signature, dwTimeout, wndHandle, ref uiRequestId)) != (int)WFS.WFS_SUCCESS)
                {
                    FreePointers();

                    this.p6Levels = null;
                    this.p6Infos = null;
                    this.p6Images = null;
                    NotifyError("CIM", iStatus);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError, true));
                }
            }
            catch (Exception ex)
            {
                this.p6Levels = null;
                this.p6Infos = null;
                this.p6Images = null;

                usLastError = 1062;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetP6NoteImages, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Opens or closes the CIM shutter asynchronously with a 600000 ms timeout. A 4-byte buffer
        /// is allocated, and a 16-bit zero is written into its first two bytes as the position
        /// input.
        /// </summary>
        protected void ServiceAsyncOpenCloseShutterCIM(bool blOpen)
        {
            listIPToFree = new List<IntPtr>();

            uint dwTimeout = 600000;
            int iStatus = 0;

            executingService = this.hServiceCIM;

            // Added to a freshly created listIPToFree so it stays alive until completion handling
            // or a failure path calls FreePointers.
            IntPtr ipShutterPosition = Marshal.AllocHGlobal(sizeof(UInt32));

            if (ipShutterPosition != IntPtr.Zero)
            {
                listIPToFree.Add(ipShutterPosition);

                Marshal.WriteInt16(ipShutterPosition, (short)0);

                if (blOpen)
                {
                    iStatus = WFSImplementation.WFS.WFSAsyncExecute(this.hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_OPEN_SHUTTER, ipShutterPosition, dwTimeout, wndHandle, ref executingRequest);
                }
                else
                {
                    iStatus = WFSImplementation.WFS.WFSAsyncExecute(this.hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CLOSE_SHUTTER, ipShutterPosition, dwTimeout, wndHandle, ref executingRequest);
                }

                if (iStatus != (int)WFS.WFS_SUCCESS)
                {
                    FreePointers();
                    NotifyError("CIM", iStatus);
                    // Reports against executingCommand rather than a fixed CommandType, so the
                    // caller must have set it before this call.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)usLastError, true));
                }
            }
            else
            {
                FreePointers();

                // Reported with whatever text strLastError already holds, since no message is set
                // here.
                usLastError = 1058;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// CDM counterpart of the CIM shutter method. It differs in the handle, the command codes,
        /// the error tag and the value written to the position buffer.
        /// </summary>
        protected void ServiceAsyncOpenCloseShutterCDM(bool blOpen)
        {
            listIPToFree = new List<IntPtr>();

            uint dwTimeout = 600000;
            int iStatus = 0;

            executingService = this.hServiceCDM;

            IntPtr ipShutterPosition = Marshal.AllocHGlobal(sizeof(UInt32));

            if (ipShutterPosition != IntPtr.Zero)
            {
                listIPToFree.Add(ipShutterPosition);

                // Writes 2048 for the F510_SP and F56_F53_SP models and 0 for all others.
                Marshal.WriteInt16(ipShutterPosition, (short)(this.model == SupportedModel.F510_SP || this.model == SupportedModel.F56_F53_SP ? 2048 : 0));

                if (blOpen)
                {
                    iStatus = WFSImplementation.WFS.WFSAsyncExecute(this.hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_OPEN_SHUTTER, ipShutterPosition, dwTimeout, wndHandle, ref executingRequest);
                }
                else
                {
                    iStatus = WFSImplementation.WFS.WFSAsyncExecute(this.hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_CLOSE_SHUTTER, ipShutterPosition, dwTimeout, wndHandle, ref executingRequest);
                }

                if (iStatus != (int)WFS.WFS_SUCCESS)
                {
                    FreePointers();
                    NotifyError("CDM", iStatus);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)usLastError, true));
                }
            }
            else
            {
                FreePointers();

                // A different code from the CIM variant, so the service that failed can be told
                // apart.
                usLastError = 1059;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(this.executingCommand, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Synchronous CIM shutter open or close. Both the XFS result and the position buffer are
        /// released on success and on failure alike, so nothing stays allocated after return.
        /// </summary>
        protected void ServiceOpenCloseShutterCIM(bool blOpen)
        {
            listIPToFree = new List<IntPtr>();

            IntPtr ipResult = IntPtr.Zero;
            uint dwTimeout = 600000;
            int iStatus = 0;

            executingService = this.hServiceCIM;

            IntPtr ipShutterPosition = Marshal.AllocHGlobal(sizeof(UInt32));

            if (ipShutterPosition != IntPtr.Zero)
            {
                listIPToFree.Add(ipShutterPosition);

                Marshal.WriteInt16(ipShutterPosition, (short)0);

                if (blOpen)
                {
                    iStatus = WFSImplementation.WFS.WFSExecute(this.hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_OPEN_SHUTTER, ipShutterPosition, dwTimeout, ref ipResult);
                }
                else
                {
                    iStatus = WFSImplementation.WFS.WFSExecute(this.hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CLOSE_SHUTTER, ipShutterPosition, dwTimeout, ref ipResult);
                }

                if (iStatus != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iStatus);
                }

                // Called even when WFSExecute failed, so it may receive IntPtr.Zero.
                WFSImplementation.WFS.WFSFreeResult(ipResult);

                FreePointers();
            }
            else
            {
                FreePointers();

                usLastError = 1058;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

        /// <summary>
        /// Synchronous CDM shutter open or close. Unlike the asynchronous CDM variant, it always
        /// writes 0 as the position regardless of model.
        /// </summary>
        protected void ServiceOpenCloseShutterCDM(bool blOpen)
        {
            listIPToFree = new List<IntPtr>();

            IntPtr ipResult = IntPtr.Zero;
            uint dwTimeout = 600000;
            int iStatus = 0;

            executingService = this.hServiceCDM;

            IntPtr ipShutterPosition = Marshal.AllocHGlobal(sizeof(UInt32));

            if (ipShutterPosition != IntPtr.Zero)
            {
                listIPToFree.Add(ipShutterPosition);

                Marshal.WriteInt16(ipShutterPosition, (short)0);

                if (blOpen)
                {
                    iStatus = WFSImplementation.WFS.WFSExecute(this.hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_OPEN_SHUTTER, ipShutterPosition, dwTimeout, ref ipResult);
                }
                else
                {
                    iStatus = WFSImplementation.WFS.WFSExecute(this.hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_CLOSE_SHUTTER, ipShutterPosition, dwTimeout, ref ipResult);
                }

                if (iStatus != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CDM", iStatus);
                }

                WFSImplementation.WFS.WFSFreeResult(ipResult);

                FreePointers();
            }
            else
            {
                FreePointers();

                usLastError = 1059;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }

        }

        /// <summary>
        /// Submits command 1310 asynchronously on CIM with a 60000 ms timeout to start a cash-unit
        /// exchange, using exchange type 1 and teller 0. On successful submission the input buffer
        /// stays in listIPToFree for later release. A failure frees it and reports
        /// SetDeviceCashUnits.
        /// </summary>
        protected void ServiceAsyncSetCIMCashUnitsStart()
        {
            listIPToFree = new List<IntPtr>();

            WFSImplementation.WFSCIM.WFSCIMSTARTEX inStruct = new WFSCIM.WFSCIMSTARTEX();
            int iStatus = 0;
            uint dwTimeout = 60000;

            inStruct.fwExchangeType = 1;
            inStruct.usTellerID = 0;
            inStruct.usCount = 0; /* all cash units. */
            inStruct.lpusCUNumList = 0; /* null ptr meaning all cash units. */
            inStruct.lpOutput = 0; /* discard output. */

            IntPtr ipCashInStart = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMSTARTEX)));
            // The structure is marshalled after all fields are set, because later changes to
            // inStruct would not reach the unmanaged copy.
            Marshal.StructureToPtr(inStruct, ipCashInStart, true);

            listIPToFree.Add(ipCashInStart);

            executingService = this.hServiceCIM;

            if ((iStatus = WFSImplementation.WFS.WFSAsyncExecute(this.hServiceCIM, 1310u, ipCashInStart, dwTimeout, wndHandle, ref executingRequest)) != (int)WFS.WFS_SUCCESS)
            {
                FreePointers();
                NotifyError("CIM", iStatus);
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, (uint)usLastError, true));
            }
        }
    }
}
