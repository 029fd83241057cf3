#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;
using System.Reflection;

#endregion Using directives

namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase :
        DeviceControllerBase
    {

        #region Protected services

        /// <summary>
        ///<para> Prepare to refil unit service in async mode (start) for XFS 3.0</para>
        ///<para>Start</para>
        ///</summary>
        protected void ServiceAsyncRefillUnitStart(List<KeyValuePair<CashUnitPosition, uint>> refillFrom)
        {
            listIPToFree = new List<IntPtr>();
            int iResult = 0;
            uint dwTimeOut = 600000;
            int i = 0;
            IntPtr ipWFSResult = IntPtr.Zero;
            WFSImplementation.WFS.WFSRESULT WFSResult = new WFSImplementation.WFS.WFSRESULT();
            List<uint> lCashUnitNumber = new List<uint>();

            //Check for existing cash units with this position name

            iResult = WFSImplementation.WFS.WFSGetInfo(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_CASH_UNIT_INFO, IntPtr.Zero, dwTimeOut, ref ipWFSResult);
            if (ipWFSResult != IntPtr.Zero) { WFSResult = (WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipWFSResult, typeof(WFSImplementation.WFS.WFSRESULT)); }

            if (iResult == 0 && WFSResult.hResult == 0)
            {
                WFSImplementation.WFSCDM.WFSCDMCUINFO caCashUnits = (WFSImplementation.WFSCDM.WFSCDMCUINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(WFSResult.lpBuffer, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));
                foreach (WFSImplementation.WFSCDM.WFSCDMCASHUNIT cu in Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(caCashUnits.usCount, caCashUnits.lppList))
                {
                    foreach (WFSImplementation.WFSCDM.WFSCDMPHCU phCu in Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(cu.usNumPhysicalCUs, cu.lppPhysical))
                    {
                        CashUnitPosition position;
                        if (Enum.TryParse(Marshal.PtrToStringAnsi(phCu.lpPhysicalPositionName), out position))
                        {
                            if (refillFrom.Where(r => r.Key == position).Count() > 0)
                            {
                                lCashUnitNumber.Add(cu.usNumber);
                            }
                        }
                    }
                }
            }

            //refill cash units after execute the XFS command
            if (lCashUnitNumber.Count > 0)
            {
                WFSImplementation.WFSCDM.WFSCDMSTARTEX StartEx = new WFSImplementation.WFSCDM.WFSCDMSTARTEX();
                IntPtr ip = IntPtr.Zero;

                IntPtr ipCashUnits = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.UInt16)) * lCashUnitNumber.Count);
                listIPToFree.Add(ipCashUnits);
                if (ipCashUnits != IntPtr.Zero)
                {
                    foreach (uint cu in lCashUnitNumber)
                    {
                        Marshal.WriteInt16(ipCashUnits + i * Marshal.SizeOf(typeof(System.UInt16)), Convert.ToChar(cu));
                        i++;
                    }
                    StartEx.fwExchangeType = 2;
                    StartEx.usTellerID = 0;
                    StartEx.usCount = (UInt16)lCashUnitNumber.Count;
                    StartEx.lpusCUNumList = ipCashUnits;
                    ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMSTARTEX)));
                    listIPToFree.Add(ip);
                    Marshal.StructureToPtr(StartEx, ip, true);
                    //Invoque service
                    if (ip != IntPtr.Zero && Marshal.ReadIntPtr(ip) != IntPtr.Zero)
                    {
                        this.executingService = hServiceCDM;
                        if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, 311, ip, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
                        {
                            FreePointers();
                            NotifyError("CDM", iResult);
                            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                            return;
                        }
                    }
                    else
                    {
                        this.usLastError = 1051;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0));
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                    }
                }
            }
            else
            {
                if (iResult != 0 || WFSResult.hResult != 0)
                    NotifyError("CDM", iResult != 0 ? iResult : WFSResult.hResult);
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }

        /// <summary>
        ///<para> Prepare to refil unit service in async mode (end) for XFS 3.0</para>
        ///<para>End</para>
        ///</summary>
        protected void ServiceAsyncRefillUnitEnd(List<KeyValuePair<CashUnitPosition, uint>> refillFrom, IntPtr ipResult)
        {
            try
            {
                var iResult = 0;
                uint dwTimeOut = 0;
                var iWFSCDMCUINFOLen = Marshal.SizeOf(typeof(IntPtr));
                var iWFSCDMCASHUNITLen = Marshal.SizeOf(typeof(IntPtr));
                if (ipResult != IntPtr.Zero)
                {
                    var WFSCDMCUINFO = (WFSImplementation.WFSCDM.WFSCDMCUINFO)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)((WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT))).lpBuffer, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));
                    if (WFSCDMCUINFO.usCount > 0)
                    {
                        //Creates an empty array to store the structures
                        var ipWFSCDMCOUNTS = Marshal.AllocHGlobal(WFSCDMCUINFO.usCount * iWFSCDMCUINFOLen);
                        listIPToFree.Add(ipWFSCDMCOUNTS);
                        var aOut = Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(WFSCDMCUINFO.usCount, WFSCDMCUINFO.lppList);
                        for (var i = 0; i < aOut.Length; i++)
                        {
                            uint refilledValueUnit = 0;
                            //Creates the structures... (1 for cash unit, 1 for cash unit list, n for cash unit counter and n for istributions)
                            //First level
                            var WFSCDMCASHUNIT = new WFSImplementation.WFSCDM.WFSCDMCASHUNIT
                            {
                                bAppLock = aOut[i].bAppLock,
                                cCurrencyID = aOut[i].cCurrencyID,
                                cUnitID = aOut[i].cUnitID,
                                ulDispensedCount = aOut[i].ulDispensedCount,
                                ulInitialCount = aOut[i].ulInitialCount,
                                ulMaximum = aOut[i].ulMaximum,
                                ulMinimum = aOut[i].ulMinimum,
                                ulPresentedCount = aOut[i].ulPresentedCount,
                                ulRejectCount = aOut[i].ulRejectCount,
                                ulRetractedCount = aOut[i].ulRetractedCount,
                                ulValues = aOut[i].ulValues,
                                usNumber = aOut[i].usNumber,
                                usNumPhysicalCUs = aOut[i].usNumPhysicalCUs,
                                usType = aOut[i].usType
                            };

                            //Second level
                            var ipWFSCDMPHCUS = Marshal.AllocHGlobal(WFSCDMCASHUNIT.usNumPhysicalCUs * iWFSCDMCASHUNITLen);
                            listIPToFree.Add(ipWFSCDMPHCUS);
                            var phcus = Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(aOut[i].usNumPhysicalCUs, aOut[i].lppPhysical);
                            for (int k = 0; k < aOut[i].usNumPhysicalCUs; k++)
                            {
                                WFSImplementation.WFSCDM.WFSCDMPHCU phcu = new WFSImplementation.WFSCDM.WFSCDMPHCU
                                {
                                    bHardwareSensor = phcus[k].bHardwareSensor,
                                    cUnitID = phcus[k].cUnitID,
                                    ulDispensedCount = phcus[k].ulDispensedCount,
                                    ulInitialCount = phcus[k].ulInitialCount,
                                    ulMaximum = phcus[k].ulMaximum,
                                    ulPresentedCount = phcus[k].ulPresentedCount,
                                    ulRejectCount = phcus[k].ulRejectCount,
                                    ulRetractedCount = phcus[k].ulRetractedCount,
                                    ulCount = phcus[k].ulCount
                                };

                                string position = Marshal.PtrToStringAnsi(phcus[k].lpPhysicalPositionName);
                                IntPtr ipPhPosition = Marshal.StringToHGlobalAnsi(position);
                                listIPToFree.Add(ipPhPosition);
                                phcu.lpPhysicalPositionName = ipPhPosition;

                                if (refillFrom != null)
                                {
                                    var refillPosition = refillFrom.FirstOrDefault(r => r.Key.ToString().Equals(position));
                                    if (refillPosition.Key != default(CashUnitPosition))
                                    {
                                        phcu.ulCount = refillPosition.Value;
                                    }
                                }

                                //Create the distribution structure
                                IntPtr ipDist = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMPHCU)));
                                Marshal.StructureToPtr(phcu, ipDist, true);
                                listIPToFree.Add(ipDist);
                                Marshal.WriteIntPtr(ipWFSCDMPHCUS + k * iWFSCDMCASHUNITLen, ipDist);
                                refilledValueUnit += phcu.ulCount;
                            }

                            //Fix the cashunit name
                            var ipCUName = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(aOut[i].lpszCashUnitName));
                            listIPToFree.Add(ipCUName);
                            WFSCDMCASHUNIT.lpszCashUnitName = ipCUName;

                            //Fix the counter
                            WFSCDMCASHUNIT.ulCount = refilledValueUnit;

                            //Fix the distribution pointer
                            WFSCDMCASHUNIT.lppPhysical = ipWFSCDMPHCUS;
                            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMCASHUNIT)));
                            Marshal.StructureToPtr(WFSCDMCASHUNIT, ip, true);
                            listIPToFree.Add(ip);
                            Marshal.WriteIntPtr(ipWFSCDMCOUNTS + i * iWFSCDMCASHUNITLen, ip);
                        }

                        //Fix the counters
                        WFSImplementation.WFSCDM.WFSCDMCUINFO WFSCDMCashUnitsExchange = WFSCDMCUINFO;
                        WFSCDMCashUnitsExchange.lppList = ipWFSCDMCOUNTS;
                        WFSCDMCashUnitsExchange.usCount = WFSCDMCUINFO.usCount;

                        IntPtr ipWFSCDMCashUnitsExchange = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO)));
                        Marshal.StructureToPtr(WFSCDMCashUnitsExchange, ipWFSCDMCashUnitsExchange, true);
                        listIPToFree.Add(ipWFSCDMCashUnitsExchange);


                        WFSImplementation.WFS.WFSFreeResult(ipResult);
                        if (ipWFSCDMCashUnitsExchange != IntPtr.Zero && Marshal.ReadIntPtr(ipWFSCDMCashUnitsExchange) != IntPtr.Zero)
                        {
                            this.executingService = hServiceCDM;
                            if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, 312, ipWFSCDMCashUnitsExchange, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
                            {
                                FreePointers();
                                NotifyError("CDM", iResult);
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                                return;
                            }
                        }
                        else
                        {
                            this.usLastError = 1052;
                        }
                    }
                    else
                    {
                        this.usLastError = 1054;
                    }
                }
                else
                {
                    this.usLastError = 1053;

                }
                if (usLastError != 0)
                {
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                }
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1037;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }



        /// <summary>
        ///<para> Prepare to refil unit service in sync mode (start) for XFS 3.0</para>
        ///</summary>
        protected void ServiceRefillUnit(List<KeyValuePair<CashUnitPosition, uint>> refillFrom)
        {
            listIPToFree = new List<IntPtr>();

            this.executingService = this.hServiceCDM;
            int iWFSCDMCUINFOLen = Marshal.SizeOf(typeof(IntPtr));
            int iWFSCDMCASHUNITLen = Marshal.SizeOf(typeof(IntPtr));
            int iResult = 0;
            uint dwTimeOut = 600000;
            int i = 0;
            IntPtr ipWFSResult = IntPtr.Zero;
            WFSImplementation.WFS.WFSRESULT WFSResult = new WFSImplementation.WFS.WFSRESULT();
            List<uint> lCashUnitNumber = new List<uint>();

            //Check for existing cash units with this position name

            iResult = WFSImplementation.WFS.WFSGetInfo(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_CASH_UNIT_INFO, IntPtr.Zero, dwTimeOut, ref ipWFSResult);
            if (ipWFSResult != IntPtr.Zero) { WFSResult = (WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipWFSResult, typeof(WFSImplementation.WFS.WFSRESULT)); }

            if (iResult == 0 && WFSResult.hResult == 0)
            {
                WFSImplementation.WFSCDM.WFSCDMCUINFO caCashUnits = (WFSImplementation.WFSCDM.WFSCDMCUINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(WFSResult.lpBuffer, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));
                foreach (WFSImplementation.WFSCDM.WFSCDMCASHUNIT cu in Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(caCashUnits.usCount, caCashUnits.lppList))
                {
                    foreach (WFSImplementation.WFSCDM.WFSCDMPHCU phCu in Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(cu.usNumPhysicalCUs, cu.lppPhysical))
                    {
                        CashUnitPosition position;
                        if (Enum.TryParse(Marshal.PtrToStringAnsi(phCu.lpPhysicalPositionName), out position))
                        {
                            if (refillFrom.Where(r => r.Key == position).Count() > 0)
                            {
                                lCashUnitNumber.Add(cu.usNumber);
                            }
                        }
                    }
                }
            }
            WFSImplementation.WFS.WFSFreeResult(ipWFSResult);
            //Refill cash units after execute the XFS command
            if (lCashUnitNumber.Count > 0)
            {
                WFSImplementation.WFSCDM.WFSCDMSTARTEX StartEx = new WFSImplementation.WFSCDM.WFSCDMSTARTEX();
                IntPtr ip = IntPtr.Zero;
                IntPtr ipCashUnits = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt16)) * lCashUnitNumber.Count);
                listIPToFree.Add(ipCashUnits);

                if (ipCashUnits != IntPtr.Zero)
                {
                    foreach (uint cu in lCashUnitNumber)
                    {
                        Marshal.WriteInt16(ipCashUnits + i * Marshal.SizeOf(typeof(UInt16)), Convert.ToChar(cu));
                        i++;
                    }
                    StartEx.fwExchangeType = 2;
                    StartEx.usTellerID = 0;
                    StartEx.usCount = (UInt16)lCashUnitNumber.Count;
                    StartEx.lpusCUNumList = ipCashUnits;
                    ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMSTARTEX)));
                    listIPToFree.Add(ip);
                    Marshal.StructureToPtr(StartEx, ip, true);
                    //Invoque service
                    if (ip != IntPtr.Zero && Marshal.ReadIntPtr(ip) != IntPtr.Zero)
                    {
                        if ((iResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, 311, ip, dwTimeOut, ref ipWFSResult)) == 0)
                        {
                            WFSResult = (WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipWFSResult, typeof(WFSImplementation.WFS.WFSRESULT));
                            WFSImplementation.WFSCDM.WFSCDMCUINFO WFSCDMCUINFO = (WFSImplementation.WFSCDM.WFSCDMCUINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(WFSResult.lpBuffer, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));
                            if (WFSCDMCUINFO.usCount > 0)
                            {
                                //Creates an empty structure to store in memory the counters
                                IntPtr ipWFSCDMCOUNTS = Marshal.AllocHGlobal(WFSCDMCUINFO.usCount * iWFSCDMCUINFOLen);
                                var aOut = Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(WFSCDMCUINFO.usCount, WFSCDMCUINFO.lppList);
                                listIPToFree.Add(ipWFSCDMCOUNTS);
                                for (i = 0; i < aOut.Length; i++)
                                {
                                    uint refilledValueUnit = 0;
                                    //Creates the structures... (1 for cash unit, 1 for cash unit list, n for cash unit counter and n for istributions)
                                    //First level
                                    WFSImplementation.WFSCDM.WFSCDMCASHUNIT WFSCDMCASHUNIT = new WFSImplementation.WFSCDM.WFSCDMCASHUNIT
                                    {
                                        bAppLock = aOut[i].bAppLock,
                                        cCurrencyID = aOut[i].cCurrencyID,
                                        cUnitID = aOut[i].cUnitID,
                                        ulDispensedCount = aOut[i].ulDispensedCount,
                                        ulInitialCount = aOut[i].ulInitialCount,
                                        ulMaximum = aOut[i].ulMaximum,
                                        ulMinimum = aOut[i].ulMinimum,
                                        ulPresentedCount = aOut[i].ulPresentedCount,
                                        ulRejectCount = aOut[i].ulRejectCount,
                                        ulRetractedCount = aOut[i].ulRetractedCount,
                                        ulValues = aOut[i].ulValues,
                                        usNumber = aOut[i].usNumber,
                                        usNumPhysicalCUs = aOut[i].usNumPhysicalCUs,
                                        usType = aOut[i].usType
                                    };

                                    //Second level
                                    IntPtr ipWFSCDMPHCUS = Marshal.AllocHGlobal(WFSCDMCASHUNIT.usNumPhysicalCUs * iWFSCDMCASHUNITLen);
                                    listIPToFree.Add(ipWFSCDMPHCUS);
                                    var phcus = Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(aOut[i].usNumPhysicalCUs, aOut[i].lppPhysical);
                                    for (int k = 0; k < aOut[i].usNumPhysicalCUs; k++)
                                    {
                                        WFSImplementation.WFSCDM.WFSCDMPHCU phcu = new WFSImplementation.WFSCDM.WFSCDMPHCU();
                                        phcu.bHardwareSensor = phcus[k].bHardwareSensor;
                                        phcu.cUnitID = phcus[k].cUnitID;
                                        phcu.ulDispensedCount = phcus[k].ulDispensedCount;
                                        phcu.ulInitialCount = phcus[k].ulInitialCount;
                                        phcu.ulMaximum = phcus[k].ulMaximum;
                                        phcu.ulPresentedCount = phcus[k].ulPresentedCount;
                                        phcu.ulRejectCount = phcus[k].ulRejectCount;
                                        phcu.ulRetractedCount = phcus[k].ulRetractedCount;
                                        phcu.ulCount = phcus[k].ulCount;

                                        string position = Marshal.PtrToStringAnsi(phcus[k].lpPhysicalPositionName);
                                        IntPtr ipPhPosition = Marshal.StringToHGlobalAnsi(position);
                                        listIPToFree.Add(ipPhPosition);
                                        phcu.lpPhysicalPositionName = ipPhPosition;
                                        if (refillFrom != null)
                                        {
                                            var refillPosition = refillFrom.FirstOrDefault(r => r.Key.ToString().Equals(position));
                                            if (refillPosition.Key != default(CashUnitPosition))
                                            {
                                                phcu.ulCount = refillPosition.Value;
                                            }
                                        }

                                        //Create the distribution structure
                                        IntPtr ipDist = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMPHCU)));
                                        Marshal.StructureToPtr(phcu, ipDist, true);
                                        listIPToFree.Add(ipDist);
                                        Marshal.WriteIntPtr(ipWFSCDMPHCUS + k * iWFSCDMCASHUNITLen, ipDist);
                                        refilledValueUnit += phcu.ulCount;
                                    }

                                    //Fix the cashunit name
                                    IntPtr ipCUName = Marshal.StringToHGlobalAnsi(Marshal.PtrToStringAnsi(aOut[i].lpszCashUnitName));
                                    listIPToFree.Add(ipCUName);
                                    WFSCDMCASHUNIT.lpszCashUnitName = ipCUName;

                                    //Fix the counter
                                    WFSCDMCASHUNIT.ulCount = refilledValueUnit;

                                    //Fix the distribution pointer
                                    WFSCDMCASHUNIT.lppPhysical = ipWFSCDMPHCUS;
                                    IntPtr ipCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMCASHUNIT)));
                                    Marshal.StructureToPtr(WFSCDMCASHUNIT, ipCashUnit, true);
                                    listIPToFree.Add(ipCashUnit);
                                    Marshal.WriteIntPtr(ipWFSCDMCOUNTS + i * iWFSCDMCASHUNITLen, ipCashUnit);
                                }

                                //Fix the counters
                                WFSImplementation.WFSCDM.WFSCDMCUINFO WFSCDMCashUnitsExchange = WFSCDMCUINFO;
                                WFSCDMCashUnitsExchange.lppList = ipWFSCDMCOUNTS;
                                WFSCDMCashUnitsExchange.usCount = WFSCDMCUINFO.usCount;

                                IntPtr ipWFSCDMCashUnitsExchange = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO)));
                                Marshal.StructureToPtr(WFSCDMCashUnitsExchange, ipWFSCDMCashUnitsExchange, true);
                                listIPToFree.Add(ipWFSCDMCashUnitsExchange);

                                WFSImplementation.WFS.WFSFreeResult(ipWFSResult);
                                ipWFSResult = IntPtr.Zero;
                                if (ipWFSCDMCashUnitsExchange != IntPtr.Zero && Marshal.ReadIntPtr(ipWFSCDMCashUnitsExchange) != IntPtr.Zero)
                                {
                                    this.executingService = hServiceCDM;
                                    if ((iResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, 312, ipWFSCDMCashUnitsExchange, dwTimeOut, ref ipWFSResult)) != 0)
                                    {
                                        NotifyError("CDM", iResult);
                                    }
                                    WFSImplementation.WFS.WFSFreeResult(ipWFSResult);
                                }
                                else
                                {
                                    this.usLastError = 1052;
                                }
                            }
                            else
                            {
                                this.usLastError = 1054;
                            }
                        }
                        else
                        {
                            NotifyError("CDM", iResult);
                            WFSImplementation.WFS.WFSFreeResult(ipWFSResult);
                        }
                    }
                    else
                    {
                        this.usLastError = 1051;
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0));
                    }
                }
            }
            FreePointers();
        }

        /// <summary>
        ///<para> Prepare to refil unit service in async mode (start) for XFS 3.0 Cash In Module</para>
        ///<para>Start</para>
        ///</summary>
        protected void ServiceAsynRefillUnitStartCIM()
        {
            this.listIPToFree = new List<IntPtr>();
            WFSImplementation.WFSCIM.WFSCIMSTARTEX CIMStartEx = new WFSImplementation.WFSCIM.WFSCIMSTARTEX();
            int iResult = 0;
            uint dwTimeOut = 600000;
            CIMStartEx.fwExchangeType = 8;
            CIMStartEx.usTellerID = 0;
            CIMStartEx.usCount = 0;
            CIMStartEx.lpusCUNumList = 0;
            CIMStartEx.lpOutput = 0;
            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(CIMStartEx, ip, true);
            listIPToFree.Add(ip);

            //Invoque service
            this.executingService = hServiceCIM;
            if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1310, ip, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
            {
                FreePointers();
                NotifyError("CIM", iResult);
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }

        /// <summary>
        ///<para> Prepare to refil unit service in async mode (end) for XFS 3.0 Cash In Module</para>
        ///<para>End</para>
        ///</summary>
        protected void ServiceAsynRefillUnitEndCIM(IntPtr ipResult)
        {
            int iResult = 0;
            uint dwTimeOut = 0;
            try
            {
                if (ipResult != IntPtr.Zero)
                {
                    WFSImplementation.WFS.WFSRESULT WFSResult = (WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipResult, typeof(WFSImplementation.WFS.WFSRESULT));

                    this.executingService = hServiceCIM;
                    if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1311, WFSResult.lpBuffer, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
                    {
                        FreePointers();
                        NotifyError("CIM", iResult);
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                    }
                }
                else
                {
                    FreePointers();
                    this.usLastError = 1050;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usLastError, this.strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
                }
            }
            catch (Exception e)
            {
                FreePointers();
                usLastError = 1037;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }

        /// <summary>
        ///<para> Refil unit service in sync mode for XFS 3.0 Cash In Module</para>
        ///<para>Start</para>
        ///</summary>
        protected void ServiceRefillUnitCIM()
        {
            IntPtr ipWFSResult = IntPtr.Zero;
            this.listIPToFree = new List<IntPtr>();
            WFSImplementation.WFSCIM.WFSCIMSTARTEX CIMStartEx = new WFSImplementation.WFSCIM.WFSCIMSTARTEX();
            int iResult = 0;
            uint dwTimeOut = 600000;
            CIMStartEx.fwExchangeType = 8;
            CIMStartEx.usTellerID = 0;
            CIMStartEx.usCount = 0;
            CIMStartEx.lpusCUNumList = 0;
            CIMStartEx.lpOutput = 0;
            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(CIMStartEx, ip, true);
            listIPToFree.Add(ip);
            this.executingService = hServiceCIM;
            if ((iResult = WFSImplementation.WFS.WFSExecute(hServiceCIM, 1310, ip, dwTimeOut, ref ipWFSResult)) != 0)
            {
                NotifyError("CIM", iResult);
            }
            else
            {
                WFSImplementation.WFS.WFSRESULT WFSResult = (WFSImplementation.WFS.WFSRESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ipWFSResult, typeof(WFSImplementation.WFS.WFSRESULT));
                if ((iResult = WFSImplementation.WFS.WFSExecute(hServiceCIM, 1311, WFSResult.lpBuffer, dwTimeOut, ref ipWFSResult)) != 0)
                {
                    NotifyError("CIM", iResult);
                }
                else
                {
                    WFSImplementation.WFS.WFSFreeResult(ipWFSResult);
                }
            }
            FreePointers();
        }

        /// <summary>
        ///<para> Prepare to refil unit service in async mode (start) for XFS 3.0 Cash In Module with EXT-DD</para>
        ///<para>Start</para>
        ///</summary>
        protected void ServiceAsynRefillUnitStartExtDD()
        {
            this.listIPToFree = new List<IntPtr>();
            WFSImplementation.WFSCIM.WFSCIMEXTDDSTART ExtDDStart = new WFSImplementation.WFSCIM.WFSCIMEXTDDSTART();
            int iResult = 0;
            uint dwTimeOut = 600000;
            ExtDDStart.wAction = 0;

            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTDDSTART)));
            Marshal.StructureToPtr(ExtDDStart, ip, true);
            listIPToFree.Add(ip);

            //Invoque service
            this.executingService = hServiceCIM;
            if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1393, ip, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
            {
                FreePointers();
                NotifyError("CIM", iResult);
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }

        /// <summary>
        ///<para> Refil unit service in async mode with EXT-DD XFS 3.0 Cash In Module</para>
        ///</summary>
        protected void ServiceAsyncRefillExtDD()
        {
            try
            {
                int iResult = 0;
                uint dwTimeOut = 0;

                //Invoque service
                this.executingService = hServiceCIM;
                this.asyncExecution = true;
                if ((iResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, 1394, IntPtr.Zero, dwTimeOut, this.wndHandle, ref executingRequest)) != 0)
                {
                    this.asyncExecution = false;
                    NotifyError("CIM", iResult);
                    ServiceAsynRefillUnitEndExtDD();
                }
            }
            catch (Exception e)
            {
                this.asyncExecution = false;
                this.executingAcceptCash = false;
                usLastError = 1034;
                strLastError = e.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, usLastError, true));
            }
        }
        #endregion Protected services
    }
}
