/*
 * Runs cash-in, note-type setup, device reset and cash-unit emptying on the CIM and CDM services
 * by building unmanaged input blocks and passing them to WFSExecute or WFSAsyncExecute.
 * Synchronous commands wait for the service and free the result at once. Asynchronous ones record
 * executingRequest, and their completion comes later through wndHandle. Every input block is added
 * to listIPToFree: ServiceAcceptCashStart and ServiceAsyncEmptyUnitStart replace that list, later
 * steps append to it, and FreePointers is called when a sequence ends or fails. Failures are
 * reported through NotifyError or through usLastError, strLastError and ErrorOccurred events,
 * except in ServiceAcceptCashStart and ServiceSetAcceptedNotes, which have no catch.
 */
namespace BelvaNia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    using BelvaNia.Properties;
    using WFSImplementation;

    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        /// <summary>
        /// Opens a cash-in transaction with WFS_CMD_CIM_CASH_IN_START and returns true only when
        /// the service returns WFS_SUCCESS. It replaces listIPToFree with a new list, so
        /// ServiceSetAcceptedNotes and ServiceAcceptCashEnd append to or free the list this call
        /// starts.
        /// </summary>
        protected bool ServiceAcceptCashStart()
        {
            this.listIPToFree = new List<IntPtr>();
            int iRetVal = (int)WFS.WFS_SUCCESS;
            uint durationTimeout = 60 * 1000;
            IntPtr pResult = IntPtr.Zero;
            IntPtr inputStruct = IntPtr.Zero;

            WFSCIM.WFSCIMCASHINSTART startStruct;


            // The flag is 1 only for the G960_SP model when a setting named DirectDeposit exists
            // and equals 1. The Count check runs first, so the dynamic DirectDeposit property is
            // read only when the setting is present; reading a missing member through dynamic
            // would throw at run time.
            int directDeposit = model == SupportedModel.G960_SP && ((SettingEntry[])((dynamic)this.pelverexSettings).CurrentSettings).Count(s => s.Name == "DirectDeposit") > 0
                       && ((dynamic)this.pelverexSettings).DirectDeposit == 1 ? 1 : 0;
            // The usTellerID field carries the 1 or 0 deposit flag computed above, not a teller
            // number.
            startStruct.usTellerID = (ushort)directDeposit;
            startStruct.bUseRecycleUnits = true;
            startStruct.fwOutputPosition = 0;
            startStruct.fwInputPosition = 0;
           
            // The block stays in listIPToFree after a successful start; no FreeHGlobal call
            // appears here, so it lives until FreePointers runs on failure or in
            // ServiceAcceptCashEnd.
            inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(startStruct, inputStruct, true);
            this.listIPToFree.Add(inputStruct);

            // Records which service handle the current command targets, in a field shared with the
            // class's other members; every command in this class sets it before executing.
            executingService = hServiceCIM;

            // The 60000 ms timeout bounds the wait for the synchronous call. On failure the
            // pointers are released right away, because no later end call will follow.
            if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_START, inputStruct, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
            {
                FreePointers();
                NotifyError("CIM", iRetVal);
            }

            // The result is freed on both the success and failure paths, since nothing from the
            // start result is read.
            WFS.WFSFreeResult(pResult);
            return iRetVal == (int)WFS.WFS_SUCCESS;
        }

        /// <summary>
        /// Runs WFS_CMD_CIM_CASH_IN and returns the accepted notes as a NoteDenominationAmount
        /// array. It returns null when the command fails or throws; the error is reported through
        /// NotifyError or the ErrorOccurred event instead of an exception.
        /// </summary>
        protected object ServiceAcceptCash()
        {
            NoteDenominationAmount[] realAmounts = null;
            try
            {
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;
                IntPtr pResult = IntPtr.Zero;

                executingService = hServiceCIM;

                if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN, IntPtr.Zero, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iRetVal);
                }
                else
                {
                    // Extraction must run before WFSFreeResult below, because the result buffer
                    // belongs to the service and is released there.
                    realAmounts = this.ExtractCIMAcceptedNotes(pResult);
                }

                WFS.WFSFreeResult(pResult);

            }
            catch (Exception ex)
            {
                // An exception is turned into ERROR_CASHIN_EXCEPTION plus an ErrorOccurred event,
                // and realAmounts stays null, so callers must treat null as failure.
                usLastError = ERROR_CASHIN_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
            }

            return realAmounts;
        }

        /// <summary>
        /// Sends WFS_CMD_CIM_CASH_IN_ROLLBACK for the open cash-in. It does not call FreePointers,
        /// so the start block stays in listIPToFree until ServiceAcceptCashEnd frees it.
        /// </summary>
        protected void ServiceRollbackAcceptCash()
        {
            try
            {
                IntPtr pResult = IntPtr.Zero;
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;

                executingService = hServiceCIM;

                if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_ROLLBACK, IntPtr.Zero, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iRetVal);
                }
                WFS.WFSFreeResult(pResult);
            }
            catch (Exception ex)
            {
                usLastError = ERROR_ROLLBACK_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
            }
        }

        /// <summary>
        /// Sends WFS_CMD_CIM_CONFIGURE_NOTETYPES with the IDs of the verified note types and, on
        /// success, replaces deviceState.AvailableCurrencies with those same types. It appends to
        /// listIPToFree, so a start method must have created the list first, and it calls
        /// FreePointers itself, which also frees blocks added earlier.
        /// </summary>
        protected void ServiceSetAcceptedNotes(List<WFSCIM.WFSCIMNOTETYPE> verified)
        {
            IntPtr pResult = IntPtr.Zero;
            int iRetVal = (int)WFS.WFS_SUCCESS;
            uint durationTimeout = 60 * 1000;
            executingService = hServiceCIM;
            int wsCount = Marshal.SizeOf(typeof(ushort));
            int ipSize = Marshal.SizeOf(typeof(IntPtr));

            // The buffer holds one 2-byte note ID per entry and then a pointer-sized zero. For
            // example, with 3 notes in a 64-bit process it is 3*2+8 = 14 bytes: the IDs sit at
            // offsets 0, 2 and 4, and bytes 6 to 13 are zero.
            int pins = verified.Count * wsCount + ipSize;

            IntPtr inputStruct = Marshal.AllocHGlobal(pins);

            if (inputStruct != IntPtr.Zero)
            {
                this.listIPToFree.Add(inputStruct);

                for (int i = 0; i < verified.Count; i++)
                {
                    Marshal.WriteInt16(inputStruct + i * wsCount, (short)verified[i].usNoteID);
                }
                // The trailing zero is written at pins - ipSize, right after the last ID, so the
                // ID list ends with a zero value; with an empty list the buffer is only that zero.
                Marshal.WriteIntPtr(inputStruct + pins - ipSize, IntPtr.Zero);

                if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CONFIGURE_NOTETYPES, inputStruct, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iRetVal);
                }
                else
                {
                    // AvailableCurrencies is rebuilt only when the service accepts the
                    // configuration, so a failed call leaves the previous list in place. Each
                    // currency code is the ASCII text of cCurrencyID with NUL bytes removed; for
                    // example, the bytes E, U, R and NUL become "EUR".
                    this.deviceState.AvailableCurrencies = verified.Select(
                        v => new Currency
                        {
                            CurrencyCode = System.Text.Encoding.ASCII.GetString(v.cCurrencyID).Replace("\0", string.Empty),
                            Denomination = v.ulValues,
                            NoteID = v.usNoteID
                        }).ToArray();
                }

                // The result is freed and the pointer list is released on both the success and
                // failure paths of the command.
                WFS.WFSFreeResult(pResult);
                this.FreePointers();
            }
            else
            {
                // This path throws instead of reporting an event, and the method has no catch, so
                // the caller receives the exception.
                throw new Exception(Resources.BUFFER_ERROR);
            }
        }

        /// <summary>
        /// Closes the cash-in transaction with WFS_CMD_CIM_CASH_IN_END. Its FreePointers call
        /// releases every block gathered since ServiceAcceptCashStart, including the start
        /// structure.
        /// </summary>
        protected void ServiceAcceptCashEnd()
        {
            try
            {
                IntPtr pResult = IntPtr.Zero;
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;

                executingService = hServiceCIM;
                if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_END, IntPtr.Zero, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iRetVal);
                }
                WFS.WFSFreeResult(pResult);
                FreePointers();
            }
            catch (Exception ex)
            {
                usLastError = ERROR_CASHIN_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
            }
        }

        /// <summary>
        /// Starts an asynchronous CDM reset. Only a failure to queue the request is handled here,
        /// by freeing pointers, reporting the error and raising a ResetUnit CommandExecuted event.
        /// After a successful queue the input block stays listed until the completion is handled
        /// elsewhere.
        /// </summary>
        protected void ServiceAsyncResetDeviceCDM()
        {
            try
            {
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;
                // The position structure is all zeros: no item count, a null retract area and
                // output position 0.
                WFSCDM.WFSCDMITEMPOSITION itemNos;
                itemNos.usNumber = 0;
                itemNos.lpRetractArea = IntPtr.Zero;
                itemNos.fwOutputPosition = 0;
                IntPtr inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMITEMPOSITION)));
                Marshal.StructureToPtr(itemNos, inputStruct, true);

                this.listIPToFree.Add(inputStruct);

                executingService = hServiceCDM;

                // The request ID is written into executingRequest and the completion is sent to
                // wndHandle. The input block must stay allocated until then, which is why it is
                // freed only on failure.
                if ((iRetVal = WFS.WFSAsyncExecute(hServiceCDM, (int)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RESET, inputStruct, durationTimeout, this.wndHandle, ref this.executingRequest)) != (int)WFS.WFS_SUCCESS)
                {
                    FreePointers();
                    NotifyError("CDM", iRetVal);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)this.usLastError, true));
                }
            }
            catch (Exception ex)
            {
                // An exception also raises a ResetUnit CommandExecuted event carrying
                // ERROR_RESET_EXCEPTION, so a listener waiting for the reset to finish still gets
                // an event when no request was queued.
                FreePointers();
                this.usLastError = ERROR_RESET_EXCEPTION;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)this.usLastError, true));
            }
        }

        /// <summary>
        /// Does the same as the CDM variant above, but sends WFS_CMD_CIM_RESET on hServiceCIM with
        /// the CIM position structure.
        /// </summary>
        protected void ServiceAsyncResetDeviceCIM()
        {
            try
            {
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;
                WFSCIM.WFSCIMITEMPOSITION itemNos;
                itemNos.usNumber = 0;
                itemNos.lpRetractArea = IntPtr.Zero;
                itemNos.fwOutputPosition = 0;
                IntPtr inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMITEMPOSITION)));
                Marshal.StructureToPtr(itemNos, inputStruct, true);

                this.listIPToFree.Add(inputStruct);

                executingService = hServiceCIM;

                if ((iRetVal = WFS.WFSAsyncExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_RESET, inputStruct, durationTimeout, this.wndHandle, ref this.executingRequest)) != (int)WFS.WFS_SUCCESS)
                {
                    FreePointers();
                    NotifyError("CIM", iRetVal);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)this.usLastError, true));
                }
            }
            catch (Exception ex)
            {
                FreePointers();
                this.usLastError = ERROR_RESET_EXCEPTION;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ResetUnit, (uint)this.usLastError, true));
            }
        }

        /// <summary>
        /// Synchronous CDM reset: it waits up to 60000 ms with an all-zero position structure, then
        /// frees the result and the pointer list on both paths. Unlike the asynchronous form, it
        /// raises no CommandExecuted event.
        /// </summary>
        protected void ServiceResetDeviceCDM()
        {
            try
            {
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;
                IntPtr pResult = IntPtr.Zero;
                WFSCDM.WFSCDMITEMPOSITION itemNos;

                itemNos.usNumber = 0;
                itemNos.lpRetractArea = IntPtr.Zero;
                itemNos.fwOutputPosition = 0;


                IntPtr inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMITEMPOSITION)));
                Marshal.StructureToPtr(itemNos, inputStruct, true);

                this.listIPToFree.Add(inputStruct);

                executingService = hServiceCDM;

                if ((iRetVal = WFS.WFSExecute(hServiceCDM, (int)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RESET, inputStruct, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CDM", iRetVal);
                }
                WFS.WFSFreeResult(pResult);
                FreePointers();
            }
            catch (Exception ex)
            {
                FreePointers();
                this.usLastError = ERROR_RESET_EXCEPTION;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
            }
        }

        /// <summary>
        /// Synchronous CIM reset, the counterpart of ServiceResetDeviceCDM, using hServiceCIM and
        /// WFS_CMD_CIM_RESET.
        /// </summary>
        protected void ServiceResetDeviceCIM()
        {
            try
            {
                int iRetVal = (int)WFS.WFS_SUCCESS;
                uint durationTimeout = 60 * 1000;
                IntPtr pResult = IntPtr.Zero;
                WFSCIM.WFSCIMITEMPOSITION itemNos;
                itemNos.usNumber = 0;
                itemNos.lpRetractArea = IntPtr.Zero;
                itemNos.fwOutputPosition = 0;
                IntPtr inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMITEMPOSITION)));
                Marshal.StructureToPtr(itemNos, inputStruct, true);

                this.listIPToFree.Add(inputStruct);

                executingService = hServiceCIM;

                if ((iRetVal = WFS.WFSExecute(hServiceCIM, (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_RESET, inputStruct, durationTimeout, ref pResult)) != (int)WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", iRetVal);
                }
                WFS.WFSFreeResult(pResult);
                FreePointers();
            }
            catch (Exception ex)
            {
                FreePointers();
                this.usLastError = ERROR_RESET_EXCEPTION;
                this.strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
            }
        }

        /// <summary>
        /// Begins emptying cash units with an asynchronous WFS_CMD_CIM_START_EXCHANGE and starts a
        /// new listIPToFree. The completion result is what ServiceAsyncEmptyUnitEnd later receives
        /// as ipResult.
        /// </summary>
        protected void ServiceAsyncEmptyUnitStart(bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            this.listIPToFree = new List<IntPtr>();
            WFSCIM.WFSCIMSTARTEX startStruct = new WFSCIM.WFSCIMSTARTEX();
            int iRetVal = (int)WFS.WFS_SUCCESS;
            // The timeout is 60 * 1000 * 10 = 600000 ms, ten times the limit used by the other
            // commands.
            uint durationTimeout = 60 * 1000 * 10;

            // The exchange type is one of two fixed values, chosen by blPurge; the teller, count,
            // unit list and output fields below are all zero.
            startStruct.fwExchangeType = (UInt16)(blPurge ? 4096 : 4);

            startStruct.usTellerID = 0;
            startStruct.usCount = 0;
            startStruct.lpusCUNumList = 0;
            startStruct.lpOutput = 0;

            IntPtr inputStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(startStruct, inputStruct, true);
            this.listIPToFree.Add(inputStruct);

            executingService = hServiceCIM;

            // If queuing fails, the start block is freed and an EmptyUnit CommandExecuted event
            // reports usLastError. Otherwise the block stays listed until the exchange completes.
            if ((iRetVal = WFS.WFSAsyncExecute(hServiceCIM,
                (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_START_EXCHANGE,
                inputStruct, durationTimeout,
                wndHandle,
                ref executingRequest)) != (int)WFS.WFS_SUCCESS)
            {
                FreePointers();
                NotifyError("CIM", iRetVal);
                InvokeCommandExecutedEvent(
                    new CommandExecutedEventArgs(
                        CommandType.EmptyUnit, (uint)this.usLastError, true));
            }
        }

        /// <summary>
        /// Builds the WFS_CMD_CIM_END_EXCHANGE input from the START_EXCHANGE result, with each
        /// physical unit's count replaced by the number of notes to keep. Every string, pointer
        /// array and nested structure is copied into new unmanaged memory, because ipResult is
        /// freed before the end command is sent.
        /// </summary>
        protected void ServiceAsyncEmptyUnitEnd(
            List<KeyValuePair<CashUnitPosition, uint>> notesToKeep,
            IntPtr ipResult)
        {
            WFSCIM.WFSCIMCASHINFO pCashInfo;
            WFSCIM.WFSCIMCASHINFO cashInfo;

            IntPtr ipCashInList = IntPtr.Zero;
            IntPtr inputStruct = IntPtr.Zero;

            int iRetVal = (int)WFS.WFS_SUCCESS;
            // A timeout of 0 is passed unchanged to WFSAsyncExecute for the end command.
            uint durationTimeout = 0;

            try
            {
                // When ipResult is zero nothing is built, inputStruct stays zero and the error
                // branch further down runs.
                if (ipResult != IntPtr.Zero)
                {
                    // Pointer to CIMINFO
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFS.WFSRESULT));
                    pCashInfo = (WFSCIM.WFSCIMCASHINFO)Marshal.PtrToStructure(wfsResult.lpBuffer, typeof(WFSCIM.WFSCIMCASHINFO));
                    // cashInfo is a copy whose lppCashIn is later redirected to the new pointer
                    // array, while usCount keeps the service's value.
                    cashInfo = pCashInfo;

                    //Pointer to CashIN[]
                    if (pCashInfo.usCount > 0)
                    {
                        // One pointer slot is allocated per cash unit; with a count of 0 no array
                        // is allocated and the loop below does not run.
                        ipCashInList = Marshal.AllocHGlobal(pCashInfo.usCount * Marshal.SizeOf(typeof(IntPtr)));
                        this.listIPToFree.Add(ipCashInList);
                    }
                    
                    int inCountPointerPosition = 0;
                    // inCountPointerPosition is the slot index in ipCashInList for the unit being
                    // copied, and numNotes adds up that unit's kept notes across its physical
                    // units.
                    var inCashInArray = Utilities.PtrToArray<WFSCIM.WFSCIMCASHIN>(cashInfo.usCount, cashInfo.lppCashIn);

                    foreach (WFSCIM.WFSCIMCASHIN wfsCashIn in inCashInArray)
                    {
                        WFSCIM.WFSCIMCASHIN outputWfsCashIn = wfsCashIn;

                        // The number of notes to keep inside the cassette
                        uint numNotes = 0;

                        //Setting of lpNoteNumberList element
                        WFSCIM.WFSCIMNOTENUMBERLIST wfsNoteNumberList 
                            = (WFSCIM.WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(
                                wfsCashIn.lpNoteNumberList, typeof(WFSCIM.WFSCIMNOTENUMBERLIST));

                        WFSCIM.WFSCIMNOTENUMBERLIST outputNoteNumberList;
                        outputNoteNumberList = new WFSCIM.WFSCIMNOTENUMBERLIST();

                        // The note-number list is copied unchanged: a new array of pointers, each
                        // pointing to a fresh copy of one WFSCIMNOTENUMBER read through the
                        // service's lppNoteNumber array.
                        IntPtr ipNoteNumbersList
                            = Marshal.AllocHGlobal(wfsNoteNumberList.usNumOfNoteNumbers
                            * Marshal.SizeOf(typeof(IntPtr)));
                        this.listIPToFree.Add(ipNoteNumbersList);

                        for (int inWSNoteNumPosition = 0;
                            inWSNoteNumPosition < wfsNoteNumberList.usNumOfNoteNumbers;
                            inWSNoteNumPosition++)
                        {
                            // Element i of the source pointer array is read at lppNoteNumber + i *
                            // pointer size and then dereferenced to get the structure.
                            WFSCIM.WFSCIMNOTENUMBER wfsNoteNumber =
                                (WFSCIM.WFSCIMNOTENUMBER)Marshal.PtrToStructure(
                                    Marshal.ReadIntPtr((IntPtr)wfsNoteNumberList.lppNoteNumber
                                    + (inWSNoteNumPosition
                                    * Marshal.SizeOf(typeof(IntPtr)))),
                                    typeof(WFSCIM.WFSCIMNOTENUMBER));
                            IntPtr pNoteNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMNOTENUMBER)));
                            this.listIPToFree.Add(pNoteNumber);
                            Marshal.StructureToPtr(wfsNoteNumber, pNoteNumber, true);
                            Marshal.WriteIntPtr(ipNoteNumbersList
                                + (inWSNoteNumPosition * Marshal.SizeOf(typeof(IntPtr))), pNoteNumber);
                        }

                        outputNoteNumberList.usNumOfNoteNumbers = wfsNoteNumberList.usNumOfNoteNumbers;
                        outputNoteNumberList.lppNoteNumber = ipNoteNumbersList;

                        //now it's ready to write this new lpNoteNumberList data
                        // first we must allocate a pointer to write on it
                        IntPtr ipNoteNumberList
                            = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMNOTENUMBERLIST)));
                        this.listIPToFree.Add(ipNoteNumberList);
                        Marshal.StructureToPtr(outputNoteNumberList, ipNoteNumberList, false);

                        //Setting lppPhysical array (lppPhysical in depth 1)
                        WFSCIM.WFSCIMPHCU[] wfsPhysicalCUArray
                            = Utilities.PtrToArray<WFSCIM.WFSCIMPHCU>(wfsCashIn.usNumPhysicalCUs, wfsCashIn.lppPhysical);

                        IntPtr phCUPointersArray
                            = Marshal.AllocHGlobal(wfsPhysicalCUArray.Length * Marshal.SizeOf(typeof(IntPtr)));
                        this.listIPToFree.Add(phCUPointersArray);

                        int phCUPointersArrayPosition = 0;

                        foreach (WFSCIM.WFSCIMPHCU wfsPhCU in wfsPhysicalCUArray)
                        {
                            WFSCIM.WFSCIMPHCU phCU = wfsPhCU;
                            // notesToKeep entries are matched by comparing the CashUnitPosition
                            // key's ToString with this position name. The first match wins. With
                            // no match, the default pair gives a Value of 0, so that physical unit
                            // is written with ulCount 0.
                            string position = Marshal.PtrToStringAnsi(wfsPhCU.lpPhysicalPositionName);

                            // Select the number of notes to keep in this position.
                            var notes = notesToKeep.FirstOrDefault(n => n.Key.ToString().Equals(position));

                            // Update the number of notes inside the cassette.
                            numNotes += notes.Value;

                            // Both strings are copied into new ANSI buffers so that phCU no longer
                            // points into the result memory freed later.
                            IntPtr phyPosName = Marshal.StringToHGlobalAnsi(position);
                            this.listIPToFree.Add(phyPosName);
                            phCU.lpPhysicalPositionName = phyPosName;

                            IntPtr phLpzExtra = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(wfsPhCU.lpszExtra));
                            this.listIPToFree.Add(phLpzExtra);
                            phCU.lpszExtra = phLpzExtra;
                            phCU.ulCount = notes.Value; // Write the number of notes to keep.

                            // For example, a unit with two physical positions kept at 100 and 0
                            // ends up with physical counts 100 and 0 and a unit ulCount of 100.
                            IntPtr ipPhCU = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMPHCU)));
                            this.listIPToFree.Add(ipPhCU);
                            Marshal.StructureToPtr(phCU, ipPhCU, true);
                            Marshal.WriteIntPtr(phCUPointersArray
                                + (phCUPointersArrayPosition * Marshal.SizeOf(typeof(IntPtr))), ipPhCU);
                            phCUPointersArrayPosition++;
                        }
                        // The unit name and extra string are copied for the same reason as the
                        // physical-unit strings, so the unit structure refers only to memory in
                        // listIPToFree.
                        IntPtr cassName = 
                            Marshal.StringToHGlobalAnsi(
                                Marshal.PtrToStringAnsi(wfsCashIn.lpszCashUnitName));
                        this.listIPToFree.Add(cassName);
                        outputWfsCashIn.lpszCashUnitName = cassName;
                        IntPtr inLpzExtra
                            = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(wfsCashIn.lpszExtra));
                        this.listIPToFree.Add(inLpzExtra);
                        outputWfsCashIn.lpszExtra = inLpzExtra;
                        outputWfsCashIn.lpNoteNumberList = ipNoteNumberList;
                        outputWfsCashIn.lppPhysical = phCUPointersArray;

                        // Write the number of notes to keep.
                        outputWfsCashIn.ulCount = numNotes;

                        // Each copied unit is written to its own block, and its address goes into
                        // slot inCountPointerPosition of ipCashInList.
                        IntPtr inCashInStruct
                            = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMCASHIN)));
                        this.listIPToFree.Add(inCashInStruct);
                        Marshal.StructureToPtr(outputWfsCashIn, inCashInStruct, true);
                        Marshal.WriteIntPtr(ipCashInList
                            + (inCountPointerPosition * Marshal.SizeOf(typeof(IntPtr))), inCashInStruct);

                        inCountPointerPosition++;
                    }

                    // The top-level structure now points only at the copies, so the rest of the
                    // data can be released.
                    cashInfo.lppCashIn = ipCashInList;
                    inputStruct
                        = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIM.WFSCIMCASHINFO)));
                    this.listIPToFree.Add(inputStruct);
                    Marshal.StructureToPtr(cashInfo, inputStruct, true);
                }

                // The service result is freed only after everything it points to has been copied.
                if (ipResult != IntPtr.Zero)
                {
                    WFS.WFSFreeResult(ipResult);
                }

                // The end command is sent asynchronously. On a queuing failure the copies are
                // freed and an EmptyUnit CommandExecuted event is raised; on success they stay
                // listed until completion.
                if (inputStruct != IntPtr.Zero)
                {
                    executingService = hServiceCIM;
                    if ((iRetVal = WFS.WFSAsyncExecute(hServiceCIM,
                        (int)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_END_EXCHANGE,
                        inputStruct, durationTimeout,
                        wndHandle,
                        ref executingRequest)) != (int)WFS.WFS_SUCCESS)
                    {
                        FreePointers();
                        NotifyError("CIM", iRetVal);
                        InvokeCommandExecutedEvent(
                            new CommandExecutedEventArgs(
                                CommandType.EmptyUnit, (uint)this.usLastError, true));
                    }
                }
                else
                {
                    // Reached when ipResult was zero: it reports ERROR_EMPTY_UNIT_EXCEPTION and
                    // raises EmptyUnit CommandExecuted, and strLastError keeps whatever value it
                    // already held.
                    FreePointers();
                    this.usLastError = ERROR_EMPTY_UNIT_EXCEPTION;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
                    InvokeCommandExecutedEvent(
                        new CommandExecutedEventArgs(
                            CommandType.EmptyUnit, (uint)this.usLastError, true));
                }
            }
            catch (Exception ex)
            {
                // Any failure while copying or sending frees every block gathered so far and
                // reports ERROR_EMPTY_UNIT_EXCEPTION through both an ErrorOccurred and an
                // EmptyUnit CommandExecuted event.
                FreePointers();
                usLastError = ERROR_EMPTY_UNIT_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)this.usLastError, strLastError));
                InvokeCommandExecutedEvent(
                    new CommandExecutedEventArgs(
                        CommandType.EmptyUnit, (uint)this.usLastError, true));
            }
        }
    }
}
