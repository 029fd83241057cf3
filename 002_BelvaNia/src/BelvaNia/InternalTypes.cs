using System.Runtime.InteropServices;
using WFSImplementation;

namespace BelvaNia
{
    // The library's internal types that its files use and that were missing.

    /// <summary>
    /// Kind of an entry in the control library's binary log (written by CLevelLogEntry, read by Maintenance)
    /// </summary>
    internal enum LogEntryType
    {
        ComponentVersion = 0x00,
        Command = 0x01,
        CommandEvent = 0x02,
        UnitEvent = 0x03,
        ErrorEvent = 0x04,
        NoteProcessedEvent = 0x05
    }

    /// <summary>
    /// Kind of a packet in a service provider's binary trace log
    /// </summary>
    internal enum PacketType : short
    {
        In = 0,
        Out = 1,
        Init = 2,
        WfsErrInfo = 4,
        Setting = 6,
        Text = 7
    }

    /// <summary>
    /// Header of each packet in a service provider's binary trace log: the time stamp text and the packet type
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PACKET_HEADER
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
        public byte[] bTimeStamp;

        public short sPacketType;
    }

    /// <summary>
    /// Leading part of an Out packet: the completed request's WFSRESULT
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_INFO_STOP_LEADING
    {
        public short sEntryType;

        public uint uiDataSize;

        public WFS.WFSRESULT wfsResult;
    }

    /// <summary>
    /// Leading part of a WfsErrInfo packet: its header and the size of the error text that follows
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LOG_FILE_ERROR_LEADING
    {
        public PACKET_HEADER pHeader;

        public uint uiDataSize;
    }

    /// <summary>
    /// Error codes of the bill recycler models' command checks; each is the DeviceControllerBase code
    /// that the sibling models (G960, G730) report for the same check
    /// </summary>
    internal enum ErrorCodeType : ushort
    {
        CtrlBusy = 0x402,
        SetCashUnitsCtrlBusy = 0x405,
        ResetCtrlBusy = 0x406,
        DispCtrlBusy = 0x407,
        AccInvalidState = 0x40A,
        MediaFolderExistError = 0x40B,
        EmptyCtrlBusy = 0x40C,
        RefillCtrlBusy = 0x40D,
        CancelCtrlBusy = 0x40E,
        ExtractCtrlBusy = 0x40F,
        AccInvalidUnitState = 0x411,
        SetNotesCtrlBusy = 0x412,
        OpenShutterCtrlBusy = 0x416,
        CloseShutterCtrlBusy = 0x417,
        GetP6CtrlBusy = 0x427,
        MiniSelfAuditCtrlBusy = 0x42A,
        RetractCtrlBusy = 0x437,
        PresentCtrlBusy = 0x438,
        DispiCashMaxDisp = 0x439,
        RejectCtrlBusy = 0x43F,
        DispInvalidState = 0x300
    }

    /// <summary>
    /// Error codes of the bill dispenser models' command checks (DeviceControllerBase codes)
    /// </summary>
    internal enum BDXErrors : ushort
    {
        BDXERR_CTRL_BAD_AMOUNT = 0x300,
        BDXERR_CTRL_CANCEL = 0x40E,
        BDXERR_OPENSHTR = 0x416,
        BDXERR_CLOSESHTR = 0x417,
        BDXERR_BLL_2BIG = 0x439
    }

    /// <summary>
    /// Error codes of the bill dispenser base (DeviceControllerBase codes of the same failures)
    /// </summary>
    internal enum UserErrorCodes : ushort
    {
        General = 0x401,
        Disconnect = 0x402,
        GetStatus = 0x403,
        GetCashUnits = 0x404,
        SetCashUnits = 0x405,
        ResetDevice = 0x406,
        GetIOPort = 0x410,
        ReadSettings = 0x413,
        RegisterForEvent = 0x414,
        OpenShutter = 0x416,
        CloseShutter = 0x417,
        WrongArguments = 0x42D,
        GetLogPath = 0x434
    }

    /// <summary>
    /// Error codes of the shutter commands (DeviceControllerBase codes) and of the maintenance database reads
    /// </summary>
    internal enum ErrorCode : ushort
    {
        OPEN_SHUTTER_ERROR = 0x416,
        CLOSE_SHUTTER_ERROR = 0x417,
        ErrorLoadingMaintenanceRecords = 20300,
        ErrorLoadingErrorInfo = 20301,
        ErrorGetModelErrors = 20302,
        ErrorLoadingPartInfo = 20303,
        ErrorLoadingPartsInfo = 20304,
        ErrorLoadingFruInfo = 20305,
        ErrorLoadingFrusInfo = 20306
    }

    /// <summary>
    /// The XFS service a request is executing on; None when no request runs
    /// </summary>
    internal enum TermSubTypes
    {
        None = 0
    }
}
