using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace BelvaNia
{
    /// <summary>
    /// There is no member for 0, so default(BinaryLogDataType) and an uninitialized field of this
    /// type hold an unnamed value.
    /// </summary>
    internal enum BinaryLogDataType
    {
        Cmd = 0x01,
        Param = 0x02,
        Event = 0x03
    }

    /// <summary>
    /// Codes are explicit and not contiguous. 0x02, 0x03 and 0x05 have no name, and casting one of
    /// them gives an unnamed member. In particular, 0x02 is not Error.
    /// </summary>
    internal enum BinaryLogPacketType
    {
        In = 0x00,
        Out = 0x01,
        Error = 0x04,
        Setting = 0x06
    }

    /// <summary>
    /// Native image of one cash status record. Pack = 1 removes all padding, so the fields lie back
    /// to back in declaration order: the denomination code at offsets 0-3, the count at 4-5, the
    /// single status byte at 6 and the filler at 7-11. That is twelve bytes in all. Reordering,
    /// resizing or inserting a field moves every later offset.
    /// </summary>
    [ComVisible(false)]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CASH_STATUS_FORMAT
    {
        /// <summary>
        /// Each ByValArray is copied inline as exactly SizeConst elements. An array shorter than
        /// its SizeConst cannot be marshaled to native memory, so give all three arrays their full
        /// length before passing the struct out.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] bDenominationCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.I1)]
        public byte[] bCurrenctCount;

        /// <summary>
        /// A single byte, so unlike the arrays around it this field needs no MarshalAs and has no
        /// declared length.
        /// </summary>
        public byte bNearEndStstus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I1)]
        public byte[] bFiller;
    }

    /// <summary>
    /// Every value lies between 0x00 and 0xFF, so each fits in one byte. No two members share a
    /// value, so a byte maps back to at most one name. None = 0 marks the absence of a command.
    /// </summary>
    internal enum CCTCommandType
    {
        None = 0,
        Reset = 0x01,
        ClearCommStatus = 0x03,
        GetCOMVersion = 0x04,
        GetControllerManifest = 0x54,
        GetAuditCounter = 0x56,
        ClearAuditCounter = 0x57,
        CoinSetProgramming = 0x60,
        GetEncryptedMonetaryID = 0x6C,
        GetEncryptedHopperStatus = 0x6D,
        ChangeEncryptionKey = 0x6E,
        GetEncryptionSupport = 0x6F,
        ReadEncryptedEvents = 0x70,
        SetBaudRate = 0x71,
        GetUSBID = 0x72,
        GetClock = 0x73,
        SetClock = 0x74,
        GetCashBoxValue = 0x75,
        SetCashBoxValue = 0x76,
        GetHopperBalance = 0x77,
        SetHopperBalance = 0x78,
        PurgeHopper = 0x79,
        GetErrorStatus = 0x7A,
        GetActivityStatus = 0x7B,
        VerifyCashOut = 0x7C,
        DispenseCash = 0x7D,
        ClearCounts = 0x7E,
        GetDispense = 0x7F,
        GetCashIn = 0x80,
        StopUpdateFirmware = 0x8A,
        StartUpdateFirmware = 0x8B,
        UploadFirmware = 0x8C,
        CanUpdateFirmware = 0x8D,
        FinishBillTableUpgrade = 0x8E,
        StartBillTableUpgrade = 0x8F,
        UploadBillTables = 0x90,
        GetCurrencyRevision = 0x91,
        TestMotors = 0x92,
        PerformStackerCycle = 0x93,
        ReadOptoVoltages = 0x94,
        GetIndividualErrorCounter = 0x95,
        GetIndividualAcceptCounter = 0x96,
        TestLamps = 0x97,
        GetBillOperationMode = 0x98,
        SetBillOperatingMode = 0x99,
        RouteBill = 0x9A,
        GetBillPosition = 0x9B,
        GetCountryScalingFactor = 0x9C,
        GetBillID = 0x9D,
        SetBillID = 0x9E,
        ReadBufferedBillEvents = 0x9F,
        GetCypherKey = 0xA0,
        PumpRNG = 0xA1,
        ChangeInhibitAndRegisters = 0xA2,
        TestHopper = 0xA3,
        EnableHopper = 0xA4,
        SetVariable = 0xA5,
        GetHopperStatus = 0xA6,
        DispenseHopperCoins = 0xA7,
        GetHopperDispenseCount = 0xA8,
        GetAddressMode = 0xA9,
        GetBaseYear = 0xAA,
        GetHopperCoin = 0xAB,
        EmergencyStop = 0xAC,
        GetThermistorReading = 0xAD,
        GetPayoffFloat = 0xAE,
        SetPayoffFloat = 0xAF,
        GetAlarmCounter = 0xB0,
        HandeledFunction = 0xB1,
        GetBankSelect = 0xB2,
        SetBankSelect = 0xB3,
        GetSecuritySetting = 0xB4,
        SetSecuritySetting = 0xB5,
        DownloadCalibrationInfo = 0xB6,
        UploadWindowData = 0xB7,
        GetCoinID = 0xB8,
        SetCoinID = 0xB9,
        GetPayoffCapacity = 0xBA,
        SetPayoffCapacity = 0xBB,
        GetDefaultSortedPath = 0xBC,
        SetDefaultSorterPath = 0xBD,
        GetPayoutStatus = 0xBE,
        KeypadControl = 0xBF,
        GetBuildCode = 0xC0,
        GetFraudCounter = 0xC1,
        GetRejectCount = 0xC2,
        GetLastModificationDate = 0xC3,
        GetCreationDate = 0xC4,
        GetROMChecksum = 0xC5,
        CountersToEEPROM = 0xC6,
        ConfigToEEPROM = 0xC7,
        UploadCoinData = 0xC8,
        GetTeachStatus = 0xC9,
        TeachModeCountrol = 0xCA,
        DisplayControl = 0xCB,
        MeterControl = 0xCC,
        GetAuditInformationBlock = 0xCD,
        EmptyPayout = 0xCE,
        GetPayoffAbsoluteCount = 0xCF,
        SetPayoutAbsoluteCount = 0xD0,
        GetSorterPaths = 0xD1,
        SetSorterPaths = 0xD2,
        PowerManagementControl = 0xD3,
        GetCoinPosition = 0xD4,
        GetOptionFlags = 0xD5,
        SetDataBlock = 0xD6,
        GetDataBlock = 0xD7,
        GetDataStoreAvailability = 0xD8,
        GetPayoffHighLowStatus = 0xD9,
        EnterPinNumber = 0xDA,
        EnterNewPinNumber = 0xDB,
        OneShotCredit = 0xDC,
        GetSorterOverrideStatus = 0xDD,
        SetSorterOverrideStatus = 0xDE,
        DispenseChange = 0xDF,
        DispenseCoins = 0xE0,
        GetCashInCount = 0xE1,
        GetInsertCounter = 0xE2,
        GetMasterInhibitStatus = 0xE3,
        SetMasterInhibitStatus = 0xE4,
        GetBufferedCredit = 0xE5,
        GetInhibitStatus = 0xE6,
        SetInhibitStatus = 0xE7,
        RunSelfCheck = 0xE8,
        LatchOutputLines = 0xE9,
        IssueGuardCode = 0xEA,
        ReadLastCredit = 0xEB,
        GetOptoStates = 0xEC,
        GetInputLines = 0xED,
        TestOutputLines = 0xEE,
        OperateMotors = 0xEF,
        TestSolenoids = 0xF0,
        GetSWVersion = 0xF1,
        GetSerialNumber = 0xF2,
        GetDBVersion = 0xF3,
        GetProductCode = 0xF4,
        GetDeviceID = 0xF5,
        GetManufacturerID = 0xF6,
        GetVariableSet = 0xF7,
        GetStatus = 0xF8,
        GetPollingPriority = 0xF9,
        AddressRandom = 0xFA,
        AddressChange = 0xFB,
        AddressClash = 0xFC,
        AddressPoll = 0xFD,
        SimplePoll = 0xFE,
        FactorySetupAndTest = 0xFF
    }

    /// <summary>
    /// Values 0 to 4 coincide numerically with CassetteStatus OK through Empty, and Unknown uses
    /// the same 0xFF as CashUnitStatus.Unknown.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("A537DFD6-95F2-4EEC-9673-5915C7961DBA")]
    public enum CashUnitCapacityStatus
    {
        OK = 0x00,
        Full = 0x01,
        High = 0x02,
        Low = 0x03,
        Empty = 0x04,
        Unknown = 0xFF
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("0EC9AFC7-E65D-46FC-9945-7CF41C90A4DF")]
    public struct CashUnitError
    {
        public CashUnit[] CashUnits;

        [MarshalAs(UnmanagedType.BStr)]
        public string Error;
    }

    /// <summary>
    /// Members take implicit values None = 0, CashIn = 1, Dispense = 2 and Recycle = 3. Inserting a
    /// member anywhere but at the end shifts the later values seen by COM clients and stored in
    /// serialized data.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("C52F95DA-5B1B-41D4-A3BC-3DC75B371B15")]
    public enum CashUnitMode
    {
        None,
        CashIn,
        Dispense,
        Recycle
    }

    /// <summary>
    /// The numbers are explicit and are what COM clients and serialized data hold, so existing
    /// members keep their values. New positions go after Reservoir = 53. None = 0 is also the value
    /// of an unset field of this type.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("D18DC975-CD22-45DE-96F1-B351C4BE7A3D")]
    public enum CashUnitPosition
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
        CashBox = 5,
        Counterfeit = 6,
        Retract = 7,
        Cassette1 = 8,
        Cassette2 = 9,
        Cassette3 = 10,
        Cassette4 = 11,
        Cassette5 = 12,
        Cassette6 = 13,
        Cassette7 = 14,
        Cassette8 = 15,
        CassetteA = 16,
        Reject = 17,
        RejectA = 18,
        RejectB = 19,
        RejectC = 20,
        INOUT = 21,
        Escrow = 22,
        Escrow2 = 23,
        Capture = 24,
        Stacker1F = 25,
        Stacker1R = 26,
        Stacker2F = 27,
        Stacker2R = 28,
        Stacker3F = 29,
        Stacker3R = 30,
        CashBox1=31,
        CashBox2=32,
        CashBox3=33,
        ExceptBox1 = 34,
        ExceptBox2 = 35,
        Bin1 = 36,
        Bin2 = 37,
        Bin3 = 38,
        Bin4 = 39,
        Bin5 = 40,
        Bin6 = 41,
        Bin7 = 42,
        Bin8 = 43,
        Bin9 = 44,
        Bin10 = 45,
        Bin11 = 46,
        Bin12 = 47,
        Bin13 = 48,
        Bin14 = 49,
        Bin15 = 50,
        Bin16 = 51,
        Collection = 52,
        Reservoir = 53
    }

    /// <summary>
    /// The named values mirror CassetteStatus, so renumbering CassetteStatus also changes this
    /// public COM-visible enum. CassetteStatus values 1 to 4 (Full, High, Low, Empty) have no
    /// counterpart here. A CassetteStatus with one of those values cast to CashUnitStatus yields an
    /// unnamed number. Unknown, 0xFF, lies outside CassetteStatus.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("11D30050-5012-4851-8943-60E0A6A82213")]
    public enum CashUnitStatus
    {
        OK = (int)CassetteStatus.OK,
        /// <summary>
        /// An alias of OK with the same value 0. Both names compile, but a switch can list only one
        /// of them.
        /// </summary>
        Ok = OK,
        Inoperational = (int)CassetteStatus.Inoperational,
        Missing = (int)CassetteStatus.Missing,
        ValueUnavailable = (int)CassetteStatus.ValueUnavailable,
        ReferenceUnavailable = (int)CassetteStatus.ReferenceUnavailable,
        Manipulated = (int)CassetteStatus.Manipulated,
        Unknown = 0xFF
    }

    /// <summary>
    /// Explicit values 0x00 to 0x09 with no gaps. CashUnitStatus takes several of these numbers, so
    /// changing one here also changes that public enum.
    /// </summary>
    internal enum CassetteStatus
    {
        OK = 0x00,
        Full = 0x01,
        High = 0x02,
        Low = 0x03,
        Empty = 0x04,
        Inoperational = 0x05,
        Missing = 0x06,
        ValueUnavailable = 0x07,
        ReferenceUnavailable = 0x08,
        Manipulated = 0x09
    }

    public delegate void CommandExecutedDelegate(object sender, CommandExecutedEventArgs e);

    [Serializable]
    [ComVisible(true)]
    [Guid("01713ABD-1269-40FD-9BFE-C39FBF257DA4")]
    public enum CommandType : ulong
    {
        /// <summary>
        /// None, NONE, NA, Idle and NoCommand are all the value 0. A switch can use only one of
        /// them as a case label, and Enum.ToString or Enum.GetName on 0 may return any of the five
        /// names. Compare by value, not by name.
        /// </summary>
        None = 0x0000000000000000,
        NONE = None,
        NA = None,
        Idle = None,
        NoCommand = None,
        Connect = 0x0000000000000001,
        Disconnect = 0x0000000000000002,
        Reconnect = 0x0000000000000004,
        GetState = 0x0000000000000008,
        GetDeviceCashUnits = 0x0000000000000010,
        SetDeviceCashUnits = 0x0000000000000020,
        DispenseCash = 0x0000000000000040,
        AcceptCash = 0x0000000000000080,
        RollbackAcceptCash = 0x0000000000000100,
        ScanMedia = 0x0000000000000200,
        EmptyUnit = 0x0000000000000400,
        RefillUnit = 0x0000000000000800,
        ResetUnit = 0x0000000000001000,
        CancelLastCommand = 0x0000000000002000,
        ExtractTransactions = 0x0000000000004000,
        GetIOPort = 0x0000000000008000,
        SetAcceptedNotes = 0x0000000000010000,
        OpenShutter = 0x0000000000020000,
        CloseShutter = 0x0000000000040000,
        GetP6NoteImages = 0x0000000000080000,
        GetNoteSignature = 0x0000000000100000,
        GetBVSerialNumber = 0x0000000000200000,
        ExerciseMotor = 0x0000000000400000,
        ExerciseSolenoid = 0x0000000000800000,
        SetEncryptionKey = 0x0000000001000000,
        UpdateFirmware = 0x0000000002000000,
        MiniSelfAudit = 0x0000000004000000,
        SelfAudit = 0x0000000008000000,
        ExtractDeviceLog = 0x0000000010000000,
        RetractCash = 0x0000000020000000,
        PresentCash = 0x0000000040000000,
        ArchiveLogs = 0x0000000080000000,
        ClearLogs = 0x0000000100000000,
        StopAcceptCash = 0x0000000200000000,
        RejectCash = 0x0000000400000000
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("059744BD-2AB1-4E12-BAA0-EF1BE0C37309")]
    public struct ComponentVersion
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Component;

        [MarshalAs(UnmanagedType.BStr)]
        public string Version;
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("F172CC9C-211F-4C92-BF93-1C4AFB792931")]
    public enum ControllerDeviceType
    {
        /// <summary>
        /// NotSet is an alias of None, both 0, which is also the value of an uninitialized field of
        /// this type.
        /// </summary>
        None = 0x00,
        NotSet = None,
        Bill = 0x01,
        Coin = 0x02
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("90B27102-A8BE-41DF-808A-9E9CDCF175CC")]
    public struct DeviceCapabilities
    {
        public bool Shutter;
        public bool ShutterControl;
        public bool CashBox;
        public uint IntermediateStacker;
        public bool TakenSensor;
        public bool InsertedSensor;
        public bool PowerSaveControl;
        public bool AntiFraudModule;
        public bool SDInstalled;
        public bool BVCanOperateWithSD;
        public bool UVSupported;
    }

    internal enum DeviceComponentStatus
    {
        Normal = 0x00,
        Abnormal = 0x01
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("520E5F70-1D3D-409E-BD12-1D8B99CA53C7")]
    public struct DeviceStatus
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Status;

        [MarshalAs(UnmanagedType.BStr)]
        public string DevicePosition;

        [MarshalAs(UnmanagedType.BStr)]
        public string SafeDoor;

        [MarshalAs(UnmanagedType.BStr)]
        public string Acceptor;

        [MarshalAs(UnmanagedType.BStr)]
        public string Dispenser;

        [MarshalAs(UnmanagedType.BStr)]
        public string CoinAcceptor;

        [MarshalAs(UnmanagedType.BStr)]
        public string CoinDispenser;

        public SupportedModel OnlineDevices;

        [MarshalAs(UnmanagedType.BStr)]
        public string IntermediateStacker;

        [MarshalAs(UnmanagedType.BStr)]
        public string DropBox;

        [MarshalAs(UnmanagedType.BStr)]
        public string BanknoteReader;

        [MarshalAs(UnmanagedType.BStr)]
        public string HWError;

        [MarshalAs(UnmanagedType.BStr)]
        public string HWErrorTimestamp;

        public ushort HWErrorCategory;

        public byte[] EndStatus;

        public ShutterState InputShutterState;
        public SlotState InputSlotState;
        public ShutterState OutputShutterState;
        public SlotState OutputSlotState;

        public SensorInfo[] Sensors;
        public MotorInfo[] Motors;
        public SolenoidInfo[] Solenoids;

        public uint PickCount;
    }

    /// <summary>
    /// Values run contiguously from 0x01 to 0x0B with no member for 0, so the default of this type
    /// is an unnamed value.
    /// </summary>
    public enum DirectIOCommandType
    {
        InitCashChanger = 0x01,
        ResetMechanical = 0x02,
        ResetSoftware = 0x03,
        ResetJam = 0x04,
        ResetReject = 0x05,
        Replenish = 0x06,
        Withdraw = 0x07,
        ResetStatusAndCount = 0x08,
        GetErrorInfo = 0x09,
        GetCashBoxContent = 0x0A,
        GetDeviceVersions = 0x0B,
    }

    /// <summary>
    /// Default = 0, which is also the value of an unset field or property of this type.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("FC99E743-A500-49E6-9DB5-BA9B7D06BAEB")]
    public enum DispenseDestination
    {
        Default,
        Front,
        Rear
    }

    /// <summary>
    /// Values are explicit and non-contiguous (2, 6, 7, 8, 22, 23). Any other number still casts
    /// without error but has no name, so check with Enum.IsDefined where an unknown value matters.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("624764EA-4B7C-47DD-839A-B66B5497120E")]
    public enum EntryType
    {
        Init = 2,
        Setting = 6,
        Info = 7,
        Exe = 8,
        Event = 22,
        FWLog = 23
    }

    public delegate void ErrorOccurredDelegate(object sender, ErrorOccurredEventArgs e);

    /// <summary>
    /// Hardware is fixed at 0 and the rest follow implicitly: Software = 1, BV = 2.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("3AE6DD2C-95D0-4449-B538-F0E9C794E6F8")]
    public enum ErrorType
    {
        Hardware = 0,
        Software,
        BV
    }

    /// <summary>
    /// Service = 0, User = 1 and System = 2. The names ending in Event are aliases assigned from
    /// the originals, so they add no values and do not shift the numbering.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("3E3FF455-DB9D-4B9E-B6FB-9D6BFB366335")]
    public enum EventClass
    {
        Service,
        User,
        System,
        ServiceEvent = Service,
        UserEvent = User,
        SystemEvent = System
    }

    /// <summary>
    /// Numbered implicitly from None = 0, so for example ItemsTaken is 12, HardwareError is 29 and
    /// ShutterStuckOpen is 48. Add new events only at the end, or every later value shifts for COM
    /// clients and serialized data.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("A425368B-5835-4D1A-8695-B785D4BFCD9A")]
    public enum EventType
    {
        None,
        SafeDoorOpen,
        SafeDoorClosed,
        CashUnitThreshold,
        CashUnitEjected,
        CashUnitInserted,
        MaintenanceRequired,
        CashUnitInfoChanged,
        TellerInfoChanged,
        DelayedDispense,
        StartDispense,
        CashUnitError,
        ItemsTaken,
        PartialDispense,
        SubDispenseOK,
        InputRefuse,
        ItemsPresented,
        ItemsInserted,
        CountsChanged,
        IncompleteDispense,
        NoteError,
        SubCashIn,
        MediaDetected,
        InputP6,
        InfoAvailable,
        InsertItems,
        DevicePosition,
        PowerSaveChange,
        IncompleteReplenish,
        HardwareError,
        AppDisconnect,
        UndeliverableMessage,
        VersionError,
        DeviceStatus,
        SoftwareError,
        UserError,
        LockRequested,
        FraudAttempt,
        NoteData,
        PickPresentedItems,
        BVOpened,
        BVClosed,
        FWLogAvailable,
        FWUploadStart,
        FWUploadEnd,
        Power24VLost,
        Power24VAdded,
        ShutterClosed,
        ShutterStuckOpen,
    }

    [Serializable]
    [ComVisible(true)]
    [Guid("731BCA76-FFCE-415A-9E4B-D51E85F4B8F5")]
    public struct FRUInfo
    {
        public FRUData Name;
        public PartInfo[] Parts;
        public Schema[] Schemas;
    }

    [ComVisible(true)]
    [Guid("50423A43-1FEC-4AFC-B2F8-C20DEFE45ACD")]
    public interface IAlarmBoard
    {
        AlarmBoardDeviceStatus GetDeviceStatus(AlarmBoardDevice device);

        void SetDeviceStatus(AlarmBoardDevice device, AlarmBoardDeviceStatus status);

        bool Init(string comPortNames, SerialDeviceType stype = SerialDeviceType.AlarmBoard);

        void Disconnect();

        void SendDeviceCommand(AlarmBoardDevice device, object[] commandParams);

        void SendDeviceCommand(AlarmBoardDevice device, object[] commandParams, int replySize, out byte[] reply);
    }

    /// <summary>
    /// Implicit values run from LED1 = 0 through FKLock2 = 7. The position in this list is the
    /// number passed through COM, so reordering changes which device a caller addresses.
    /// </summary>
    [ComVisible(true)]
    [Guid("9A4CA33A-4F8E-4505-BC2F-A34074B3E5B6")]
    public enum AlarmBoardDevice
    {
        LED1,

        LED2,

        LED3,

        LED4,

        DoorSensor1,

        DoorSensor2,

        FKLock1,

        FKLock2,
    }

    /// <summary>
    /// Unlike the other COM-visible types here it has no Guid attribute, so the runtime generates
    /// its COM identity.
    /// </summary>
    [ComVisible(true)]
    public enum AlarmBoardDeviceStatus
    {
        Off = 0x00,
        On = 0x01
    }

    [ComVisible(true)]
    [Guid("3F720C98-1643-4089-8C40-E3FAE4A122DD")]
    public interface ICommandExecuted
    {
        /// <summary>
        /// True if the command was an async one, False otherwise
        /// </summary>
        bool Async { get; }

        /// <summary>
        /// The BV Serial Number
        /// </summary>
        string BVSerialNumber { get; }

        /// <summary>
        /// In case the last command used the FCC then this is the
        /// status of the CashUnits
        /// </summary>
        CashUnit[] CashUnits { get; }

        /// <summary>
        /// The last command that was executed
        /// </summary>
        CommandType CommandType { get; }

        /// <summary>
        /// The last command execution state
        /// </summary>
        DeviceState DeviceState { get; }

        /// <summary>
        /// The error code
        /// </summary>
        uint Error { get; }

        /// <summary>
        /// In case this was the result of GetP6NoteImages command then this field
        /// contains the requested images instead of printing on disk
        /// </summary>
        byte[][] Images { get; }

        /// <summary>
        /// In case this was the result of GetIOPort command then this field
        /// contains the requested port readings
        /// </summary>
        byte[] IOPort { get; }

        /// <summary>
        /// In case the last command was DispenseCash or AcceptCash then it
        /// contains the actual notes along with its amount and count
        /// </summary>
        NoteDenominationAmount[] Notes { get; }

        /// <summary>
        /// Count of refused note, due to 0xFF0B or other error 
        /// </summary>
        uint RefusedNotes { get; }

        /// <summary>
        /// In case this was the result of GetNoteSignature command then this field
        /// contains the requested signature
        /// </summary>
        NoteSignature[] Signatures { get; }

        /// <summary>
        /// In case this was the result of ExtractTransactions then this field
        /// contains the requested transactions
        /// </summary>
        TransactionInfo[] Transactions { get; }
    }

    /// <summary>
    /// The type library exporter cannot keep overloaded names. COM clients therefore see the second
    /// and later DispenseCash and EmptyUnit overloads under decorated names assigned in declaration
    /// order, and reordering the overloads changes which method those names reach. Optional
    /// parameter defaults here are compiled into each .NET caller, so changing a default only
    /// reaches callers once they are rebuilt.
    /// </summary>
    [ComVisible(true)]
    [Guid("FABFE193-10B0-4470-8F1D-003B003139D5")]
    public interface IControl : IDisposable
    {
        event ErrorOccurredDelegate ErrorOccurred;

        event CommandExecutedDelegate CommandExecuted;

        event UnitEventDelegate UnitEvent;

        event NoteProcessedDelegate NoteProcessed;

        bool IsConnected { get; }

        bool IsBusy { get; }

        SupportedModel SelectedModel { get; }

        /// <summary>
        /// SupportedCurrencies for the SelectedModel
        /// </summary>
        string[] SupportedCurrencies { get; }

        /// <summary>
        /// SupportedNotes for the SelectedModel
        /// </summary>
        Currency[] SupportedNotes { get; }

        /// <summary>
        /// Maximum deposit per transaction for the SelectedModel
        /// </summary>
        uint MaximumDepositNotes { get; }

        /// <summary>
        /// The current command being executed or None if currently none is executed
        /// </summary>
        CommandType CurrentCommand { get; }

        DispenseDestination DispenseDestination { get; set; }

        RetractDestination RetractDestination { get; set; }

        /// <summary>
        /// The params key must come last. A .NET caller that passes a key must also pass blUseMSMQ
        /// positionally, as in Init(model, false, key).
        /// </summary>
        void Init(SupportedModel model, bool blUseMSMQ = false, params byte[] encryptionKey);

        /// <summary>
        /// Connect to the CCT network using the available port
        /// </summary>
        void Connect(bool blAsync = true);

        /// <summary>
        /// Disconnect from the CCT network if connected otherwise the method just returns
        /// </summary>
        void Disconnect(bool blAsync = true);

        void Reconnect(bool blAsync = true);

        /// <summary>
        ///  Could also be called for getting the state of a single device: gets information
        ///  from devices which are able to receive information and returns to the caller.
        /// </summary>
        DeviceState GetDeviceState(bool blAsync = true);

        /// <summary>
        /// Could be called: BV will return back to initial state in a specific time. 
        /// </summary>
        void ResetDevice(ResetType rt = ResetType.Mechanical, bool blAsync = true);

        /// <summary>
        /// Obtaining a list of cash units and their states. 
        /// </summary>
        CashUnit[] GetDeviceCashUnits(bool blAsync = true);

        /// <summary>
        /// Set a new capacity for the cash units. 
        /// </summary>
        void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true);

        /// <summary>
        /// Count presented notes using the recycler and keep them there.
        /// </summary>
        CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blAsync = true);
        /// <summary>
        /// This overload has no defaults. A call with three arguments binds the third to blAsync of
        /// the overload above, never to blExcludeLowAndEmpty; reaching this one needs all four
        /// arguments.
        /// </summary>
        CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blExcludeLowAndEmpty, bool blAsync);
        CashUnit[] DispenseCash(string strCurrency, double dblAmount, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync);

        /// A specific count of each denomination should be dispensed automatically: 
        /// count presented notes using the recycler and keep them there.
        CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blAsync = true);
        /// <summary>
        /// The same binding rule applies here. A call with two arguments passes the third bool as
        /// blAsync of the overload above, not as blExcludeLowAndEmpty.
        /// </summary>
        CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blExcludeLowAndEmpty, bool blAsync);
        CashUnit[] DispenseCash(NoteDenominationAmount[] ndaNotes, bool blExcludeLowAndEmpty, bool blAutoPresent, bool blAsync);

        /// <summary>
        /// Allow the system to process notes and see what they are. 
        /// if blFinish == false
        ///     Notes accepted from customer should be held in escrow until they are confirmed. 
        /// Else
        ///     The applications confirms accepted notes and they should be moved to internal stackers for further recycling
        /// </summary>
        NoteDenominationAmount[] AcceptCash(bool blFinish = false, bool blAsync = true);

        void RollbackAcceptCash(bool blAsync = true);

        /// <summary>
        /// Selected note taken from the current activated notes.
        /// Notes not selected and not installed should be disabled (for example deactivated)
        /// </summary>
        void SetAcceptedNotes(Currency[] notes, bool blAsync = true);

        /// <summary>
        /// Obtains the note signatures for the given note category and index
        /// </summary>
        byte[][] GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true);

        /// <summary>
        /// This command is for emptying all units to cash box.
        /// </summary>
        void EmptyUnit(bool blAsync = true);

        void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true);

        /// <summary>
        /// Filling cash units with cash
        /// </summary>
        void RefillUnit(CashUnit[] cashUnits, bool blAsync = true);

        /// <summary>
        /// This command can be used to refresh the current encryption key setup
        /// </summary>
        void SetEncryptionKey(byte[] encryptionKey);

        void ScanMedia(string strFolderName = "");

        /// <summary>
        /// Get general-purpose IO port reading
        /// </summary>
        byte[] GetIOPortReading(bool blAsync = true);

        void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true);

        void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true);

        /// <summary>
        /// The application notifies the device that there is a command to cancel.
        /// </summary>
        void CancelLastCommand();

        void UpdateFirmware(SupportedModel model, string strFirmwareFolder);

        void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration);

        void ExerciseSolenoid(string solenoidCode, long duration);

        /// <summary>
        /// This method retrieves from the controller the binary logging file.
        /// If blPreserveFile is false, it also resets on the controller the file.
        /// </summary>
        byte[][] ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true);

        /// <summary>
        /// Clear the entire controller log
        /// </summary>
        void ClearControllerLogs();

        /// <summary>
        /// Archive the entire controller log to the specified file
        /// </summary>
        void ArchiveControllerLogs(string strArchiveFileName);

        void MiniSelfAudit(CashUnitPosition pos, uint uiCount, bool blAsync = true);

        /// <summary>
        /// Move notes around from a cash unit to another and observe results.
        /// </summary>
        void SelfAudit(CashUnitPosition srcPos, CashUnitPosition dstPos, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true);

        /// <summary>
        /// Dispense or acceptance followed by validation against criteria for retraction, including escrow area and output slot etc.
        /// </summary>
        void RetractCash(bool blDispense, bool blValidate, bool blAsync = true);

        /// <summary>
        /// Either all or just the remaining presented notes will be brought into customer presentation area.
        /// </summary>
        void PresentCash(bool blPresentAll = true, bool blAsync = true);

        void RejectCash(bool blAsync = true);
    }

    /// <summary>
    /// This is the way in which the BV asynchronously notifies the application about events
    /// </summary>
    [ComVisible(true)]
    [Guid("7885CF3D-DC72-4B6C-844F-AEF72D0AD356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IControlEvents
    {
        /// <summary>
        /// When using the async version then this event will be pumped indicating the error of the unit
        /// </summary>
        void ErrorOccurred(object sender, ErrorOccurredEventArgs e);

        /// <summary>
        /// When using the async version then this event will be pumped indicating the action
        /// performed in BV was performed fully or partially or with error
        /// </summary>
        void CommandExecuted(object sender, CommandExecutedEventArgs e);

        /// <summary>
        /// When using the async or blocking version of the command
        /// then this event will be pumped indicating the event of
        /// withdrawing a cash unit, door open and similar events notified by BV
        /// </summary>
        void UnitEvent(object sender, UnitEventArgs e);

        /// <summary>
        /// None of these members has a DispId attribute, so on this IDispatch source interface
        /// their DISPIDs follow declaration order. Inserting or moving a member changes the DISPIDs
        /// that late-bound event sinks depend on.
        /// </summary>
        void InternalCommandExecuted(object sender, CommandExecutedEventArgs e);

        /// <summary>
        /// This event is fired once the bill reader finished processing each note inserted
        /// </summary>
        void NoteProcessed(object sender, NoteProcessedEventArgs e);
    }

    /// <summary>
    /// Interface used only by the Device and DeviceController classes
    /// </summary>
    internal interface IDeviceController
    {
        event ErrorOccurredDelegate ErrorOccurred;

        event CommandExecutedDelegate CommandExecuted;

        event UnitEventDelegate UnitEvent;

        event NoteProcessedDelegate NoteProcessed;

        bool IsConnected { get; }

        SupportedModel SelectedModel { get; }

        DispenseDestination DispenseDestination { set; }

        RetractDestination RetractDestination { set; }

        bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoea, object[] cmdArgs = null);

        /// <summary>
        /// Executes the actual command based on the reference of the current executing device
        /// </summary>
        object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null);

        void Init(SupportedModel model);
    }

    /// <summary>
    /// It provides entry point for both .NET and C++/COM users to obtain
    /// list of connected devices and possibility to disconnect the devices
    /// </summary>
    [ComVisible(true)]
    [Guid("66727965-8F0C-47FB-9BB8-CD9A8774A372")]
    public interface IDiagnostics
    {
        /// <summary>
        /// Must be called to init the Diagnostics module
        /// </summary>
        void Init(SupportedModel model);

        /// <summary>
        /// Return a list of connected devices to the system
        /// </summary>
        string[] GetConnectedDevices();

        string[] DisconnectDevice(string deviceDescription);

        string[] RefreshConnectedDevices();
    }

    [ComVisible(true)]
    [Guid("579A6C1F-503A-4C0F-A059-85406446E26A")]
    public interface IErrorOccurred
    {
        /// <summary>
        /// The error description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The error code
        /// </summary>
        ushort Error { get; }

        /// <summary>
        /// The BV Model associated with this error occurrence
        /// </summary>
        SupportedModel Device { get; }

        System.DateTime Timestamp { get; }
    }

    [ComVisible(true)]
    [Guid("58A8B29F-6AA7-4FE6-AA68-7B1192F3AAEC")]
    public interface ILogParseProgress
    {
        ushort Progress { get; }
    }

    [ComVisible(true)]
    [Guid("C40F2F63-E20B-4944-AD2D-505D691E66CD")]
    public interface IMaintenance
    {
        event ErrorOccurredDelegate ErrorOccurred;

        event LogParseProgressDelegate LogParseProgress;

        void Init(SupportedModel model);

        /// <summary>
        /// Return the db version for a given device
        /// </summary>
        string GetDatabaseVersion();

        /// <summary>
        /// Get the binary log errors by parsing it from the specified folder path
        /// </summary>
        LogFileErrorInfo[] GetLogErrors(string strLogFolderPath, long lStartTicks = 0, long lStopTicks = 0);

        /// <summary>
        /// Get the binary log entries by parsing it from the specified folder path
        /// </summary>
        LogFileEntryInfo[] GetLogEntries(string strLogFolderPath, long lFromTicks = 0, long lToTicks = 0);

        /// <summary>
        /// Get the binary log entries by parsing it from the specified folder path
        /// for the given models
        /// </summary>
        LogFileEntryInfo[] GetLogEntries(SupportedModel models, string strLogPath, long lFromTicks = 0, long lToTicks = 0);

        VersionInfo[] GetComponentVersions(string strLogFolderPath);

        ErrorInfo GetErrorInfo(string strErrorCode);

        ErrorInfo[] GetModelErrors(ErrorType errorType = ErrorType.Hardware);

        PartInfo GetPartInfo(string strPartCode, bool withImages = false);


        PartInfo[] GetPartsInfo(bool withImages = false);

        FRUInfo GetFRUInfo(string strFRUCode);

        FRUInfo[] GetFRUsInfo(bool withImages = false);

        /// <summary>
        /// Method to obtain schema for a given unit's state
        /// </summary>
        Schema GetUnitSensorStateSchema(string[] sensorsOn);

        SettingDescription[] GetModelSettingsDescriptions();

        SensorMaintenanceEntry[] GetSensorMaintenanceStatistics(string strLogFolderPath);

        SensorMaintenanceEntry[] SearchSensorMaintenanceForLevelAbove(string strLogFolderPath, SensorMaintenanceLevel minLevel);

        /// <summary>
        /// Method to obtain suggested setting values
        /// </summary>
        object GetSuggestedSettingValue(SuggestedSetting settingType, object objParam);
    }

    /// <summary>
    /// Dispatch-only like IControlEvents, without DispId attributes, so member order fixes the
    /// DISPIDs. Add new members after LogParseProgress.
    /// </summary>
    [ComVisible(true)]
    [Guid("4804D5EB-F47B-4D23-B995-399295C31AC3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMaintenanceEvents
    {
        void ErrorOccurred(object sender, ErrorOccurredEventArgs e);

        void LogParseProgress(object sender, LogParseProgressEventArgs e);
    }

    [ComVisible(true)]
    [Guid("9DB03F00-8074-433E-8827-30396B25DAE7")]
    public interface INoteProcessed
    {
        Note Note { get; }
    }

    [ComVisible(true)]
    [Guid("7C76BA0E-B1E4-4D6B-9A64-5A10E738DFF1")]
    public interface ISettings : IDisposable
    {
        event ErrorOccurredDelegate ErrorOccurred;

        event ServiceRestartRequiredDelegate ServiceRestartRequired;

        /// <summary>
        /// Initialization
        /// </summary>
        void Init(SupportedModel model);

        /// <summary>
        /// Read model settings
        /// </summary>
        bool ReadSettings();

        /// <summary>
        /// Save the model settings associated to the current model into the generic settings holder
        /// </summary>
        bool SaveSettings(SettingEntry[] settings);

        /// <summary>
        /// Save the model setting associated to the current model into the generic settings holder
        /// </summary>
        bool SaveSetting(SettingEntry setting);

        /// <summary>
        /// Obtain the settings read from the ReadSettings. Must be called only once the ReadSettings returned true
        /// </summary>
        SettingEntry[] CurrentSettings { get; }
    }

    /// <summary>
    /// Dispatch-only without DispId attributes, so the order of ErrorOccurred and
    /// ServiceRestartRequired fixes their DISPIDs.
    /// </summary>
    [ComVisible(true)]
    [Guid("F5E7A110-39E8-43C3-B50D-6F9849DC4F49")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISettingsEvents
    {
        void ErrorOccurred(object sender, ErrorOccurredEventArgs e);

        void ServiceRestartRequired(object sender, CommandExecutedEventArgs e);
    }
}
