/*
 * Moves notes between the cash units of an XFS cash-in device through the CIM service handle
 * hServiceCIM, in three shapes: a start/end exchange that rewrites each unit's count from a list
 * of notes to keep, a move command per model family (G750, G600) driven by a list of
 * position/count pairs, and a two-position move for G960. The list-driven moves and the
 * two-position move each come in a blocking form built on WFSExecute and an asynchronous form
 * built on WFSAsyncExecute. The blocking list forms loop over the whole list, while the
 * asynchronous list forms send one command per call and remove that pair from the caller's list,
 * so the list itself is the queue between calls. Unmanaged buffers passed to the service are kept
 * in the shared listIPToFree until FreePointers runs. Failures go through NotifyError or set
 * usLastError and strLastError and raise ErrorOccurred, and most paths also raise CommandExecuted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WFSImplementation;

namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        /// <summary>
        /// Runs a START_EXCHANGE/END_EXCHANGE pair so the device ends with the counts in
        /// notesToKeep. The cash-in info returned by the start call is deep-copied into buffers
        /// owned here, and each physical unit's ulCount is replaced by its value in notesToKeep.
        /// Each logical unit's ulCount becomes the sum of those values, and the rebuilt info goes
        /// back with the end call. blPurge picks the exchange type.
        /// </summary>
        protected void ServiceEmptyUnit(List<KeyValuePair<CashUnitPosition, uint>> notesToKeep, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {
            // Replaces any earlier list, so the buffers gathered in this run start from empty.
            listIPToFree = new List<IntPtr>();

            Int32 iReturn = 0;
            IntPtr pExecuteData = IntPtr.Zero;
            IntPtr pOutputData = IntPtr.Zero;
            IntPtr pResultData = IntPtr.Zero;
            // Used for both the start and the end call. XFS reads it in milliseconds, so 600000 is
            // ten minutes.
            UInt32 timeout = 600000;
            // blPurge switches the exchange type between 4096 and 4. The value is passed to the
            // service unchanged.
            ushort usExchangeType = (ushort)(blPurge ? 4096 : 4);
            WFSImplementation.WFSCIM.WFSCIMSTARTEX ceStart = new WFSImplementation.WFSCIM.WFSCIMSTARTEX();
            WFSImplementation.WFSCIM.WFSCIMCASHINFO ceCashInfoIn;
            WFSImplementation.WFSCIM.WFSCIMCASHINFO ceCashInfoOut;

            ceStart.fwExchangeType = usExchangeType;
            ceStart.usTellerID = 0;
            ceStart.usCount = 0;
            ceStart.lpusCUNumList = 0;
            ceStart.lpOutput = 0;
            // The start structure must sit in unmanaged memory for the call. It is kept in
            // listIPToFree until FreePointers runs at the end.
            IntPtr pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(ceStart, pBuffer, true);
            listIPToFree.Add(pBuffer);

            executingService = hServiceCIM;
            iReturn = WFS.WFSExecute(hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_START_EXCHANGE, pBuffer, timeout, ref pOutputData);

            //Proceed only if success
            if (pOutputData != IntPtr.Zero)
            {
                // A non-null pOutputData holds a WFSRESULT. lpBuffer is only read as cash-in info
                // when both the call's own return and the result's hResult are success.
                WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pOutputData, typeof(WFS.WFSRESULT));
                if (iReturn == WFS.WFS_SUCCESS && wfsResult.hResult == WFS.WFS_SUCCESS)
                {
                    ceCashInfoIn = (WFSImplementation.WFSCIM.WFSCIMCASHINFO)Marshal.PtrToStructure(wfsResult.lpBuffer, typeof(WFSImplementation.WFSCIM.WFSCIMCASHINFO));
                    // The output starts as a copy of the input so every field but lppCashIn
                    // carries over. lppCashIn is replaced after the loop.
                    ceCashInfoOut = ceCashInfoIn;

                    // One pointer slot per cash-in unit. With usCount 0 nothing is allocated,
                    // pResultData stays IntPtr.Zero and so does the output's lppCashIn.
                    if (ceCashInfoIn.usCount > 0)
                    {
                        pResultData = Marshal.AllocHGlobal(ceCashInfoIn.usCount * Marshal.SizeOf(typeof(IntPtr)));
                        listIPToFree.Add(pResultData);
                    }


                    int inIndex = 0;
                    // Each cash-in unit is rebuilt in memory owned here. The service's result
                    // buffer is released before END_EXCHANGE is sent, so every pointer in the
                    // outgoing structure must point at copies that outlive it.
                    foreach (var pCIn in Utilities.PtrToArray<WFSImplementation.WFSCIM.WFSCIMCASHIN>(ceCashInfoIn.usCount, ceCashInfoIn.lppCashIn))
                    {
                        WFSImplementation.WFSCIM.WFSCIMCASHIN ceCashIn = pCIn;
                        // Running sum of the kept counts over this unit's physical units. It
                        // becomes the unit's own ulCount.
                        uint totalInCU = 0;
                        WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST cEntry = (WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(pCIn.lpNoteNumberList, typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST));

                        WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST cNoteNumberListOut = new WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST();
                        // The note-number list is copied in depth: a new pointer array plus a new
                        // copy of every note-number struct it points at.
                        IntPtr pnArrayIn = Marshal.AllocHGlobal(cEntry.usNumOfNoteNumbers * Marshal.SizeOf(typeof(IntPtr)));
                        listIPToFree.Add(pnArrayIn);

                        for (int index = 0; index < cEntry.usNumOfNoteNumbers; index++)
                        {
                            // Entry index is read from the source pointer array at index times
                            // pointer size. For example, on a 64-bit process entry 2 lies 16 bytes
                            // in.
                            WFSImplementation.WFSCIM.WFSCIMNOTENUMBER nn = (WFSImplementation.WFSCIM.WFSCIMNOTENUMBER)
                            Marshal.PtrToStructure(Marshal.ReadIntPtr(cEntry.lppNoteNumber + (index * Marshal.SizeOf(typeof(IntPtr)))), typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBER));

                            IntPtr pnNNIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBER)));
                            listIPToFree.Add(pnNNIn);
                            Marshal.StructureToPtr(nn, pnNNIn, true);



                            // The copy's address goes into the same slot of the new array, so the
                            // order of note numbers is kept.
                            Marshal.WriteIntPtr(pnArrayIn + index * Marshal.SizeOf(typeof(IntPtr)), pnNNIn);
                        }

                        cNoteNumberListOut.usNumOfNoteNumbers = cEntry.usNumOfNoteNumbers;
                        cNoteNumberListOut.lppNoteNumber = pnArrayIn;
                        IntPtr pNoteNumberListOut = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST)));
                        listIPToFree.Add(pNoteNumberListOut);
                        Marshal.StructureToPtr(cNoteNumberListOut, pNoteNumberListOut, false);

                        // The physical units of this cash-in unit. Each one gets its own copied
                        // node below.
                        WFSImplementation.WFSCIM.WFSCIMPHCU[] PhysicalList = Utilities.PtrToArray<WFSImplementation.WFSCIM.WFSCIMPHCU>(pCIn.usNumPhysicalCUs, pCIn.lppPhysical);

                        IntPtr phListOut = Marshal.AllocHGlobal(PhysicalList.Length * Marshal.SizeOf(typeof(IntPtr)));
                        listIPToFree.Add(phListOut);

                        int phIndex = 0;
                        foreach (var node in PhysicalList)
                        {
                            WFSImplementation.WFSCIM.WFSCIMPHCU currNode = node;

                            string position = Marshal.PtrToStringAnsi(node.lpPhysicalPositionName);
                            // Compares the enum name as text against the device's position name,
                            // ordinal and case-sensitive. With no match, FirstOrDefault returns a
                            // default pair whose Value is 0, so that physical unit is set to keep
                            // nothing. If two entries share a key, only the first counts.
                            var notesToKeepMatch = notesToKeep.FirstOrDefault(n => n.Key.ToString().Equals(position));
                            // Example: two physical units matching entries of 50 and 30 give the
                            // cash-in unit a totalInCU of 80.
                            totalInCU += notesToKeepMatch.Value;

                            // Strings are copied as well, so the node never points into the result
                            // buffer that is freed later.
                            IntPtr lpPhysicalPositionName = Marshal.StringToHGlobalAnsi(position);
                            listIPToFree.Add(lpPhysicalPositionName);
                            currNode.lpPhysicalPositionName = lpPhysicalPositionName;

                            IntPtr lpExtra = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(node.lpszExtra));
                            listIPToFree.Add(lpExtra);
                            currNode.lpszExtra = lpExtra;

                            // The physical count is set to the number to keep, not left at the
                            // device's current count.
                            currNode.ulCount = notesToKeepMatch.Value;

                            IntPtr pNode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMPHCU)));
                            listIPToFree.Add(pNode);

                            // Each node gets its own block, and its address is written into slot
                            // phIndex of the new pointer array.
                            Marshal.StructureToPtr(currNode, pNode, true);
                            Marshal.WriteIntPtr(phListOut + phIndex * Marshal.SizeOf(typeof(IntPtr)), pNode);
                            phIndex++;
                        }

                        // The unit name and extra string are copied for the same reason as the
                        // physical strings.
                        IntPtr lpCashUnitName = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(pCIn.lpszCashUnitName));
                        listIPToFree.Add(lpCashUnitName);
                        ceCashIn.lpszCashUnitName = lpCashUnitName;

                        IntPtr lpCashUnitExtra = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(pCIn.lpszExtra));
                        listIPToFree.Add(lpCashUnitExtra);
                        ceCashIn.lpszExtra = lpCashUnitExtra;
                        // The cash-in copy now points only at memory allocated in this method.
                        ceCashIn.lpNoteNumberList = pNoteNumberListOut;
                        ceCashIn.lppPhysical = phListOut;
                        // The logical count equals the sum of the kept counts of its physical
                        // units.
                        ceCashIn.ulCount = totalInCU;

                        IntPtr pceCashIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHIN)));
                        listIPToFree.Add(pceCashIn);

                        Marshal.StructureToPtr(ceCashIn, pceCashIn, true);
                        // inIndex advances in step with the enumeration, so the output order
                        // matches the order the service returned.
                        Marshal.WriteIntPtr(pResultData + inIndex * Marshal.SizeOf(typeof(IntPtr)), pceCashIn);
                        inIndex++;
                    }

                    ceCashInfoOut.lppCashIn = pResultData;

                    pExecuteData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHINFO)));
                    listIPToFree.Add(pExecuteData);

                    Marshal.StructureToPtr(ceCashInfoOut, pExecuteData, true);
                    // The start result is released only after everything it held has been copied.
                    // pOutputData is reset so the end call can fill it and the final free below
                    // does not reach the same buffer twice.
                    WFSImplementation.WFS.WFSFreeResult(pOutputData);
                    pOutputData = IntPtr.Zero;
                    if (pExecuteData != IntPtr.Zero)
                    {
                        // END_EXCHANGE sends the rebuilt counts with the same timeout. An error
                        // return is reported through NotifyError, and its output is freed below.
                        iReturn = WFSImplementation.WFS.WFSExecute(hServiceCIM, (uint)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_END_EXCHANGE,
                                                   pExecuteData, (uint)timeout,
                                                   ref pOutputData);
                        if (iReturn != WFS.WFS_SUCCESS)
                        {
                            NotifyError("CIM", iReturn);
                        }
                    }

                }
                else
                {
                    // The start call or its result failed. No end call is made.
                    NotifyError("CIM", iReturn);
                }

            }
            else
            {
                // The start call returned no result buffer at all.
                NotifyError("CIM", iReturn);
            }

            // Frees the end-exchange result, or whatever pOutputData holds on the failure paths.
            WFSImplementation.WFS.WFSFreeResult(pOutputData);

            // Runs on every path of this method, after all service calls are done.
            FreePointers();
        }

        /// <summary>
        /// Asynchronous G750 move. Takes the first pair of notesToMove, removes it from the
        /// caller's list and queues one move command, so each call consumes one pair. Completion
        /// comes back as a message to wndHandle under executingRequest. A null or empty list ends
        /// the sequence by raising CommandExecuted. Pairs with no usable source are skipped by
        /// calling this method again at once.
        /// </summary>
        protected void ServiceAsyncCassetteMoveG750(List<KeyValuePair<CashUnitPosition, uint>> notesToMove, CommandType cmd = CommandType.EmptyUnit, CashUnitPosition posDest = CashUnitPosition.None)
        {
            WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750 moveIn;
            IntPtr pMoveIn = IntPtr.Zero;
            Int32 iReturn = 0;
            // In XFS a timeout of 0 means wait without a limit.
            uint timeout = 0;


            try
            {
                if (notesToMove != null && notesToMove.Count > 0)
                {
                    // Only the head pair is handled per call.
                    KeyValuePair<CashUnitPosition, uint> kvp = notesToMove[0];

                    moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750();
                    moveIn.ulCount = kvp.Value;
                    moveIn.bCountMode = 0;

                    // Removed before the switch, so a CassetteA pair inserted below lands at the
                    // head for the next call.
                    notesToMove.RemoveAt(0);

                    // Maps the logical position to device numbers: Cassette1 to Cassette4 are 1 to
                    // 4, Cassette5 to Cassette8 are 7 to 10, and CassetteA is 5. Keys not listed
                    // leave the source at 0.
                    switch (kvp.Key)
                    {
                        case CashUnitPosition.Cassette1:
                            moveIn.usSrcPhysicalPositionName = 1;
                            // Destination 6 is used only for G960_SP running EmptyUnit. Any other
                            // command or model sends to 5. The same rule applies to Cassette1 to
                            // Cassette4.
                            moveIn.usDstPhysicalPositionName = (ushort)(model == SupportedModel.G960_SP ? (cmd == CommandType.EmptyUnit ? 6 : 5) : 5);
                            break;
                        case CashUnitPosition.Cassette2:
                            moveIn.usSrcPhysicalPositionName = 2;
                            moveIn.usDstPhysicalPositionName = (ushort)(model == SupportedModel.G960_SP ? (cmd == CommandType.EmptyUnit ? 6 : 5) : 5);
                            break;
                        case CashUnitPosition.Cassette3:
                            moveIn.usSrcPhysicalPositionName = 3;
                            moveIn.usDstPhysicalPositionName = (ushort)(model == SupportedModel.G960_SP ? (cmd == CommandType.EmptyUnit ? 6 : 5) : 5);
                            break;
                        case CashUnitPosition.Cassette4:
                            moveIn.usSrcPhysicalPositionName = 4;
                            moveIn.usDstPhysicalPositionName = (ushort)(model == SupportedModel.G960_SP ? (cmd == CommandType.EmptyUnit ? 6 : 5) : 5);
                            break;
                        case CashUnitPosition.Cassette5:
                            // Cassette5 to Cassette8 always move to 5. Under EmptyUnit, a
                            // CassetteA pair with the same count is queued at the head. Example:
                            // [(Cassette5,100),(Cassette1,20)] sends 7 to 5 for 100 and leaves
                            // [(CassetteA,100),(Cassette1,20)].
                            moveIn.usSrcPhysicalPositionName = 7;
                            moveIn.usDstPhysicalPositionName = 5;
                            if (cmd == CommandType.EmptyUnit)
                            {
                                notesToMove.Insert(0, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, kvp.Value));
                            }
                            break;
                        case CashUnitPosition.Cassette6:
                            moveIn.usSrcPhysicalPositionName = 8;
                            moveIn.usDstPhysicalPositionName = 5;
                            if (cmd == CommandType.EmptyUnit)
                            {
                                notesToMove.Insert(0, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, kvp.Value));
                            }
                            break;
                        case CashUnitPosition.Cassette7:
                            moveIn.usSrcPhysicalPositionName = 9;
                            moveIn.usDstPhysicalPositionName = 5;
                            if (cmd == CommandType.EmptyUnit)
                            {
                                notesToMove.Insert(0, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, kvp.Value));
                            }
                            break;
                        case CashUnitPosition.Cassette8:
                            moveIn.usSrcPhysicalPositionName = 10;
                            moveIn.usDstPhysicalPositionName = 5;
                            if (cmd == CommandType.EmptyUnit)
                            {
                                notesToMove.Insert(0, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, kvp.Value));
                            }
                            break;
                        case CashUnitPosition.CassetteA:
                            // CassetteA is mapped only on G960_SP. On other models its source
                            // stays 0, and the skip below drops the pair.
                            if (model == SupportedModel.G960_SP)
                            {
                                moveIn.usSrcPhysicalPositionName = 5;
                                // A posDest whose numeric value is 0 sends to 6. Any other posDest
                                // goes through DetermineCashUnitNumber.
                                if ((int)(posDest) == 0)
                                {
                                    moveIn.usDstPhysicalPositionName = 6;
                                }
                                else
                                {
                                    moveIn.usDstPhysicalPositionName = DetermineCashUnitNumber(posDest);
                                }
                            }
                            break;
                    }

                    // Se c'è una source valida, eseguo il comando, altrimenti vado con la seguente
                    if (moveIn.usSrcPhysicalPositionName != 0)
                    {
                        // The buffer must outlive this call, since the request runs after the
                        // method returns. On success nothing is freed here.
                        pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750)));
                        if (pMoveIn != IntPtr.Zero)
                        {
                            listIPToFree.Add(pMoveIn);
                            Marshal.StructureToPtr(moveIn, pMoveIn, true);

                            // Command 1352 is queued with the window handle that receives its
                            // completion. executingRequest receives the request id.
                            iReturn = WFSImplementation.WFS.WFSAsyncExecute(
                                hServiceCIM,
                                1352,
                                pMoveIn,
                                timeout,
                                wndHandle,
                                ref executingRequest);
                            if (iReturn != WFS.WFS_SUCCESS)
                            {
                                FreePointers();
                                NotifyError("CIM", iReturn);
                                // Failure to queue ends the sequence. The remaining pairs stay in
                                // the list, and CommandExecuted reports EmptyUnit with usLastError
                                // whatever cmd was.
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                            }
                        }
                        else
                        {
                            FreePointers();
                            // Allocation returned zero. Error 1050 is raised with the current
                            // strLastError, then completion is raised.
                            usLastError = 1050;
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                        }

                    }
                    else
                    {
                        // Unmapped pair: moves straight on to the next one with posDest reset to
                        // None, so one call can skip several pairs. For example, on a model other
                        // than G960_SP a queued CassetteA pair is dropped this way.
                        ServiceAsyncCassetteMoveG750(notesToMove, cmd, CashUnitPosition.None);
                    }
                }
                else
                {
                    // Nothing is left to move. This is how a drained queue reports completion.
                    FreePointers();
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                }
            }
            catch (Exception e)
            {
                FreePointers();
                // Any exception ends the sequence with error 1036 and the exception message.
                usLastError = 1036;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Blocking G750 move. Walks notesToMove by index and sends each move with WFSExecute,
        /// stopping at the first failure. CommandExecuted is raised once at the end with
        /// executingCommand. Pairs with count 0 go to ServiceCassetteMove2G960 instead of the move
        /// command.
        /// </summary>
        protected void ServiceCassetteMoveG750(List<KeyValuePair<CashUnitPosition, uint>> notesToMove, CommandType cmd = CommandType.EmptyUnit, CashUnitPosition posDest = CashUnitPosition.None)
        {
            WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750 moveIn;
            IntPtr pMoveIn = IntPtr.Zero;
            IntPtr pMoveOut = IntPtr.Zero;
            Int32 iReturn = 0;
            uint timeout = 0;

            try
            {
                if (notesToMove != null)
                {
                    // An index loop rather than foreach, because the body inserts into the list.
                    // Count is read on every pass, so inserted pairs are visited too.
                    for (int i = 0; i < notesToMove.Count; i++)
                    {
                        KeyValuePair<CashUnitPosition, uint> kvp = notesToMove[i];
                        // Se il valore che devo spostare è 0, non devo chiamare il CashUnitMove ma il CashCountMove in quanto
                        // gli scenari sono: dispenser has 0 and we need to move to cash unit e cash unit has 0 and we need to move to dispenser
                        if (kvp.Value == 0)
                        {
                            // A count of 0 becomes a blocking Move2 call with count 0, which
                            // selects count mode 2 there.
                            ServiceCassetteMove2G960(kvp.Key, posDest, 0);
                        }
                        else
                        {
                            moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750();
                            // Default destination: 6 for G960_SP under EmptyUnit, otherwise 5.
                            // Only CassetteA overrides it.
                            moveIn.usDstPhysicalPositionName = (ushort)(model == SupportedModel.G960_SP ? (cmd == CommandType.EmptyUnit ? 6 : 5) : 5);
                            switch (kvp.Key)
                            {
                                case CashUnitPosition.Cassette1:
                                    moveIn.usSrcPhysicalPositionName = 1;
                                    break;
                                case CashUnitPosition.Cassette2:
                                    moveIn.usSrcPhysicalPositionName = 2;
                                    break;
                                case CashUnitPosition.Cassette3:
                                    moveIn.usSrcPhysicalPositionName = 3;
                                    break;
                                case CashUnitPosition.Cassette4:
                                    moveIn.usSrcPhysicalPositionName = 4;
                                    break;
                                case CashUnitPosition.Cassette5:
                                    moveIn.usSrcPhysicalPositionName = 7;
                                    if (cmd == CommandType.EmptyUnit)
                                    {
                                        // Under EmptyUnit a (CassetteA, 0) pair is placed right
                                        // after this one. The next pass takes the count-0 branch
                                        // and moves from 5 to DetermineCashUnitNumber(posDest).
                                        // Example on a model other than G960_SP: [(Cassette6,40)]
                                        // becomes [(Cassette6,40),(CassetteA,0)], sending 8 to 5
                                        // for 40 and then the Move2 from 5.
                                        notesToMove.Insert(i + 1, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, 0));
                                    }
                                    break;
                                case CashUnitPosition.Cassette6:
                                    moveIn.usSrcPhysicalPositionName = 8;
                                    if (cmd == CommandType.EmptyUnit)
                                    {
                                        notesToMove.Insert(i + 1, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, 0));
                                    }
                                    break;
                                case CashUnitPosition.Cassette7:
                                    moveIn.usSrcPhysicalPositionName = 9;
                                    if (cmd == CommandType.EmptyUnit)
                                    {
                                        notesToMove.Insert(i + 1, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, 0));
                                    }
                                    break;
                                case CashUnitPosition.Cassette8:
                                    moveIn.usSrcPhysicalPositionName = 10;
                                    if (cmd == CommandType.EmptyUnit)
                                    {
                                        notesToMove.Insert(i + 1, new KeyValuePair<CashUnitPosition, uint>(CashUnitPosition.CassetteA, 0));
                                    }
                                    break;
                                case CashUnitPosition.CassetteA:
                                    moveIn.usSrcPhysicalPositionName = 5;
                                    // CassetteA with a nonzero count moves from 5 to the unit
                                    // DetermineCashUnitNumber picks for posDest.
                                    moveIn.usDstPhysicalPositionName = DetermineCashUnitNumber(posDest);
                                    break;
                            }

                            // Se c'è una source valida, eseguo il comando, altrimenti vado con la seguente
                            if (moveIn.usSrcPhysicalPositionName != 0)
                            {
                                // Count and mode are filled in only for pairs that will actually
                                // be sent. Pairs with an unmapped key are passed over silently.
                                moveIn.ulCount = kvp.Value;
                                moveIn.bCountMode = 0;

                                pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G750)));
                                if (pMoveIn != IntPtr.Zero)
                                {
                                    listIPToFree.Add(pMoveIn);
                                    Marshal.StructureToPtr(moveIn, pMoveIn, true);

                                    // Blocking call, one per pair. Each buffer stays in
                                    // listIPToFree until the loop ends or fails.
                                    iReturn = WFSImplementation.WFS.WFSExecute(
                                        hServiceCIM,
                                        1352,
                                        pMoveIn,
                                        timeout, ref pMoveOut);
                                    if (iReturn != WFS.WFS_SUCCESS)
                                    {
                                        FreePointers();
                                        NotifyError("CIM", iReturn);
                                        // A failure stops the loop so later pairs are not sent.
                                        // Completion is still raised after the loop.
                                        break;
                                    }
                                }
                                else
                                {
                                    FreePointers();
                                    usLastError = 1050;
                                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                                    // Error 1050 on a zero allocation also stops the loop.
                                    break;
                                }
                            }
                        }
                    }
                }
                // Frees the result held in pMoveOut and raises completion once for the whole list,
                // carrying usLastError.
                WFS.WFSFreeResult(pMoveOut);
                FreePointers();
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1036;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                // The exception path reports 1036 and still raises completion with
                // executingCommand.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Asynchronous G600 move. Uses the same head-of-list queue as the G750 form: one pair is
        /// read and removed per call. Only Cassette1 to Cassette4 are mapped, to 1 to 4, with
        /// destination 5. There is no skip step, so other keys are sent with source 0.
        /// </summary>
        protected void ServiceAsyncCassetteMoveG600(List<KeyValuePair<CashUnitPosition, uint>> notesToMove)
        {
            WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600 moveIn;
            IntPtr pMoveIn = IntPtr.Zero;
            Int32 iReturn = 0;
            uint timeout = 0;


            try
            {
                if (notesToMove != null && notesToMove.Count > 0)
                {
                    KeyValuePair<CashUnitPosition, uint> kvp = notesToMove[0];

                    moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600();
                    moveIn.usDstPhysicalPositionName = 5;
                    switch (kvp.Key)
                    {
                        case CashUnitPosition.Cassette1:
                            moveIn.usSrcPhysicalPositionName = 1;
                            break;
                        case CashUnitPosition.Cassette2:
                            moveIn.usSrcPhysicalPositionName = 2;
                            break;
                        case CashUnitPosition.Cassette3:
                            moveIn.usSrcPhysicalPositionName = 3;
                            break;
                        case CashUnitPosition.Cassette4:
                            moveIn.usSrcPhysicalPositionName = 4;
                            break;
                    }
                    // Count is taken from the pair as is, with no count mode field in this
                    // structure.
                    moveIn.ulCount = kvp.Value;

                    // Removed after reading, so the caller's list shrinks by one per call.
                    notesToMove.RemoveAt(0);

                    pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600)));
                    if (pMoveIn != IntPtr.Zero)
                    {
                        listIPToFree.Add(pMoveIn);
                        Marshal.StructureToPtr(moveIn, pMoveIn, true);

                        // Same command 1352 as the G750 form, but with the G600 structure layout.
                        iReturn = WFSImplementation.WFS.WFSAsyncExecute(
                            hServiceCIM,
                            1352,
                            pMoveIn,
                            timeout,
                            wndHandle,
                            ref executingRequest);
                        if (iReturn != WFS.WFS_SUCCESS)
                        {
                            FreePointers();
                            NotifyError("CIM", iReturn);
                            // Failure to queue reports EmptyUnit completion with usLastError and
                            // leaves the rest of the list untouched.
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                        }
                    }
                    else
                    {
                        FreePointers();
                        usLastError = 1050;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                    }

                }
                else
                {
                    // An empty or null list reports completion, which ends the queued sequence.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
                }
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1036;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Blocking G600 move. Uses foreach because the list is not changed here, and sends each
        /// pair in order, stopping at the first failure. No CommandExecuted is raised; only errors
        /// are reported.
        /// </summary>
        protected void ServiceCassetteMoveG600(List<KeyValuePair<CashUnitPosition, uint>> notesToMove)
        {
            WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600 moveIn;
            IntPtr pMoveIn = IntPtr.Zero;
            IntPtr pMoveOut = IntPtr.Zero;
            Int32 iReturn = 0;
            uint timeout = 0;

            try
            {
                if (notesToMove != null)
                {
                    foreach (KeyValuePair<CashUnitPosition, uint> kvp in notesToMove)
                    {
                        moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600();
                        moveIn.usDstPhysicalPositionName = 5;
                        switch (kvp.Key)
                        {
                            case CashUnitPosition.Cassette1:
                                moveIn.usSrcPhysicalPositionName = 1;
                                break;
                            case CashUnitPosition.Cassette2:
                                moveIn.usSrcPhysicalPositionName = 2;
                                break;
                            case CashUnitPosition.Cassette3:
                                moveIn.usSrcPhysicalPositionName = 3;
                                break;
                            case CashUnitPosition.Cassette4:
                                moveIn.usSrcPhysicalPositionName = 4;
                                break;
                        }
                        moveIn.ulCount = kvp.Value;

                        pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE_G600)));
                        if (pMoveIn != IntPtr.Zero)
                        {
                            listIPToFree.Add(pMoveIn);
                            Marshal.StructureToPtr(moveIn, pMoveIn, true);

                            iReturn = WFSImplementation.WFS.WFSExecute(
                                hServiceCIM,
                                1352,
                                pMoveIn,
                                timeout, ref pMoveOut);
                            // A failed pair ends the loop, and later pairs are not sent.
                            if (iReturn != WFS.WFS_SUCCESS)
                            {
                                FreePointers();
                                NotifyError("CIM", iReturn);
                                break;
                            }
                        }
                        else
                        {
                            FreePointers();
                            usLastError = 1050;
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                            break;
                        }

                    }
                }
                // Frees the result left in pMoveOut, then the input buffers.
                WFS.WFSFreeResult(pMoveOut);
                FreePointers();
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1036;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

        /// <summary>
        /// Asynchronous two-position move, command 1376, for one source/destination pair. The
        /// destination is 5 unless the source is CassetteA, in which case
        /// DetermineCashUnitNumber(posDest) chooses it. Count mode 2 is used when uiCount is 0 or
        /// the source is CassetteA.
        /// </summary>
        protected void ServiceAsyncCassetteMove2G960(CashUnitPosition posSrc, CashUnitPosition posDest, uint uiCount = 0)
        {
            int ret = 0;
            uint timeout = 0;

            try
            {
                ushort usDstCassetteNumber = 5;

                // Same physical numbering as the G750 switch: 1 to 4, CassetteA as 5, and
                // Cassette5 to Cassette8 as 7 to 10.
                Dictionary<CashUnitPosition, int> dicNumbers = new Dictionary<CashUnitPosition, int>
                {
                    { CashUnitPosition.Cassette1, 1 },
                    { CashUnitPosition.Cassette2, 2 },
                    { CashUnitPosition.Cassette3, 3 },
                    { CashUnitPosition.Cassette4, 4 },
                    { CashUnitPosition.CassetteA, 5 },
                    { CashUnitPosition.Cassette5, 7 },
                    { CashUnitPosition.Cassette6, 8 },
                    { CashUnitPosition.Cassette7, 9 },
                    { CashUnitPosition.Cassette8, 10 },
                };

                if (posSrc == CashUnitPosition.CassetteA)
                {
                    usDstCassetteNumber = DetermineCashUnitNumber(posDest);
                }

                // Positions outside the table give source 0, which is sent as is.
                ushort usSrcCassetteNumber = dicNumbers.ContainsKey(posSrc) ? (ushort)dicNumbers[posSrc] : (ushort)0;

                int size = Marshal.SizeOf(typeof(ushort));

                // Example: (Cassette2, any, 30) gives source 2, destination 5, count 30, mode 0.
                // (CassetteA, posDest, 30) gives source 5, destination
                // DetermineCashUnitNumber(posDest), count 30, mode 2.
                WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2 moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2()
                {
                    usSrcPhysicalPositionName = usSrcCassetteNumber,
                    usDstPhysicalPositionName = usDstCassetteNumber,
                    ulCount = uiCount,
                    bCountMode = uiCount == 0 || posSrc == CashUnitPosition.CassetteA ? 2 : 0
                };

                IntPtr pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2)));

                if (pMoveIn != IntPtr.Zero)
                {
                    listIPToFree.Add(pMoveIn);
                    Marshal.StructureToPtr(moveIn, pMoveIn, true);

                    // Queued with wndHandle for its completion. executingRequest receives the
                    // request id.
                    ret = WFS.WFSAsyncExecute(
                        hServiceCIM,
                        1376,
                        pMoveIn,
                        timeout,
                        wndHandle,
                        ref executingRequest);
                    if (ret != WFS.WFS_SUCCESS)
                    {
                        FreePointers();
                        NotifyError("CIM", ret);
                        // On a send failure, completion is reported under executingCommand.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, (uint)usLastError, true));
                    }
                }
                else
                {
                    // Thrown so the catch below reports it as error 1066.
                    throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                }
                // Runs after the call, whether or not the request was queued.
                FreePointers();
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1066;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                // The catch reports CommandType.SelfAudit, while the send-failure path above
                // reports executingCommand.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SelfAudit, (uint)usLastError, true));
            }
        }

        /// <summary>
        /// Blocking form of the two-position move. ServiceCassetteMoveG750 calls it for pairs with
        /// count 0. Unlike the asynchronous form, a CassetteA source does not force count mode 2;
        /// only a count of 0 does. No CommandExecuted is raised here.
        /// </summary>
        protected void ServiceCassetteMove2G960(CashUnitPosition posSrc, CashUnitPosition posDest, uint uiCount = 0)
        {
            IntPtr pMoveOut = IntPtr.Zero;
            int ret = 0;
            uint timeout = 0;

            try
            {
                ushort usDstCassetteNumber = 5;

                Dictionary<CashUnitPosition, int> dicNumbers = new Dictionary<CashUnitPosition, int>
                {
                    { CashUnitPosition.Cassette1, 1 },
                    { CashUnitPosition.Cassette2, 2 },
                    { CashUnitPosition.Cassette3, 3 },
                    { CashUnitPosition.Cassette4, 4 },
                    { CashUnitPosition.CassetteA, 5 },
                    { CashUnitPosition.Cassette5, 7 },
                    { CashUnitPosition.Cassette6, 8 },
                    { CashUnitPosition.Cassette7, 9 },
                    { CashUnitPosition.Cassette8, 10 },
                };

                // The source is looked up before the destination; the order does not matter, since
                // the two do not depend on each other.
                ushort usSrcCassetteNumber = dicNumbers.ContainsKey(posSrc) ? (ushort)dicNumbers[posSrc] : (ushort)0;

                if (posSrc == CashUnitPosition.CassetteA)
                {
                    usDstCassetteNumber = DetermineCashUnitNumber(posDest);
                }

                int size = Marshal.SizeOf(typeof(ushort));

                WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2 moveIn = new WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2()
                {
                    usSrcPhysicalPositionName = usSrcCassetteNumber,
                    usDstPhysicalPositionName = usDstCassetteNumber,
                    ulCount = uiCount,
                    bCountMode = uiCount == 0 ? 2 : 0
                };

                IntPtr pMoveIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTINCCMOVE2)));

                if (pMoveIn != IntPtr.Zero)
                {
                    listIPToFree.Add(pMoveIn);
                    Marshal.StructureToPtr(moveIn, pMoveIn, true);

                    ret = WFS.WFSExecute(
                        hServiceCIM,
                        1376,
                        pMoveIn,
                        timeout, ref pMoveOut);
                    // The error is reported, and the result is freed either way.
                    if (ret != WFS.WFS_SUCCESS)
                    {
                        FreePointers();
                        NotifyError("CIM", ret);
                    }
                    WFS.WFSFreeResult(pMoveOut);
                }
                else
                {
                    throw new Exception(Properties.Resources.ERROR_ALLOC_STRUCT);
                }
                // Input buffers are released after the blocking call has returned.
                FreePointers();
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1066;
                strLastError = e.Message;
                // The exception path sets error 1066 and the message, and raises only
                // ErrorOccurred.
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

    }
}
