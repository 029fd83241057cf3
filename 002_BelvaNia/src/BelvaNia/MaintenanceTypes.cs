using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    // The records that Maintenance reads from the logs, and its error codes, that were missing.

    /// <summary>
    /// Error codes of the Maintenance queries (the values of its ERROR_* constants)
    /// </summary>
    internal enum ErrorCode : ushort
    {
        ErrorLoadingMaintenanceRecords = 20301,
        ErrorLoadingErrorInfo = 20302,
        ErrorLoadingPartInfo = 20303,
        ErrorLoadingPartsInfo = 20304,
        ErrorLoadingFruInfo = 20305,
        ErrorLoadingFrusInfo = 20306,
        ErrorGetModelErrors = 20309
    }

    /// <summary>
    /// Kind of a packet in a service provider's binary trace ([Service]BinaryTrace*.log)
    /// </summary>
    internal enum PacketType : short
    {
        In = 0x00,
        Out = 0x01,
        Init = 0x02,
        Text = 0x04,
        WfsErrInfo = Text,
        Setting = 0x06
    }

    /// <summary>
    /// Head of a packet of a binary trace: the time stamp after the "// " delimiter, and the packet type
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PACKET_HEADER
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
        public byte[] bTimeStamp;

        public short sPacketType;
    }

    /// <summary>
    /// Leading of an In packet: a WFS call as it started
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_INFO_START_LEADING
    {
        public uint uiDataSize;
        public short sEntryType;
        public short sServiceID;
        public int iRequestID;
        public int iCommandCode;
    }

    /// <summary>
    /// Leading of an Out packet: the WFSRESULT of a WFS call, followed by its output data
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_INFO_STOP_LEADING
    {
        public uint uiDataSize;
        public short sEntryType;
        public short sReserved;
        public WFSImplementation.WFS.WFSRESULT wfsResult;
    }

    /// <summary>
    /// Leading of a Setting packet: its value (uiDataSize bytes) follows, then the length and text of its name
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_SETT_LEADING
    {
        public uint uiPacketSize;
        public uint uiDataSize;
    }

    /// <summary>
    /// Leading of an Init packet: the WFSLOGFILEINITDATA follows
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_INIT_LEADING
    {
        public uint uiPacketSize;
        public uint uiDataSize;
    }

    /// <summary>
    /// Leading of the error text packet that follows a failed Out packet
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_ERROR_LEADING
    {
        public PACKET_HEADER pHeader;
        public uint uiDataSize;
    }

    /// <summary>
    /// Head of an entry of a D-Level binary log, as DLevelLogEntry.GetBytes writes it
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_ENTRY_HEADER
    {
        public long lTicks;
        public byte bEntryDirection;
        public byte bDataType;
        public uint uiTotalSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] bCmdName;
    }

    /// <summary>
    /// A parameter inside a D-Level log entry: its name and the size of the bytes that follow
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_ENTRY_DETAIL
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] bDetName;

        public int uiDataSize;
    }

    /// <summary>
    /// The sensor state, maintenance request and sensor levels of a unit at one time, as hex byte strings
    /// </summary>
    internal struct MaintenanceStatusEntry
    {
        public DateTime Timestamp;
        public string State;
        public string Maintenance;
        public string Level;
    }
}

namespace WFSImplementation
{
    /// <summary>
    /// The state of an XFS device (fwDevice of the status)
    /// </summary>
    internal enum WFS_DEVICE_STATE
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

    /// <summary>
    /// The result codes of the XFS calls (hResult of WFSRESULT)
    /// </summary>
    internal enum WFS_CALL_ERROR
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
}
