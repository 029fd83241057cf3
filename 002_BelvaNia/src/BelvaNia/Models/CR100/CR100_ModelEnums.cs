using System.Runtime.InteropServices;

namespace BelvaNia.Models.CR100
{
    internal enum CoinProgramming
    {
        GetCoinIssue = 243,
        GetCurrencyCode = 244,
        RemoveAllCoinSignatures = 245,
        RequestExtendedCoinID= 248,
        RemoveCoinSignature = 249,
        EndPacketUpload = 253,
        UploadPacketData = 254,
        StartPacketUpload = 255,
        StartPacketUploadLongCommand = StartPacketUpload,
        StartPacketUploadShortCommand = UploadPacketData,
        FinishDownload = EndPacketUpload,
    }

    [StructLayout(LayoutKind.Sequential), ComVisible(false)]
    internal struct UploadChunk
    {
        public byte BlockNumber;
        public byte ChunkNumber;
        public byte[] Buffer;
        public int Priority; 
    }

    /// <summary>
    /// Errors of the CR100 controller, on the library's error codes (DeviceControllerBase)
    /// </summary>
    internal enum CommandExecutionError : ushort
    {
        Success = 0,
        Busy = 0x400,
        NotSupported = 0x409,
        InsufficientCash = 0x436,
        ParameterError = 0x435,
        NoControl = 0x425,
        NotInitialized = 0x413,
        InvalidState = 0x42D,
        WrongDevice = 0x446,
        ProcessingError = 0x440,
        CommandFail = 0x442,
        LongPollNotSupported = 0x430,
    }

    /// <summary>
    /// The parts that TestSolenoids and TestMotors drive: a bit of the solenoid bytes, a motor number, the run speed
    /// </summary>
    internal enum TestingDevice : byte
    {
        AcceptSol = 0x01,
        Aflap = 0x02,
        DeviceCoinBoxCloseSol = 0x04,
        CarouselSol1 = 0x01,
        CarouselSol2 = 0x02,
        CarouselSol3 = 0x04,
        CarouselSol4 = 0x08,
        CarouselSol5 = 0x10,
        CarouselSol6 = 0x20,
        CarouselSol7 = 0x40,
        CarouselSol8 = 0x80,
        SingletonMotor = 1,
        ConveyerMotor = 2,
        CarouselMotor = 3,
        RotorMotor = 4,
        RunSpeed = 100,
    }

    /// <summary>
    /// Bits of the activity (facility) status that GetActivityStatus answers
    /// </summary>
    [System.Flags]
    internal enum FacilityStatusBit : byte
    {
        ValidatorIdleStatus = 0x01,
        ChangerIdleStatus = 0x02,
        InhibitStatusChange = 0x04,
        OptionMaintenanceStatus = 0x08,
        ReturnDeviceActionStatus = 0x10,
        HalfwayEjectActionStatus = 0x20,
    }

    /// <summary>
    /// Bits of the opto states that GetOptoStates answers
    /// </summary>
    internal enum OptoDevice : byte
    {
        ShutterClosedOpto = 0x01,
        DeviceCoinBoxCloseOpto = 0x02,
    }

    internal enum FirmwareUpdateStatus : byte
    {
        CanUpdateFirmware = 0x01,
    }

    /// <summary>
    /// Driver errors that the controller tells apart
    /// </summary>
    internal enum SpecialCCTReply : byte
    {
        NotPresent = 4,
    }

    /// <summary>
    /// A hopper's balance as GetHopperBalance answers it: the coin (country, value, issue) and the count
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct HOPPER
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Country;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Denomination;
        public byte Issue;
        public ushort Count;
    }
}
