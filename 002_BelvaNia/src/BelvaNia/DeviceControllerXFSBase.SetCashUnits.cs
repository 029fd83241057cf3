/*
 * Turns the device's managed cash units into the native cash-in structures the XFS CIM service
 * expects, and sends them as asynchronous requests. It also starts a CDM exchange. The end method
 * groups the enabled units into logical units and allocates one unmanaged block per structure.
 * Each block is recorded in listIPToFree, and the blocks are released through FreePointers only
 * when a request fails to submit. The start method creates a new listIPToFree. The end method only
 * appends to that list, so it needs a list already created, for example by the start method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using WFSImplementation;

using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;
using System.Data;

namespace BelvaNia
{
    abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        protected void ServiceAsyncSetCIMCashUnitsEnd(CashUnit[] availableUnits)
        {
            // Records every physical unit already placed in a logical unit, so that later members
            // of the same group do not build a second logical unit.
            List<CashUnit> unitsUpdated = new List<CashUnit>();
            // Holds one unmanaged WFSCIMCASHIN block per logical unit, in build order; these later
            // become the native pointer array.
            List<IntPtr> listPPCashInUnits = new List<IntPtr>();
            WFSImplementation.WFSCIM.WFSCIMCASHINFO wfsCashInfo;
            WFSImplementation.WFSCIM.WFSCIMCASHIN wfsCashIn;
            WFSImplementation.WFSCIM.WFSCIMPHCU wfsCashPhysical;

            int nRetCode = 0;
            // The XFS timeout is in milliseconds, so 60000 means 60 seconds.
            UInt32 dwTimeOut = 60000;

            IntPtr pCashInInfo = IntPtr.Zero;


            IntPtr ppCashCUs = IntPtr.Zero;

            IntPtr pCashCU = IntPtr.Zero;
            IntPtr ppPhysical = IntPtr.Zero;
            IntPtr pPhyscial = IntPtr.Zero;

            

            try
            {
                // Units whose Mode is None are left out of both the logical and the physical
                // lists.
                List<CashUnit> cashUnits = availableUnits.Where(a => a.Mode != CashUnitMode.None).ToList();

                UInt16 currencyCounter = 0;
                foreach (CashUnit cashUnit in cashUnits)
                {
                    // Groups are formed by equal currency code or equal denomination, so each unit
                    // joins exactly one group. The first unit in list order leads its group and
                    // supplies its InitialCount, currency, denomination and types.
                    if (!unitsUpdated.Contains(cashUnit))
                    {
                        wfsCashIn = new WFSCIMCASHIN();

                        //check settings for physical cash units, only add the cash units that mach a bill type (currency)
                        List<CashUnit> physicalUnits;
                        // With the setting at 0, cassettes EUR 10, EUR 20 and USD 5 give two
                        // logical units: EUR with two physical units and USD with one. Otherwise
                        // they are grouped by Denomination alone, so EUR 10 and USD 10 would share
                        // one logical unit.
                        if (((dynamic)pelverexSettings).OneLogicalPerPhysical == 0)
                            physicalUnits = cashUnits.Where(cu => cu.Currency.CurrencyCode == cashUnit.Currency.CurrencyCode).ToList();
                        else
                            physicalUnits = cashUnits.Where(cu => cu.Currency.Denomination == cashUnit.Currency.Denomination).ToList();

                        // get positions for cd entry
                        List<CashUnitPosition> sameLogicalUnitPositions = physicalUnits.Select(a => a.Position).ToList();

                        IntPtr pPPBankNotesList = IntPtr.Zero;
                        WFSCIMNOTENUMBERLIST wfsBankNotesIndex = new WFSCIMNOTENUMBERLIST();

                        WFSCIMNOTETYPE[] notes;
                        // Selects note types in this order: those matching the unit's currency
                        // code, then those matching any entry in Currencies, and otherwise every
                        // known bank note.
                        if (!string.IsNullOrWhiteSpace(cashUnit.Currency.CurrencyCode))
                            notes = bankNotes.Where(a => Encoding.ASCII.GetString(a.cCurrencyID) == cashUnit.Currency.CurrencyCode).ToList().ToArray();
                        else
                            if (cashUnit.Currencies != null && cashUnit.Currencies.Length > 0)
                                notes = bankNotes.Where(a => cashUnit.Currencies.Any(c => c.CurrencyCode == Encoding.ASCII.GetString(a.cCurrencyID))).ToList().ToArray();
                            else
                                notes = bankNotes.ToList().ToArray();



                        // With no matching note types, lpNoteNumberList stays IntPtr.Zero.
                        if (notes.Length > 0)
                        {
                            // Collects the per-note counts that cuNoteIDs holds for the positions
                            // of this group's physical units.
                            WFSCIMNOTENUMBER[] avalNoteIndexes = cuNoteIDs.Where(a => sameLogicalUnitPositions.Contains(a.Key)).SelectMany(a => a.Value).ToArray();
                            UInt32 availIndex = (UInt32)avalNoteIndexes.Sum(a => a.ulCount);
                            UInt32 totalUnitsLen = (UInt32)physicalUnits.Select(a => (float)a.Count).Sum();
                            // This is a native array of pointers with one slot per note type, and
                            // each slot points to its own WFSCIMNOTENUMBER block.
                            IntPtr PPNoteID = Marshal.AllocHGlobal(notes.Length * Marshal.SizeOf(typeof(IntPtr)));
                            listIPToFree.Add(PPNoteID);
                            for (int k = 0; k < notes.Length; k++)
                            {
                                WFSCIMNOTENUMBER t = new WFSCIMNOTENUMBER();
                                IntPtr PNoteID = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIMNOTENUMBER)));
                                listIPToFree.Add(PNoteID);

                                t.usNoteID = notes[k].usNoteID;
                                // Per-note counts are copied only when they agree with the unit
                                // totals. For example, Counts 30 and 20 (50 in total) against note
                                // counts that also add up to 50 are copied, but a note total of 48
                                // sets every ulCount to 0.
                                if (totalUnitsLen == availIndex)
                                    t.ulCount = (UInt32)avalNoteIndexes.Where(a => a.usNoteID == notes[k].usNoteID).Sum(a => a.ulCount);
                                else
                                    t.ulCount = 0;

                                Marshal.StructureToPtr(t, PNoteID, true);
                                Marshal.WriteIntPtr(PPNoteID + (k * Marshal.SizeOf(typeof(IntPtr))), PNoteID);
                            }

                            wfsBankNotesIndex.lppNoteNumber = PPNoteID;
                            wfsBankNotesIndex.usNumOfNoteNumbers = (UInt16)notes.Length;

                            pPPBankNotesList = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIMNOTENUMBERLIST)));
                            listIPToFree.Add(pPPBankNotesList);
                            Marshal.StructureToPtr(wfsBankNotesIndex, pPPBankNotesList, false);

                        }

                        wfsCashIn.lpNoteNumberList = pPPBankNotesList;
                        // Counter fields add up the group's physical units, but ulInitialCount is
                        // taken from the leading unit only.
                        wfsCashIn.ulCashInCount = (UInt32)physicalUnits.Select(a => (float)a.CashInCount).Sum();
                        wfsCashIn.ulDispensedCount = (UInt32)physicalUnits.Select(a => (float)a.DispensedCount).Sum();
                        wfsCashIn.ulInitialCount = cashUnit.InitialCount;
                        // The minimum is the highest low limit and the maximum is the total
                        // capacity. For example, low limits 10 and 20 with maxima 2000 and 2000
                        // give ulMinimum 20 and ulMaximum 4000.
                        wfsCashIn.ulMinimum = (UInt32)physicalUnits.Select(a => (float)a.LowLimitCount).Max();
                        wfsCashIn.ulMaximum = (UInt32)physicalUnits.Select(a => (float)a.MaximumCount).Sum();
                        wfsCashIn.ulPresentedCount = (UInt32)physicalUnits.Select(a => (float)a.PresentedCount).Sum();
                        wfsCashIn.ulRejectCount = (UInt32)physicalUnits.Select(a => (float)a.RejectCount).Sum();
                        wfsCashIn.ulRetractedCount = (UInt32)physicalUnits.Select(a => (float)a.RetractedCount).Sum();
                        wfsCashIn.bAppLock = Convert.ToInt32(false);
                        // The logical unit gets an all-zero five-byte ID. Only the physical units
                        // carry real IDs.
                        wfsCashIn.cUnitID = new byte[5];
                        // A missing currency code is sent as three ASCII spaces.
                        wfsCashIn.cCurrencyID = string.IsNullOrEmpty(cashUnit.Currency.CurrencyCode) ? new byte[] { (byte)' ', (byte)' ', (byte)' ' } : Encoding.ASCII.GetBytes(cashUnit.Currency.CurrencyCode);
                        // Logical units are numbered from 1 in build order.
                        wfsCashIn.usNumber = (ushort)(currencyCounter + 1);
                        wfsCashIn.ulValues = (UInt32)cashUnit.Currency.Denomination;
                        wfsCashIn.ulCount = (UInt32)physicalUnits.Select(a => (float)a.Count).Sum();
                        wfsCashIn.usStatus = (ushort)WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUOK;
                        wfsCashIn.lpszExtra = IntPtr.Zero;
                        wfsCashIn.lpszCashUnitName = IntPtr.Zero;
                        wfsCashIn.usNumPhysicalCUs = (UInt16)physicalUnits.Count;

                        // Fills fwItemType and fwType in place from the leading unit.
                        DetermineCIMTypes(cashUnit, ref wfsCashIn.fwItemType, ref wfsCashIn.fwType);


                        // This is a native array of pointers to the WFSCIMPHCU blocks, sized to
                        // the group's physical unit count.
                        ppPhysical = Marshal.AllocHGlobal(physicalUnits.Count * Marshal.SizeOf(typeof(IntPtr)));
                        listIPToFree.Add(ppPhysical);
                        Int32 physSeqNo = 0;
                        foreach (CashUnit physicalUnit in physicalUnits)
                        {
                            wfsCashPhysical = new WFSImplementation.WFSCIM.WFSCIMPHCU();

                            wfsCashPhysical.ulCashInCount = physicalUnit.CashInCount;
                            wfsCashPhysical.bHardwareSensors = physicalUnit.HardwareSensors;
                            wfsCashPhysical.ulDispensedCount = physicalUnit.DispensedCount;
                            wfsCashPhysical.ulInitialCount = physicalUnit.InitialCount;
                            wfsCashPhysical.ulMaximum = physicalUnit.MaximumCount;
                            byte[] UnitID2 = new byte[5];
                            // Copies the ASCII unit ID into a five-byte buffer. A shorter ID
                            // leaves the remaining bytes at zero.
                            System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(physicalUnit.UnitID), 0, UnitID2, 0, physicalUnit.UnitID.Length);
                            IntPtr lpPhysicalPositionName;
                            CashUnitPosition up = physicalUnit.Position;
                            // The position's enum name is sent as an unmanaged ANSI string, which
                            // is tracked for freeing like every other block.
                            lpPhysicalPositionName = Marshal.StringToHGlobalAnsi(up.ToString());
                            listIPToFree.Add(lpPhysicalPositionName);
                            wfsCashPhysical.lpPhysicalPositionName = lpPhysicalPositionName;
                            wfsCashPhysical.ulCount = physicalUnit.Count;
                            wfsCashPhysical.usPStatus = 0;
                            wfsCashPhysical.lpszExtra = IntPtr.Zero;
                            wfsCashPhysical.cUnitID = UnitID2;

                            pPhyscial = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIMPHCU)));
                            Marshal.StructureToPtr(wfsCashPhysical, pPhyscial, false);
                            listIPToFree.Add(pPhyscial);
                            // Stores each physical block pointer in the next slot of ppPhysical,
                            // in physicalUnits order.
                            Marshal.WriteIntPtr(ppPhysical + (physSeqNo * Marshal.SizeOf(typeof(IntPtr))), pPhyscial);
                            physSeqNo++;

                            unitsUpdated.Add(physicalUnit);
                        }


                        wfsCashIn.lppPhysical = ppPhysical;
                        ppCashCUs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHIN)));//this one should be only AllocHGlobal according to documentation
                        Marshal.StructureToPtr(wfsCashIn, ppCashCUs, false);
                        listIPToFree.Add(ppCashCUs);

                        // Only the address is kept here. The block itself stays alive in
                        // listIPToFree until the native service has used it.
                        listPPCashInUnits.Add(ppCashCUs);
                        currencyCounter++;
                    }
                }

                // With no logical units, pCashInInfo stays IntPtr.Zero and usCount becomes 0.
                if (listPPCashInUnits.Count > 0)
                {
                    pCashInInfo = Marshal.AllocHGlobal(listPPCashInUnits.Count * Marshal.SizeOf(typeof(IntPtr)));
                    listIPToFree.Add(pCashInInfo);
                    // The counter is reused as the slot index for the top-level pointer array.
                    currencyCounter = 0;
                    foreach (IntPtr pp in listPPCashInUnits)
                    {
                        //this pp should be hglobal allocated above previously
                        Marshal.WriteIntPtr(pCashInInfo + (currencyCounter * Marshal.SizeOf(typeof(IntPtr))), pp);
                        currencyCounter++;
                    }
                }

                wfsCashInfo = new WFSImplementation.WFSCIM.WFSCIMCASHINFO();
                wfsCashInfo.lppCashIn = pCashInInfo;
                wfsCashInfo.usCount = (UInt16)listPPCashInUnits.Count;


                pCashCU = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCIMCASHINFO)));
                Marshal.StructureToPtr(wfsCashInfo, pCashCU, true);
                listIPToFree.Add(pCashCU);

                // The start of the marshalled WFSCIMCASHINFO must be non-zero before the request
                // is sent. Otherwise the blocks are freed and a failure is reported.
                if (pCashCU != IntPtr.Zero
                    && Marshal.ReadIntPtr(pCashCU) != IntPtr.Zero)
                {
                    executingService = hServiceCIM;
                    // The request completes later through the window handle, and the native
                    // service reads these buffers at that point. For this reason they are freed
                    // here only when submission fails.
                    if ((nRetCode = WFS.WFSAsyncExecute(hServiceCIM, 1311, pCashCU, dwTimeOut, wndHandle, ref executingRequest)) != WFS.WFS_SUCCESS)
                    {
                        FreePointers();
                        NotifyError("CIM", nRetCode);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
                    }
                }
                else
                {
                    FreePointers();
                    // Sets the error code and reports it through both events, then cancels the
                    // last command.
                    usLastError = 1048;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
                    CancelLastCommand();
                }

            }
            catch (Exception ex)
            {
                // Any exception is reported as code 1029 with the exception message, through both
                // the error event and the command-completed event.
                usLastError = 1029;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
            }
        }

        protected void ServiceAsyncSetCDMCashUnitsStart()
        {
            // Starts a new list of unmanaged blocks. The following set-cash-units end step adds
            // its allocations to this list.
            listIPToFree = new List<IntPtr>();

            WFSCDMSTARTEX startEx = new WFSCDMSTARTEX();
            int nRetCode = 0;
            UInt32 dwTimeOut = 60000;

            startEx.fwExchangeType = 1;
            startEx.usTellerID = 0;//not currently used
            // Sends a count of 0 with a null unit-number list, so no individual cash unit numbers
            // are given.
            startEx.usCount = 0;
            startEx.lpusCUNumList = IntPtr.Zero;

            IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSCDMSTARTEX)));
            Marshal.StructureToPtr(startEx, intPtr, true);
            listIPToFree.Add(intPtr);

            // executingService records which service handle the pending asynchronous request
            // belongs to.
            executingService = hServiceCDM;
            if ((nRetCode = WFS.WFSAsyncExecute(hServiceCDM, 311, intPtr, dwTimeOut, wndHandle, ref executingRequest)) != WFS.WFS_SUCCESS)
            {
                // On a failed submission the start block is released at once and completion is
                // reported as failed, using the code set by NotifyError.
                FreePointers();
                NotifyError("CDM", nRetCode);
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetDeviceCashUnits, usLastError, true));
            }
        }
    }
}
