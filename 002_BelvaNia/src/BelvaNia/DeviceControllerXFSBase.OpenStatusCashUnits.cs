using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using WFSImplementation;
namespace BelvaNia
{
    /// <summary>
    /// Base class for .NET XFS mapper controllers.
    /// </summary>
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region Log control
        /// <summary>
        /// Archives the controller logs.
        /// </summary>
        /// <param name="strArchiveFileName">Archive file name path.</param>
        /// <param name="strMainControllerLogsPath">Main controller logs path.</param>
        protected override void ArchiveControllerLogs(string strArchiveFileName, string strMainControllerLogsPath)
        {
            try
            {
                if (File.Exists(strArchiveFileName))
                {
                    File.Delete(strArchiveFileName);
                }
                FileStream fileStream = new FileStream(strArchiveFileName, FileMode.Create);
                string strBaseControllerLogsPaths = (pelverexSettings == null ? string.Empty : pelverexSettings.LogFilesPath);
                if (!string.IsNullOrWhiteSpace(strBaseControllerLogsPaths))
                {
                    ZipArchive zipStorer = new ZipArchive(fileStream, ZipArchiveMode.Create);
                    AddFilesToArchive(strBaseControllerLogsPaths, ref zipStorer);
                    if (!string.IsNullOrWhiteSpace(strMainControllerLogsPath) &&
                        !strMainControllerLogsPath.ToUpper().Equals(strBaseControllerLogsPaths.ToUpper()))
                    {
                        AddFilesToArchive(strMainControllerLogsPath, ref zipStorer);
                    }
                    zipStorer.Dispose();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Clears the controller logs.
        /// </summary>
        /// <param name="strMainControllerLogsPath">Main controller logs path.</param>
        /// <param name="strFileBase">File base.</param>
        protected override void ClearControllerLogs(string strMainControllerLogsPath, string strFileBase)
        {
            try
            {
                if (Directory.Exists(strMainControllerLogsPath))
                {
                    foreach (string fileLog in Directory.GetFiles(strMainControllerLogsPath, strFileBase))
                    {
                        try
                        {
                            File.Delete(fileLog);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Calls an asynchronous WFSOpen.
        /// </summary>
        /// <param name="ipAppID">IP Application ID.</param>
        /// <param name="strProviderName">Name of the service provider.</param>
        /// <param name="usService">Handler of the service that was opned.</param>
        /// <param name="strServiceType">Service type opened. "CDM" or "CIM"</param>
        protected void ServiceAsyncOpen(IntPtr ipAppID, string strProviderName, ref ushort usService, string strServiceType)
        {
            try
            {
                WFS.WFSVERSION wfsVersionRequired = new WFS.WFSVERSION();
                WFS.WFSVERSION wfsVersionSrvcProvided = new WFS.WFSVERSION();
                string strAppID = "CTRLLib";
                uint dwTraceLevel = 0u;
                uint dwTimeOut = 60000u;
                IntPtr pStr = Marshal.StringToHGlobalAnsi(strProviderName);
                listIPToFree.Add(pStr);
                IntPtr pStrAppID = Marshal.StringToHGlobalAnsi(strAppID);
                listIPToFree.Add(pStrAppID);
                // Remember the service handler that is being open.
                executingService = usService;
                int hRes = 0;
                // Open it asynchronously.
                if ((hRes = WFS.WFSAsyncOpen(pStr, ipAppID, pStrAppID, dwTraceLevel, dwTimeOut, ref usService,
                    this.wndHandle, 200707u, 
                    ref wfsVersionRequired, ref wfsVersionSrvcProvided, ref executingRequest)) != 0)
                {
                    // Handle the exception free memory and clear pointer.
                    FreePointers();
                    ipAppID = IntPtr.Zero;
                    NotifyError(strServiceType, hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, usLastError, true));
                }
            }
            catch (Exception except)
            {
                FreePointers();
                usLastError = 1025;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WFSAsyncClose.
        /// </summary>
        /// <param name="usService">Handler of the service that was closed.</param>
        /// <param name="strServiceType">Service type opened. "CDM" or "CIM"</param>
        protected void ServiceAsyncClose(ushort usService, string strServiceType)
        {
            try
            {
                int hRes = 0;
                executingService = usService;
                // Close it aysnchronously.
                if ((hRes = WFS.WFSAsyncClose(usService, 
                    this.wndHandle, ref executingRequest)) != 0)
                {
                    NotifyError(strServiceType, hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1026;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WFSOpen.
        /// </summary>
        /// <param name="ipAppID">IP Application ID.</param>
        /// <param name="strProviderName">Name of the service provider.</param>
        /// <param name="usService">Handler of the service that was opned.</param>
        /// <param name="strServiceType">Service type opened. "CDM" or "CIM"</param>
        /// <returns>Error code. If successful returns 0.</returns>
        protected int ServiceOpen(IntPtr ipAppID, string strProviderName, ref ushort usService, string strServiceType)
        {
            int hRes = 0;
            try
            {
                WFS.WFSVERSION wfsVersionRequired = new WFS.WFSVERSION();
                WFS.WFSVERSION wfsVersionSrvcProvided = new WFS.WFSVERSION();
                string strAppID = "CTRLLib";
                uint dwTraceLevel = 0u;
                uint dwTimeOut = 60000u;
                IntPtr pStr = Marshal.StringToHGlobalAnsi(strProviderName);
                listIPToFree.Add(pStr);
                IntPtr pStrAppID = Marshal.StringToHGlobalAnsi(strAppID);
                listIPToFree.Add(pStrAppID);
                // Open it.
                if ((hRes = WFS.WFSOpen(pStr, ipAppID, pStrAppID, dwTraceLevel, dwTimeOut,
                    200707u,
                    ref wfsVersionRequired, ref wfsVersionSrvcProvided, ref usService)) != 0)
                {
                    FreePointers();
                    ipAppID = IntPtr.Zero;
                    NotifyError(strServiceType, hRes);
                }
            }
            catch (Exception except)
            {
                FreePointers();
                usLastError = 1025;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                hRes = usLastError;
            }
            return hRes;
        }

        /// <summary>
        /// Calls WFSAsyncGetInfo to get the status info for the CDM service.
        /// </summary>
        protected void ServiceAsyncGetStatusCDM()
        {
            try
            {
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if (WFS.WFSAsyncGetInfo(hServiceCDM, 301u,
                    IntPtr.Zero, dwTimeOut, 
                   wndHandle, ref executingRequest) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CDM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WFSAsyncGetInfo to get the CDM capabilities.
        /// </summary>
        protected void ServiceAsyncGetCapabilitiesCDM()
        {
            try
            {
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if (WFS.WFSAsyncGetInfo(hServiceCDM, 302u,
                    IntPtr.Zero, dwTimeOut,
                   wndHandle, ref executingRequest) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CDM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WwfSAsyncGetInfo to get the status info for the CIM service.
        /// </summary>
        protected void ServiceAsyncGetStatusCIM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if ((hRes = WFS.WFSAsyncGetInfo(hServiceCIM, 1301u, IntPtr.Zero, dwTimeOut,
                   wndHandle, ref executingRequest)) != 0)
                {
                    NotifyError("CIM", hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WfSAsyncGetInfo to get the capabilities info for the CIM service.
        /// </summary>
        protected void ServiceAsyncGetCapabilitiesCIM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if ((hRes = WFS.WFSAsyncGetInfo(hServiceCIM, 1302u, IntPtr.Zero, 
                    dwTimeOut, wndHandle, ref executingRequest)) != 
                    0)
                {
                    NotifyError("CIM", hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetState, usLastError, true));
            }
        }

        /// <summary>
        /// Calls WFSGetInfo to get the CDM status info.
        /// </summary>
        protected void ServiceGetStatusCDM()
        {
            try
            {
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if (WFS.WFSGetInfo(hServiceCDM, 301u, IntPtr.Zero, dwTimeOut, ref pStatusInfo) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CDM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCDMStatus(wfsResult.lpBuffer, ref deviceState);
                    WFS.WFSFreeResult(pStatusInfo);
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }
        /// <summary>
        /// Calls WFSGetInfo to get the CIM status info.
        /// </summary>
        protected void ServiceGetStatusCIM(CommandType commandType)
        {
            try
            {
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if (WFS.WFSGetInfo(hServiceCIM, 1301u, IntPtr.Zero, dwTimeOut, ref pStatusInfo) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CIM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCIMStatus(wfsResult.lpBuffer, ref deviceState);
                    WFS.WFSFreeResult(pStatusInfo);
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(commandType, usLastError, true));
            }
        }
        /// <summary>
        /// Calls WFSGetInfo to get the CDM sensor/indicator status info.
        /// </summary>
        protected void ServiceGetSensorStatusCDM()
        {
            try
            {
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                byte[] szDoorOpen = new Byte[0];
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if (WFS.WFSGetInfo(hServiceCDM, 301u, IntPtr.Zero, dwTimeOut, ref pStatusInfo) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CDM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCDMSensorStatus(wfsResult.lpBuffer, ref szDoorOpen);
                    WFS.WFSFreeResult(pStatusInfo);
                    wfsIOPortInfo.szIOPort = szDoorOpen;
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

        /// <summary>
        /// Calls WFSGetInfo to get the CDM status anc capabilities.
        /// </summary>
        protected void ServiceGetStatusAndCapsCDM()
        {
            try
            {
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if (WFS.WFSGetInfo(hServiceCDM, 301u, IntPtr.Zero, dwTimeOut, ref pStatusInfo) != 0)
                {
                    FreePointers();
                    GetServiceErrorCode("CDM", dummyTime);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCDMStatus(wfsResult.lpBuffer, ref deviceState);
                    WFS.WFSFreeResult(pStatusInfo);
                    if (WFS.WFSGetInfo(hServiceCDM, 302u, IntPtr.Zero, dwTimeOut, ref pStatusInfo) != 0)
                    {
                        FreePointers();
                        GetServiceErrorCode("CDM", dummyTime);
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    }
                    else
                    {
                        wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                        ExtractCDMCapabilities(wfsResult.lpBuffer, ref deviceState);
                        WFS.WFSFreeResult(pStatusInfo);
                    }
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }
        /// <summary>
        /// Calls WFSGetInfo to get the CIM status anc capabilities.
        /// </summary>
        protected void ServiceGetStatusAndCapsCIM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if ((hRes = WFS.WFSGetInfo(hServiceCIM, 1301u, IntPtr.Zero,
                    dwTimeOut, ref pStatusInfo)) != 0)
                {
                    FreePointers();
                    NotifyError("CIM", hRes);
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCIMStatus(wfsResult.lpBuffer, ref deviceState);
                    WFS.WFSFreeResult(pStatusInfo);
                    if ((hRes = WFS.WFSGetInfo(hServiceCIM, 1302u,
                        IntPtr.Zero, dwTimeOut, ref pStatusInfo)) != 0)
                    {
                        FreePointers();
                        NotifyError("CIM", hRes);
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    }
                    else
                    {
                        wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                        ExtractCIMCapabilities(wfsResult.lpBuffer, ref deviceState);
                        WFS.WFSFreeResult(pStatusInfo);
                    }
                }
            }
            catch (Exception except)
            {
                usLastError = 1027;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }
        /// <summary>
        /// Calls WFSAsyncGetInfo to get the cash units status info for the CDM service.
        /// </summary>
        protected void ServiceAsyncGetCashUnitsCDM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if ((hRes = WFS.WFSAsyncGetInfo(hServiceCDM, 303u, 
                    IntPtr.Zero, dwTimeOut,wndHandle, ref executingRequest)) != 0)
                {
                    NotifyError("CDM", hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1028;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, usLastError, true));
            }
        }
        /// <summary>
        /// Calls WfSAsynGetInfo to get the cash units status info for the CIM service.
        /// </summary>
        protected void ServiceAsyncGetCashUnitsCIM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if ((hRes = WFS.WFSAsyncGetInfo(hServiceCIM, 1303u, IntPtr.Zero, dwTimeOut,
                   wndHandle, ref executingRequest)) != 0)
                {
                    NotifyError("CIM", hRes);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, usLastError, true));
                }
            }
            catch (Exception except)
            {
                usLastError = 1028;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, usLastError, true));
            }
        }
        /// <summary>
        /// Calls WFSGetInfo to get the CDM cash unit status info.
        /// </summary>
        protected void ServiceGetCashUnitsCDM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCDM;
                // Call it.
                if ((hRes = WFS.WFSGetInfo(hServiceCDM, 303u, IntPtr.Zero, dwTimeOut, ref pStatusInfo)) != 0)
                {
                    NotifyError("CDM", hRes);
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCDMCashUnits(wfsResult.lpBuffer, ref cashUnitsGet);
                }
                WFS.WFSFreeResult(pStatusInfo);
            }
            catch (Exception except)
            {
                usLastError = 1028;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }

        /// <summary>
        /// Calls WFSGetInfo to get the CIM cash unit status info.
        /// </summary>
        protected void ServiceGetCashUnitsCIM()
        {
            try
            {
                int hRes = 0;
                uint dwTimeOut = 60000u;
                IntPtr pStatusInfo = IntPtr.Zero;
                // Remeber the service that is being requested.
                executingService = hServiceCIM;
                // Call it.
                if ((hRes = WFS.WFSGetInfo(hServiceCIM, 1303u, IntPtr.Zero, dwTimeOut, ref pStatusInfo)) != 0)
                {
                    NotifyError("CIM", hRes);
                }
                else
                {
                    WFS.WFSRESULT wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pStatusInfo, typeof(WFS.WFSRESULT));
                    ExtractCIMCashUnits(wfsResult.lpBuffer, ref cashUnitsGet);
                }
                WFS.WFSFreeResult(pStatusInfo);
            }
            catch (Exception except)
            {
                usLastError = 1028;
                strLastError = except.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
            }
        }
        #endregion


    }
}
