using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    // The library's public types that follow ISettingsEvents (NotesSubset.cs holds those before it), sorted by name.

    public delegate void InternalCommandExecutedDelegate(object sender, CommandExecutedEventArgs e);

    [ComVisible(true)]
    [Guid("20A4A6C9-8171-44C7-94B6-539C0EE51B18")]
    public interface IUnitEvent
    {
        EventClass Class { get; }

        EventType Type { get; }

        CashUnit[] CashUnits { get; }

        CashUnitError CashUnitError { get; }

        uint[] CashUnitNumbers { get; }

        string EventArgument { get; }

        string[] EventArguments { get; }

        P6SignatureData[] P6SignatureData { get; }

        PartInfo[] Parts { get; }

        IntPtr AllNotes { get; }
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("990087D4-D827-4387-8F7A-124AAC21EF5B")]
    public struct LogFileEntryInfo
    {
        public LogFileHeaderInfo HeaderInfo;

        public string[] LogEntries;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("BFC318F8-E027-4A9A-BADA-D9D2AC988A2C")]
    public struct LogFileHeaderInfo
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string TimeStamp;

        [MarshalAs(UnmanagedType.BStr)]
        public string Service;

        public EntryType EntryType;

        [MarshalAs(UnmanagedType.BStr)]
        public string WFSCommand;

        public OperationDirection Direction;

        [MarshalAs(UnmanagedType.BStr)]
        public string Error;

        [MarshalAs(UnmanagedType.BStr)]
        public string ErrorCode;
    }

    public delegate void LogParseProgressDelegate(object sender, LogParseProgressEventArgs e);

    /// <summary>
    /// A note processed by the device
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("BAC640CF-4BCB-4B84-9C0B-E6F0DAD07D4B")]
    public partial struct Note
    {
        [ComVisible(true)]
        public enum NoteErrorType
        {
            None,
            Rejection
        }

        [Serializable]
        [ComVisible(true)]
        public struct NoteError
        {
            public NoteErrorType ErrorType;
        }

        [MarshalAs(UnmanagedType.BStr)]
        public string Currency;

        public float Denomination;

        public NoteCategory Category;

        public ControllerDeviceType CurrencyType;

        public CashUnitPosition Source;

        public CashUnitPosition Destination;

        public NoteError Error;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("4D377ACC-903C-4D43-811D-46BD43601E08")]
    public enum NoteCategory
    {
        None = 0,
        Genuine,
        Damaged,
        Category2,
        Category3,
        Uncertain,
        Rejected
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("9EB53120-F151-4C0A-89A5-B1FF92121589")]
    public struct NoteDenominationAmount
    {
        public ControllerDeviceType CashType;

        [MarshalAs(UnmanagedType.BStr)]
        public string Currency;

        public double Denomination;

        public uint Amount;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("E629662A-789D-450D-84F3-FE2BAFC81871")]
    public enum NoteDirection
    {
        FrontLeft = 0,
        FrontRight,
        BackLeft,
        BackRight
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("D26D95BC-C443-4863-B750-FFD6B5BA2FA0")]
    public struct NoteIDCount
    {
        public uint NoteID;

        public uint Count;

        public NoteCategory Category;

        [MarshalAs(UnmanagedType.BStr)]
        public string CurrencyCode;

        public double Denomination;

        public byte Region;

        public byte Version;
    }

    public delegate void NoteProcessedDelegate(object sender, NoteProcessedEventArgs e);

    [Serializable]
    [ComVisible(true)]
    [Guid("985B3E41-37DA-4B87-B182-F8AC2B010163")]
    public class NoteSignature
    {
        public string SerialNumber { get; set; }

        public Currency Currency { get; set; }

        public NoteDirection Direction { get; set; }

        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public byte[] ImageSerial { get; set; }
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("B87DC840-6BC0-4352-B3B9-E9F67CC02171")]
    public enum OperationDirection
    {
        In = 0,
        Out = 1,
        Send = 2,
        Recieve = 3
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("EC78C9C6-32FD-4EB2-8135-D3B62A1448F6")]
    public enum OperationType
    {
        Deposit = 0,
        Withdraw = 1
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("A9424584-B6EA-4C6A-A954-4D72E362B8E9")]
    public struct P6SignatureData
    {
        public P6SignatureLevel Level;

        public bool SignatureAvailable;

        public NoteIDCount[] Notes;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("B763451F-0C2D-4B93-B10A-55A40880E3CA")]
    public enum P6SignatureLevel
    {
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        Category2 = Level2,
        Category3 = Level3,
        Category4 = Level4
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("D09FB630-E744-4EDF-BF42-C293D8148F97")]
    public enum PurgeMode
    {
        StackersOnly = 0,
        All = 1
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("ABF8C18E-C83D-4157-9A6A-15BE3273BF07")]
    public enum ResetType
    {
        Mechanical = 0,
        Soft,
        Jam,
        Reject,
        RejectReset,
        ClearNoteJam = Jam
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("E894E559-47A9-4457-A687-DA2692C599DB")]
    public enum RetractDestination
    {
        Default = 0
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("1235D3DC-B739-4DD8-8F23-2788358624E9")]
    public enum RotationDirection
    {
        Backward = 0,
        Forward = 1
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("0EE6567B-E047-40E1-8035-9BD6C1C91B5E")]
    public struct SensorMaintenanceEntry
    {
        public DateTime TimeStamp;

        public SensorInfo[] SensorInfos;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("406A6FCA-E451-447A-B40D-F065CA5E4502")]
    public enum SensorMaintenanceLevel
    {
        NA = 0,
        None,
        Normal,
        Medium,
        High,
        WearOutAlert,
        ReplacementNeeded
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("93A9294B-387F-4939-884A-F001252E93FF")]
    public enum SensorState
    {
        NA = 0,
        Off,
        On
    }

    [ComVisible(true)]
    [Guid("EAA1D70B-DA48-4DB4-A112-81FA908D726D")]
    public enum SerialDeviceType
    {
        AlarmBoard = 0,
        FKLock = 1
    }

    public delegate void ServiceRestartRequiredDelegate(object sender, CommandExecutedEventArgs e);

    [Serializable]
    [ComVisible(true)]
    [Guid("BFE7F833-D3E9-4965-A60A-6E2734573C69")]
    public enum ServiceType
    {
        CDM,
        CIM
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("240C8828-0FF6-4CB0-B682-9B238EA1D4CB")]
    public struct SettingDescription
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Setting;

        [MarshalAs(UnmanagedType.BStr)]
        public string Description;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("26CF64AF-F36E-4FF6-B1BD-A118B83638D5")]
    public struct SettingEntry
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Name;

        public object Value;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("6EE76BA2-E9B1-40A9-BFBD-323C679CAC03")]
    public enum ShutterMode
    {
        Dispense = 0,
        CashIn = 1,
        Accept = CashIn,
        AcceptDev = CashIn,
        Acceptance = CashIn
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("6C425232-E564-4D45-8EBA-A66378F552AF")]
    public enum ShutterState
    {
        Closed = 0,
        Open = 1,
        Jammed = 2,
        Unknown = 3,
        NotSupported = 4,
        Opened = Open
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("EA565F2C-68B1-4F4F-B223-6142D423D151")]
    public enum SlotState
    {
        Unknown = 0,
        Empty = 1,
        Loaded = 2,
        NotLoaded,
        Opened,
        Closed,
        Ready,
        NotReady
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("D3A8DC30-F3BC-4DAE-A52C-05787CEB5956")]
    public enum SuggestedSetting
    {
        PolymerSkipLenght = 0
    }

    /// <summary>
    /// The models the library drives, one flag each; Control.Init creates a controller for each flag set.
    /// </summary>
    [Flags]
    [Serializable]
    [ComVisible(true)]
    [Guid("20031775-7BF8-407F-8DEE-C61192491C6D")]
    public enum SupportedModel
    {
        None = 0,
        G60_SP = 0x00000001,
        G60_DL = 0x00000002,
        GSR50_SP = 0x00000004,
        GSR50_DL = 0x00000008,
        G600_SP = 0x00000010,
        G750_SP = 0x00000020,
        G730_SP = 0x00000040,
        G960_SP = 0x00000080,
        G960_DL = 0x00000100,
        F56_F53_SP = 0x00000200,
        F510_SP = 0x00000400,
        CX25 = 0x00000800,
        CR100 = 0x00001000,
        V2Eagle = 0x00002000,
        Cashlogy1000 = 0x00004000,
        F53 = 0x00008000,
        F53v2 = 0x00010000,
        F53E = 0x00020000,
        F51 = 0x00040000,
        F51v2 = 0x00080000,
        F56 = 0x00100000,
        F56V = 0x00200000,
        F56V31 = 0x00400000,
        F56V32 = 0x00800000,
        F56E = 0x01000000,
        F510 = 0x02000000,
        V2E = 0x04000000,
        CR801 = 0x08000000,
        NDA2001 = 0x10000000
    }

    public delegate void UnitEventDelegate(object sender, UnitEventArgs e);

    [Serializable]
    [ComVisible(true)]
    [Guid("8EA8B100-A11B-4242-90FD-3E89FF37E6E7")]
    public enum ValidationMode
    {
        Test = 0,
        Real = 1,
        MachineLearning = 2,
        Auto = 3
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("50178985-4B11-4645-8C26-C9E5CEFC1A45")]
    public struct VersionInfo
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Name;

        [MarshalAs(UnmanagedType.BStr)]
        public string Version;

        public DateTime Date;
    }
}
