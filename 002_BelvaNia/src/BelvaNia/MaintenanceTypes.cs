using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    // The records that Maintenance reads from the logs, that were missing.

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

namespace BelvaNia.Models.GSR50
{
    /// <summary>
    /// An entry of the FE parameter (the error history): the error code and its category
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct FE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.I1)]
        public byte[] ErrorCode;

        public byte ErrorCategory;

        public byte Reserved;
    }

    /// <summary>
    /// An entry of the command/event history that follows the FT parameter: when the command came and its reply left,
    /// its function code (0xFFFF for a unit event), the command (or event) code and the error code
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct J4
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.I1)]
        public byte[] ReceivedTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.I1)]
        public byte[] SentTime;

        public ushort FunctinoCode;

        public ushort CommandCode;

        public ushort ErrorCode;

        public ushort Reserved;
    }
}
