/*
 * Sends a CDM cash-unit table to an XFS dispenser service in one of two ways: as a synchronous
 * request inside a start-exchange step, or as an asynchronous request. Both methods filter the
 * given units, group them into logical cash units, and marshal each group into an unmanaged
 * WFSCDMCASHUNIT record. Each record points at an array of WFSCDMPHCU physical records, and the
 * records are then wrapped in a WFSCDMCUINFO header. Every unmanaged block is recorded in the
 * shared listIPToFree, which FreePointers releases; the synchronous method starts that list
 * afresh, while the asynchronous one appends to the current list. Errors are reported through
 * NotifyError or the error and command-executed events, and exceptions inside the main try blocks
 * become error 1029.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WFSImplementation;
namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region ServiceCDM
        /// <summary>
        /// Builds the cash-unit table and submits WFS_CMD_CDM_SET_CASH_UNIT_INFO with
        /// WFSAsyncExecute, so the outcome comes back later through wndHandle. After a successful
        /// submit, the unmanaged buffers stay in listIPToFree and are not freed here. Unlike
        /// ServiceSetCDMCashUnits, it sends no START_EXCHANGE and adds model-specific cash boxes to
        /// the table.
        /// </summary>
        protected void ServiceAsyncSetCDMCashUnitsEnd(CashUnit[] availableUnits)
        {
            List<CashUnit> cashUnitsDone = new List<CashUnit>();
            List<IntPtr> listCashUnitPtr = new List<IntPtr>();
            WFSCDM.WFSCDMCUINFO head;
            WFSCDM.WFSCDMCASHUNIT cashUnitRecord;
            WFSCDM.WFSCDMPHCU physicalUnitRecord;
            Int32 intReturn = WFS.WFS_SUCCESS;
            // Timeout in milliseconds for the XFS call, which is 60 seconds.
            uint infTimeOut = 60000;
            IntPtr ipResult = IntPtr.Zero;
            IntPtr ipCDMCUInfo = IntPtr.Zero;
            IntPtr ipCDMCashUnitArr = IntPtr.Zero;
            IntPtr ipCDMCashUnit = IntPtr.Zero;
            IntPtr ipPhysicalUnitArr = IntPtr.Zero;
            IntPtr ipPhysicalUnit = IntPtr.Zero;
            try
            {
                // Keeps dispense or recycle units, plus units at reject, retract, capture or
                // counterfeit positions; units matching neither are left out of the table. The
                // order of this list decides the logical numbers assigned below.
                List<CashUnit> order = availableUnits.Where(r => r.Mode == CashUnitMode.Dispense || r.Mode == CashUnitMode.Recycle || r.Position ==
                        CashUnitPosition.Reject || r.Position == CashUnitPosition.Retract || r.Position == CashUnitPosition.Capture ||
                        r.Position == CashUnitPosition.Counterfeit).ToList();
                // GSR50_SP also lists its CashBox1-3 units and G960_SP its Collection unit; the
                // Contains check keeps a unit already picked by the filter above from being listed
                // twice.
                if (model == SupportedModel.GSR50_SP)
                {
                    foreach (CashUnit unit in availableUnits.Where(a => ((a.Position == CashUnitPosition.CashBox1)
                        || (a.Position == CashUnitPosition.CashBox2) || (a.Position == CashUnitPosition.CashBox3))).ToList())
                        if (order.Contains(unit) == false)
                            order.Add(unit);
                }
                else if (model == SupportedModel.G960_SP)
                {
                    foreach (CashUnit unit in availableUnits.Where(a => (a.Position == CashUnitPosition.Collection)).ToList())
                        if (order.Contains(unit) == false)
                            order.Add(unit);
                }
                // Zero-based count of logical units built so far; the number sent is logicNumber +
                // 1, so the first group is number 1.
                ushort logicNumber = 0;
                foreach (CashUnit info in order)
                {
                    // A unit already placed as a physical member of an earlier group does not
                    // start a new group.
                    if (cashUnitsDone.Contains(info) == false)
                    {
                        // With OneLogicalPerPhysical == 0, units with the same denomination,
                        // currency code and mode form one logical unit. When the leading unit sits
                        // at a reject, retract, capture, counterfeit, cash box or collection
                        // position, only units at that same position join. Otherwise, each group
                        // is just the units sharing the leader's position. Example: two recycle
                        // cassettes of 20 EUR join one group, while a reject unit groups only with
                        // other reject units.
                        List<CashUnit> physicalUnits = pelverexSettings.OneLogicalPerPhysical == 0 ? order.Where(r => r.Currency.Denomination ==
                            info.Currency.Denomination && r.Currency.CurrencyCode.Equals(info.Currency.CurrencyCode) && r.Mode == info.Mode &&
                            (info.Position == CashUnitPosition.Reject || info.Position == CashUnitPosition.Retract || info.Position ==
                            CashUnitPosition.Capture || info.Position == CashUnitPosition.Counterfeit || info.Position == CashUnitPosition.CashBox1
                            || info.Position == CashUnitPosition.CashBox2 || info.Position == CashUnitPosition.CashBox3 || info.Position ==
                            CashUnitPosition.Collection ? r.Position == info.Position : true)).ToList() :
                            order.Where(r => r.Position == info.Position).ToList();
                        cashUnitRecord = new WFSCDM.WFSCDMCASHUNIT();
                        cashUnitRecord.bAppLock = Convert.ToInt32(false);
                        cashUnitRecord.cUnitID = new byte[5];
                        // A null or empty currency code is sent as three spaces; otherwise the
                        // code's ASCII bytes are used as given, with no length check.
                        cashUnitRecord.cCurrencyID = String.IsNullOrEmpty(info.Currency.CurrencyCode) == true ? new byte[3] { 0x20,
                        0x20, 0x20} : Encoding.ASCII.GetBytes(info.Currency.CurrencyCode);
                        cashUnitRecord.usNumber = (ushort)(logicNumber + 1);
                        cashUnitRecord.ulValues = (uint)info.Currency.Denomination;
                        // Totals are taken over the whole group. For counts 100 and 50,
                        // LowLimitCount 10 and 20 and MaximumCount 500 each, ulCount is 150,
                        // ulMinimum is the larger low limit 20, and ulMaximum is 1000. Values pass
                        // through float before being cast back to uint.
                        cashUnitRecord.ulCount = (uint)physicalUnits.Select(r => (float)r.Count).Sum();
                        cashUnitRecord.usStatus = (ushort)0;
                        cashUnitRecord.usNumPhysicalCUs = (ushort)physicalUnits.Count;
                        cashUnitRecord.ulMinimum = (uint)physicalUnits.Select(r => (float)r.LowLimitCount).Max();
                        cashUnitRecord.ulMaximum = (uint)physicalUnits.Select(r => (float)r.MaximumCount).Sum();
                        // DetermineCDMTypes fills usType through the ref argument, using only the
                        // leading unit.
                        DetermineCDMTypes(info, ref cashUnitRecord.usType);
                        // Holds one pointer slot per physical unit; it becomes lppPhysical and is
                        // filled in the loop below at offset j times the pointer size.
                        ipPhysicalUnitArr = Marshal.AllocHGlobal(physicalUnits.Count * Marshal.SizeOf(typeof(IntPtr)));
                        listIPToFree.Add(ipPhysicalUnitArr);
                        int j = 0;
                        foreach (CashUnit physUnit in physicalUnits)
                        {
                            physicalUnitRecord = new WFSCDM.WFSCDMPHCU();
                            physicalUnitRecord.bHardwareSensor = physUnit.HardwareSensors;
                            physicalUnitRecord.ulDispensedCount = physUnit.DispensedCount;
                            physicalUnitRecord.ulInitialCount = physUnit.InitialCount;
                            physicalUnitRecord.ulMaximum = physUnit.MaximumCount;
                            // The unit ID goes into a fixed 5-byte field and is zero-padded when
                            // shorter. A UnitID longer than 5 characters makes BlockCopy throw,
                            // which the catch reports as error 1029.
                            byte[] bUnitId = new byte[5];
                            Buffer.BlockCopy(Encoding.ASCII.GetBytes(physUnit.UnitID), 0, bUnitId, 0, physUnit.UnitID.Length);
                            // The position enum's name is marshalled as an ANSI string for
                            // lpPhysicalPositionName and tracked for freeing.
                            IntPtr ptrPhysicalPositionName = Marshal.StringToHGlobalAnsi(physUnit.Position.ToString());
                            listIPToFree.Add(ptrPhysicalPositionName);
                            physicalUnitRecord.lpPhysicalPositionName = ptrPhysicalPositionName;
                            physicalUnitRecord.ulCount = physUnit.Count;
                            physicalUnitRecord.ulRejectCount = 0;
                            physicalUnitRecord.usPStatus = 0;
                            physicalUnitRecord.cUnitID = bUnitId;
                            // Each physical record is copied into its own block, and that block's
                            // address goes into slot j of the pointer array.
                            ipPhysicalUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMPHCU)));
                            Marshal.StructureToPtr(physicalUnitRecord, ipPhysicalUnit, false);
                            listIPToFree.Add(ipPhysicalUnit);                            
                            Marshal.WriteIntPtr((ipPhysicalUnitArr + (j * Marshal.SizeOf(typeof(IntPtr)))), ipPhysicalUnit);
                            j++;
                            // Marks this member so it will not lead a later group.
                            cashUnitsDone.Add(physUnit);
                        }
                        cashUnitRecord.lppPhysical = ipPhysicalUnitArr;
                        // The logical record is marshalled only after lppPhysical is set, because
                        // StructureToPtr copies the field values as they stand at that moment.
                        ipCDMCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMCASHUNIT)));
                        Marshal.StructureToPtr(cashUnitRecord, ipCDMCashUnit, false);
                        listIPToFree.Add(ipCDMCashUnit);
                        listCashUnitPtr.Add(ipCDMCashUnit);
                        logicNumber++;
                    }
                }
                // With no logical units, the pointer array is never allocated and lppList stays
                // IntPtr.Zero.
                if (listCashUnitPtr.Count > 0)
                {
                    ipCDMCashUnitArr = Marshal.AllocHGlobal(listCashUnitPtr.Count * Marshal.SizeOf(typeof(IntPtr)));
                    listIPToFree.Add(ipCDMCashUnitArr);
                    logicNumber = 0;
                    foreach (IntPtr pcu in listCashUnitPtr)
                    {
                        Marshal.WriteIntPtr((ipCDMCashUnitArr + (logicNumber * Marshal.SizeOf(typeof(IntPtr)))), pcu);
                        logicNumber++;
                    }
                }
                head = new WFSCDM.WFSCDMCUINFO();
                head.lppList = ipCDMCashUnitArr;
                head.usCount = (ushort)listCashUnitPtr.Count;
                ipCDMCUInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMCUINFO)));
                Marshal.StructureToPtr(head, ipCDMCUInfo, true);
                listIPToFree.Add(ipCDMCUInfo);
                // Reads the first pointer-sized value of the marshalled header; when it is zero,
                // the request is not sent and error 1049 is raised instead.
                if (ipCDMCUInfo != IntPtr.Zero && Marshal.ReadIntPtr(ipCDMCUInfo) != IntPtr.Zero)
                {
                    executingService = hServiceCDM;
                    // executingRequest receives the request ID of the asynchronous command. If
                    // submission fails, the buffers are released at once and the command is
                    // reported finished with usLastError.
                    if ((intReturn = WFS.WFSAsyncExecute(hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_SET_CASH_UNIT_INFO, ipCDMCUInfo, infTimeOut,
                            wndHandle, ref executingRequest)) != WFS.WFS_SUCCESS)
                    {
                        FreePointers();
                        NotifyError("CDM", intReturn);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
                    }
                }
                else
                {
                    // Frees the buffers, raises the error event with code 1049 and the current
                    // strLastError, then signals completion and calls CancelLastCommand.
                    FreePointers();
                    usLastError = 1049;//Nullpointer exception
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
                    CancelLastCommand();
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or submitting lands here and is reported as error
                // 1029 with the exception message, followed by the command-executed event.
                usLastError = 1029;//Pelverex internal
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
            }
        }
        /// <summary>
        /// Synchronous variant: opens an exchange with WFS_CMD_CDM_START_EXCHANGE, then builds the
        /// cash-unit table and sends WFS_CMD_CDM_SET_CASH_UNIT_INFO with WFSExecute. The table is
        /// built only if both the call and its WFSRESULT.hResult succeed. This method adds no
        /// model-specific cash boxes, and WFSFreeResult and FreePointers run at the end of each
        /// path that does not throw.
        /// </summary>
        protected void ServiceSetCDMCashUnits(CashUnit[] availableUnits)
        {
            // Starts a new listIPToFree for this call's buffers.
            listIPToFree = new List<IntPtr>();
            listIPToFree = new List<IntPtr>();
            WFSCDM.WFSCDMSTARTEX startArg = new WFSCDM.WFSCDMSTARTEX();
            Int32 intReturn = WFS.WFS_SUCCESS;
            uint infTimeOut = 60000;
            IntPtr ipResult = IntPtr.Zero;
            startArg.fwExchangeType = 1;
            startArg.usTellerID = 0;
            startArg.usCount = 0; // must be 0
            startArg.lpusCUNumList = IntPtr.Zero; // must be NULL!
            IntPtr ipCDMStart = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMSTARTEX)));
            Marshal.StructureToPtr(startArg, ipCDMStart, true);
            listIPToFree.Add(ipCDMStart);
            executingService = hServiceCDM;
            // Blocking call; on success, ipResult points at a WFSRESULT from XFS that must be
            // released with WFSFreeResult.
            intReturn = WFS.WFSExecute(hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_START_EXCHANGE, ipCDMStart, infTimeOut, ref ipResult);
            if (intReturn == WFS.WFS_SUCCESS)
            {
                WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFS.WFSRESULT));
                if (wfsResult.hResult == WFS.WFS_SUCCESS)
                {
                    try
                    {
                        // The start-exchange result is freed right away and ipResult is cleared,
                        // so the same variable can hold the set command's result and be freed once
                        // at the end.
                        WFS.WFSFreeResult(ipResult);
                        ipResult = IntPtr.Zero;
                        List<CashUnit> cashUnitsDone = new List<CashUnit>();
                        List<IntPtr> listCashUnitPtr = new List<IntPtr>();
                        WFSCDM.WFSCDMCUINFO head;
                        WFSCDM.WFSCDMCASHUNIT cashUnitRecord;
                        WFSCDM.WFSCDMPHCU physicalUnitRecord;
                        IntPtr ipCDMCUInfo = IntPtr.Zero;
                        IntPtr ipCDMCashUnitArr = IntPtr.Zero;
                        IntPtr ipCDMCashUnit = IntPtr.Zero;
                        IntPtr ipPhysicalUnitArr = IntPtr.Zero;
                        IntPtr ipPhysicalUnit = IntPtr.Zero;
                        // Uses the same filter as the asynchronous method, with no model-specific
                        // additions.
                        List<CashUnit> order = availableUnits.Where(r => r.Mode == CashUnitMode.Dispense || r.Mode == CashUnitMode.Recycle || r.Position ==
                          CashUnitPosition.Reject || r.Position == CashUnitPosition.Retract || r.Position == CashUnitPosition.Capture ||
                          r.Position == CashUnitPosition.Counterfeit).ToList();
                        ushort logicNumber = 0;
                        foreach (CashUnit info in order)
                        {
                            if (cashUnitsDone.Contains(info) == false)
                            {
                                // Only reject, retract, capture and counterfeit leaders restrict
                                // members to their own position here. Cash box and collection
                                // units therefore group by denomination, currency and mode like
                                // any other unit.
                                List<CashUnit> physicalUnits = pelverexSettings.OneLogicalPerPhysical == 0 ? order.Where(r => r.Currency.Denomination ==
                                  info.Currency.Denomination && r.Currency.CurrencyCode.Equals(info.Currency.CurrencyCode) && r.Mode == info.Mode &&
                                  (info.Position == CashUnitPosition.Reject || info.Position == CashUnitPosition.Retract || info.Position ==
                                  CashUnitPosition.Capture || info.Position == CashUnitPosition.Counterfeit ? r.Position == info.Position : true)).ToList() :
                                  order.Where(r => r.Position == info.Position).ToList();
                                cashUnitRecord = new WFSCDM.WFSCDMCASHUNIT();
                                cashUnitRecord.bAppLock = Convert.ToInt32(false);
                                cashUnitRecord.cUnitID = new byte[5];
                                cashUnitRecord.cCurrencyID = String.IsNullOrEmpty(info.Currency.CurrencyCode) == true ? new byte[3] { 0x20,
                                0x20, 0x20} : Encoding.ASCII.GetBytes(info.Currency.CurrencyCode);
                                cashUnitRecord.usNumber = (ushort)(logicNumber + 1);
                                cashUnitRecord.ulValues = (uint)info.Currency.Denomination;
                                cashUnitRecord.ulCount = (uint)physicalUnits.Select(r => (float)r.Count).Sum();
                                cashUnitRecord.usStatus = (ushort)0;
                                cashUnitRecord.usNumPhysicalCUs = (ushort)physicalUnits.Count;
                                cashUnitRecord.ulMinimum = (uint)physicalUnits.Select(r => (float)r.LowLimitCount).Max();
                                cashUnitRecord.ulMaximum = (uint)physicalUnits.Select(r => (float)r.MaximumCount).Sum();
                                DetermineCDMTypes(info, ref cashUnitRecord.usType);
                                ipPhysicalUnitArr = Marshal.AllocHGlobal(physicalUnits.Count * Marshal.SizeOf(typeof(IntPtr)));
                                listIPToFree.Add(ipPhysicalUnitArr);
                                int j = 0;
                                foreach (CashUnit physUnit in physicalUnits)
                                {
                                    physicalUnitRecord = new WFSCDM.WFSCDMPHCU();
                                    physicalUnitRecord.bHardwareSensor = physUnit.HardwareSensors;
                                    physicalUnitRecord.ulDispensedCount = physUnit.DispensedCount;
                                    physicalUnitRecord.ulInitialCount = physUnit.InitialCount;
                                    physicalUnitRecord.ulMaximum = physUnit.MaximumCount;
                                    byte[] bUnitId = new byte[5];
                                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(physUnit.UnitID), 0, bUnitId, 0, physUnit.UnitID.Length);
                                    IntPtr ptrPhysicalPositionName = Marshal.StringToHGlobalAnsi(physUnit.Position.ToString());
                                    listIPToFree.Add(ptrPhysicalPositionName);
                                    physicalUnitRecord.lpPhysicalPositionName = ptrPhysicalPositionName;
                                    physicalUnitRecord.ulCount = physUnit.Count;
                                    physicalUnitRecord.ulRejectCount = 0;
                                    physicalUnitRecord.usPStatus = 0;
                                    physicalUnitRecord.cUnitID = bUnitId;
                                    ipPhysicalUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMPHCU)));
                                    Marshal.StructureToPtr(physicalUnitRecord, ipPhysicalUnit, false);
                                    listIPToFree.Add(ipPhysicalUnit);                                   
                                    Marshal.WriteIntPtr((ipPhysicalUnitArr + (j * Marshal.SizeOf(typeof(IntPtr)))), ipPhysicalUnit);
                                    j++;
                                    cashUnitsDone.Add(physUnit);
                                }
                                cashUnitRecord.lppPhysical = ipPhysicalUnitArr;
                                ipCDMCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMCASHUNIT)));
                                Marshal.StructureToPtr(cashUnitRecord, ipCDMCashUnit, false);
                                listIPToFree.Add(ipCDMCashUnit);
                                listCashUnitPtr.Add(ipCDMCashUnit);
                                logicNumber++;
                            }
                        }
                        if (listCashUnitPtr.Count > 0)
                        {
                            ipCDMCashUnitArr = Marshal.AllocHGlobal(listCashUnitPtr.Count * Marshal.SizeOf(typeof(IntPtr)));
                            listIPToFree.Add(ipCDMCashUnitArr);
                            logicNumber = 0;
                            foreach (IntPtr pcu in listCashUnitPtr)
                            {
                                Marshal.WriteIntPtr((ipCDMCashUnitArr + (logicNumber * Marshal.SizeOf(typeof(IntPtr)))), pcu);
                                logicNumber++;
                            }
                        }
                        head = new WFSCDM.WFSCDMCUINFO();
                        head.lppList = ipCDMCashUnitArr;
                        head.usCount = (ushort)listCashUnitPtr.Count;
                        ipCDMCUInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDM.WFSCDMCUINFO)));
                        Marshal.StructureToPtr(head, ipCDMCUInfo, true);
                        listIPToFree.Add(ipCDMCUInfo);
                        // Same header check as the asynchronous method: a zero first value skips
                        // the request and reports error 1049.
                        if (ipCDMCUInfo != IntPtr.Zero && Marshal.ReadIntPtr(ipCDMCUInfo) != IntPtr.Zero)
                        {
                            executingService = hServiceCDM;
                            // If the call fails, the buffers are freed and the error is reported.
                            // If it succeeds, the returned WFSRESULT is read and a non-success
                            // hResult is reported. No command-executed event is raised in this
                            // method.
                            if ((intReturn = WFS.WFSExecute(hServiceCDM, (uint)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_SET_CASH_UNIT_INFO, ipCDMCUInfo, infTimeOut, ref ipResult))
                                != WFS.WFS_SUCCESS)
                            {
                                FreePointers();
                                NotifyError("CDM", intReturn);
                            }
                            else
                            {
                                WFS.WFSRESULT setResult = (WFS.WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFS.WFSRESULT));
                                if (setResult.hResult != WFS.WFS_SUCCESS)
                                    NotifyError("CDM", setResult.hResult);
                            }
                        }
                        else
                        {
                            FreePointers();
                            usLastError = 1049;//Nullpointer exception
                            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions while building or sending the table are reported as 1029, and
                        // cleanup still runs after the if chain below.
                        usLastError = 1029;//Pelverex internal
                        strLastError = ex.Message;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    }
                }
                else
                {
                    // The service returned an error for the start exchange, so the table is not
                    // sent.
                    NotifyError("CDM", wfsResult.hResult);
                }
            }
            else
            {
                NotifyError("CDM", intReturn);
            }
            // Frees whichever WFSRESULT ipResult still holds: the set command's result, or the
            // start-exchange one if its hResult failed. Then every tracked buffer is freed.
            WFS.WFSFreeResult(ipResult);
            FreePointers();
        }
        #endregion
    }
}
