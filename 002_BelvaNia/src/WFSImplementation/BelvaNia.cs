using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WFSImplementation
{
    internal class WFS
    {
        public const int WFSDDESCRIPTION_LEN = 256;

        public const int WFSDSYSSTATUS_LEN = 256;

        public const uint SERVICE_EVENTS = 1u;
        public const uint USER_EVENTS = 2u;
        public const uint SYSTEM_EVENTS = 4u;
        public const uint EXECUTE_EVENTS = 8u;

        public const int WM_USER = 0x0400;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSALLNOTEDATA
        {
            public ushort usSource;
            public ushort usDestination;
            public ushort usCategory;
            public ushort usOrientation;
            public ushort usDenomination;
            public ushort usBlackListed;
            public ushort usReasonForNoteError;
            public IntPtr ipSN;
            public ushort usSNImageLength;
            public IntPtr ipSNImage;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSAPPDISC
        {
            public IntPtr lpszLogicalName;
            public IntPtr lpszWorkstationName;
            public IntPtr lpszAppID;
        }

        public enum WFSEvents
        {
            WFS_OPEN_COMPLETE = WM_USER + 1,
            WFS_CLOSE_COMPLETE = WM_USER + 2,
            WFS_LOCK_COMPLETE = WM_USER + 3,
            WFS_UNLOCK_COMPLETE = WM_USER + 4,
            WFS_REGISTER_COMPLETE = WM_USER + 5,
            WFS_DEREGISTER_COMPLETE = WM_USER + 6,
            WFS_GETINFO_COMPLETE = WM_USER + 7,
            WFS_EXECUTE_COMPLETE = WM_USER + 8,
            WFS_EXECUTE_EVENT = WM_USER + 20,
            WFS_SERVICE_EVENT = WM_USER + 21,
            WFS_USER_EVENT = WM_USER + 22,
            WFS_SYSTEM_EVENT = WM_USER + 23,
            WFS_TIMER_EVENT = WM_USER + 100
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSFEEDSTOREUNIT
        {
            public ushort usPosition;
            public ushort usFeedCount;
            public ushort usStoreCount;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSLOGFILEINITDATA
        {
            public ushort ECB6mode;
            public ushort wSuspectDestIV;
            public ushort wSuspectDestDP;
            public ushort wSuspectDestUC;
            public ushort wSuspectDestRJ;
            public ushort wSuspectDestMJ;
            public ushort wSuspectDestWC;
            public ushort wDamagedDestDP;
            public ushort wDamagedDestRJ;
            public ushort wDamagedDestMJ;
            public ushort wDamagedDestWC;
            public ushort wDamagedDestIV;
            public ushort wCounterfeitDestIV;
            public ushort wUnRecognizeDestIV;
            public ushort wSuspectDestReplenish;
            public ushort wDamageDestReplenish;
            public ushort wCounterfeitDestReplenish;
            public ushort wUnRecognizeDestReplenish;
            public ushort wRetractCount;
            public ushort wCountDecreaseWay;
            public byte bytVariousMode;
            public byte bytReserve1;
            public ushort wReserve9;
            public ushort wReserve10;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSNOTEDATA
        {
            public ushort usCommand;
            public ushort usOpened;
            public ushort usSASource;
            public ushort usSADestination;
            public Int32 fwEmptyPosition;
            public Int32 hResult;
            public ushort usCount;
            public IntPtr ipAllNoteData;
            public ushort usFeedStoreCount;
            public IntPtr ipFeedStoreUnits;
            public Int32 fwRemainingPosition;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct WFSRESULT
        {
            [FieldOffset(0)]
            public uint RequestID;

            [FieldOffset(4)]
            public ushort hService;

            [FieldOffset(6)]
            public SYSTEMTIME tsTimestamp;

            [FieldOffset(22)]
            public int hResult;

            [FieldOffset(26)]
            public uint dwCommandCode;

            [FieldOffset(26)]
            public UInt32 dwEventID;

            [FieldOffset(30)]
            public IntPtr lpBuffer;
        }

        public int WFS_CDM_GUIDLIGHTS_SIZE = 32;
        public int WFS_CDM_GUIDLIGHTS_MAX = 31;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSSYSEDEVICESTATUS
        {
            public IntPtr lpszPhysicalName;
            public IntPtr lpszWorkstationName;
            public ushort dwStatus;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSSYSEHARDWAREERROR
        {
            public IntPtr lpszLogicalName;
            public IntPtr lpszPhysicalName;
            public IntPtr lpszWorkstationName;
            public IntPtr lpszAppID;
            public int dwAction;
            public int dwSize;
            public IntPtr lpbDescription;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSUNDEVMSG
        {
            public IntPtr lpszLogicalName;
            public IntPtr lpszWorkstationName;
            public IntPtr lpszAppID;
            public int dwSize;
            public IntPtr lpbDescription;
            public int dwMsg;
            public IntPtr lpWFSResult;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSVERSION
        {
            [MarshalAs(UnmanagedType.U2)]
            public ushort wVersion;

            [MarshalAs(UnmanagedType.U2)]
            public ushort wLowVersion;

            [MarshalAs(UnmanagedType.U2)]
            public ushort wHighVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 257, ArraySubType = UnmanagedType.I1)]
            public byte[] szDescription;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 257, ArraySubType = UnmanagedType.I1)]
            public byte[] szSystemStatus;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSVRSNERROR
        {
            public IntPtr lpszLogicalName;
            public IntPtr lpszWorkstationName;
            public IntPtr lpszAppID;
            public int dwSize;
            public IntPtr lpbDescription;
            public IntPtr lpWFSVersion;
        }

        public enum WFS_HW_ERROR_ACTIONS
        {
            WFS_ERR_ACT_NOACTION = 0x00000000,
            WFS_ERR_ACT_RESET = 0x00000001,
            WFS_ERR_ACT_SWERROR = 0x00000002,
            WFS_ERR_ACT_CONFIG = 0x00000004,
            WFS_ERR_ACT_HWCLEAR = 0x00000008,
            WFS_ERR_ACT_HWMAINT = 0x00000010,
            WFS_ERR_ACT_SUSPEND = 0x00000020,
        }

        public const int WFS_SUCCESS = (int)WFS_CALL_ERROR.WFS_SUCCESS;

        public enum WFS_CALL_ERROR
        {
            WFS_SUCCESS = 0,
            WFS_ERR_ALREADY_STARTED = -1,
            WFS_ERR_API_VER_TOO_HIGH = -2,
            WFS_ERR_API_VER_TOO_LOW = -3,
            WFS_ERR_CANCELED = -4,
            WFS_ERR_CFG_INVALID_HKEY = -5,
            WFS_ERR_CFG_INVALID_NAME = -6,
            WFS_ERR_CFG_INVALID_SUBKEY = -7,
            WFS_ERR_CFG_INVALID_VALUE = -8,
            WFS_ERR_CFG_KEY_NOT_EMPTY = -9,
            WFS_ERR_CFG_NAME_TOO_LONG = -10,
            WFS_ERR_CFG_NO_MORE_ITEMS = -11,
            WFS_ERR_CFG_VALUE_TOO_LONG = -12,
            WFS_ERR_DEV_NOT_READY = -13,
            WFS_ERR_HARDWARE_ERROR = -14,
            WFS_ERR_INTERNAL_ERROR = -15,
            WFS_ERR_INVALID_ADDRESS = -16,
            WFS_ERR_INVALID_APP_HANDLE = -17,
            WFS_ERR_INVALID_BUFFER = -18,
            WFS_ERR_INVALID_CATEGORY = -19,
            WFS_ERR_INVALID_COMMAND = -20,
            WFS_ERR_INVALID_EVENT_CLASS = -21,
            WFS_ERR_INVALID_HSERVICE = -22,
            WFS_ERR_INVALID_HPROVIDER = -23,
            WFS_ERR_INVALID_HWND = -24,
            WFS_ERR_INVALID_HWNDREG = -25,
            WFS_ERR_INVALID_POINTER = -26,
            WFS_ERR_INVALID_REQ_ID = -27,
            WFS_ERR_INVALID_RESULT = -28,
            WFS_ERR_INVALID_SERVPROV = -29,
            WFS_ERR_INVALID_TIMER = -30,
            WFS_ERR_INVALID_TRACELEVEL = -31,
            WFS_ERR_LOCKED = -32,
            WFS_ERR_NO_BLOCKING_CALL = -33,
            WFS_ERR_NO_SERVPROV = -34,
            WFS_ERR_NO_SUCH_THREAD = -35,
            WFS_ERR_NO_TIMER = -36,
            WFS_ERR_NOT_LOCKED = -37,
            WFS_ERR_NOT_OK_TO_UNLOAD = -38,
            WFS_ERR_NOT_STARTED = -39,
            WFS_ERR_NOT_REGISTERED = -40,
            WFS_ERR_OP_IN_PROGRESS = -41,
            WFS_ERR_OUT_OF_MEMORY = -42,
            WFS_ERR_SERVICE_NOT_FOUND = -43,
            WFS_ERR_SPI_VER_TOO_HIGH = -44,
            WFS_ERR_SPI_VER_TOO_LOW = -45,
            WFS_ERR_SRVC_VER_TOO_HIGH = -46,
            WFS_ERR_SRVC_VER_TOO_LOW = -47,
            WFS_ERR_TIMEOUT = -48,
            WFS_ERR_UNSUPP_CATEGORY = -49,
            WFS_ERR_UNSUPP_COMMAND = -50,
            WFS_ERR_VERSION_ERROR_IN_SRVC = -51,
            WFS_ERR_INVALID_DATA = -52,
            WFS_ERR_SOFTWARE_ERROR = -53,
            WFS_ERR_CONNECTION_LOST = -54,
            WFS_ERR_USER_ERROR = -55,
            WFS_ERR_UNSUPP_DATA = -56
        }

        public enum WFS_DEVICE_STATE
        {
            WFS_STAT_DEVONLINE = 0,
            WFS_STAT_DEVOFFLINE = 1,
            WFS_STAT_DEVPOWEROFF = 2,
            WFS_STAT_DEVNODEVICE = 3,
            WFS_STAT_DEVHWERROR = 4,
            WFS_STAT_DEVUSERERROR = 5,
            WFS_STAT_DEVBUSY = 6,
            WFS_STAT_DEVFRAUDATTEMPT = 7,
            WFS_STAT_DEVPOTENTIALFRAUD = 8
        }

        public enum WFS_SYSTEM_EVENT_TYPES
        {
            WFS_SYSE_UNDELIVERABLE_MSG = 0x0001,
            WFS_SYSE_HARDWARE_ERROR = 0x0002,
            WFS_SYSE_VERSION_ERROR = 0x0003,
            WFS_SYSE_DEVICE_STATUS = 0x0004,
            WFS_SYSE_APP_DISCONNECT = 0x0005,
            WFS_SYSE_SOFTWARE_ERROR = 0x0006,
            WFS_SYSE_USER_ERROR = 0x0007,
            WFS_SYSE_LOCK_REQUESTED = 0x0008,
            WFS_SYSE_FRAUD_ATTEMPT = 0x0009,
        }

        [DllImport("msxfs.dll", EntryPoint = "WFSStartUp", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSStartUp(UInt32 dwVersionsRequired, ref WFSVERSION lpWFSVersion);

        [DllImport("msxfs.dll", EntryPoint = "WFSCreateAppHandle", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSCreateAppHandle(ref IntPtr lphApp);

        [DllImport("msxfs.dll", EntryPoint = "WFSOpen", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSOpen(IntPtr lpszLogicalName, IntPtr hApp, IntPtr lpszAppID, UInt32 dwTraceLevel, UInt32 dwTimeOut, uint dwSrvcVersionsRequired, ref WFSVERSION lpSrvcVersion, ref WFSVERSION lpSPIVersion, ref UInt16 lphService);

        [DllImport("msxfs.dll", EntryPoint = "WFSAsyncOpen", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSAsyncOpen(IntPtr lpszLogicalName, IntPtr hApp, IntPtr lpszAppID, UInt32 dwTraceLevel, UInt32 dwTimeOut,
                                                ref UInt16 lphService, IntPtr hWnd, uint dwSrvcVersionsRequired, ref WFSVERSION lpSrvcVersion, ref WFSVERSION lpSPIVersion, ref UInt32 lpRequestID);

        [DllImport("msxfs.dll", EntryPoint = "WFSClose", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSClose(UInt16 hService);

        [DllImport("msxfs.dll", EntryPoint = "WFSAsyncClose", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSAsyncClose(UInt16 hService, IntPtr hWnd, ref UInt32 lpRequestID);

        [DllImport("msxfs.dll", EntryPoint = "WFSCleanUp", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSCleanUp();

        [DllImport("msxfs.dll", EntryPoint = "WFSCancelAsyncRequest", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSCancelAsyncRequest(UInt16 hService, UInt32 lpRequestID);

        [DllImport("msxfs.dll", EntryPoint = "WFSCancelBlockingCall", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSCancelBlockingCall(UInt16 dwThreadID);

        [DllImport("msxfs.dll", EntryPoint = "WFSGetInfo", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSGetInfo(UInt16 hService, UInt32 dwCategory, IntPtr lpQueryDetails, UInt32 dwTimeOut, ref IntPtr lppResult);

        [DllImport("msxfs.dll", EntryPoint = "WFSExecute", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSExecute(UInt16 hService, UInt32 dwCategory, IntPtr lpData, UInt32 dwTimeOut, ref IntPtr lppResult);

        [DllImport("msxfs.dll", EntryPoint = "WFSExecute", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSExecute(UInt16 hService, UInt32 dwCategory, ref IntPtr lpData, UInt32 dwTimeOut, ref IntPtr lppResult);

        [DllImport("msxfs.dll", EntryPoint = "WFSFreeResult", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSFreeResult(IntPtr lpResult);

        [DllImport("msxfs.dll", EntryPoint = "WFSRegister", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSRegister(UInt16 hService, UInt32 dwEventClass, IntPtr hWndReg);

        [DllImport("msxfs.dll", EntryPoint = "WFSDeregister", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSDeregister(UInt16 hService, UInt32 dwEventClass, IntPtr hWndReg);

        [DllImport("msxfs.dll", EntryPoint = "WFSAsyncExecute", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSAsyncExecute(UInt16 hService, UInt32 dwCategory, IntPtr lpData, UInt32 dwTimeOut, IntPtr hWnd, ref UInt32 lpRequestID);

        [DllImport("msxfs.dll", EntryPoint = "WFSAsyncGetInfo", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = false)]
        public static extern Int32 WFSAsyncGetInfo(UInt16 hService, UInt32 dwCategory, IntPtr lpQueryDetails, UInt32 dwTimeOut, IntPtr hWnd, ref UInt32 lpRequestID);
    }
}
