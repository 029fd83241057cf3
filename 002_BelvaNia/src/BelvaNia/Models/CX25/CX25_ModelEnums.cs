/*
 * Command codes, protocol identifiers and error codes for the CX25 controller, held as plain enum
 * values. The commands are split into audit, status and execution groups. DeviceError is typed as
 * ushort so that its members fit the shared error-code space.
 */
namespace BelvaNia.Models.CX25
{
    internal enum CX25AuditCommands
    {
        AuditDump = 0x41,
    }

    internal enum CX25StatusCommands
    {
        EnableSound = 8,
        DisableSound = 9,
        HopperEmptyStatus = 10,
        MachineReset = 27,
        SetHopperConfigCustom = 32,
        ClearRollerPulseWidth = 48,
        GetRollerPulseWidth = 49,
        SetHopperConfigTest1 = 65,
        SetHopperConfigTest2 = 66,
        GetLowCoinStatus = 97,
        ClearHopperHistory = 99,
        GetLastDispensedAmount = 100,
        GetMachineError1 = 101,
        GetDispenseBelowAmount = 109,
        GetExitFaultByHopper = 102,
        GetSerialNumber = 103,
        GetHistoryHopper1 = 104,
        GetHistoryHopper2 = 105,
        GetHistoryHopper3 = 106,
        GetHistoryHopper4 = 107,
        GetHistoryHopper5 = 108,
        /// <summary>
        /// Hopper history codes are not contiguous: 104 to 108 cover hoppers 1 to 5, 109 is already
        /// GetDispenseBelowAmount, and so hoppers 6 to 8 sit at 110 to 112.
        /// </summary>
        GetHistoryHopper6 = 110,
        GetHistoryHopper7 = 111,
        GetHistoryHopper8 = 112,
        GetFaultByHopper = 113,
        ResetMachineStatus = 114,
        GetMachineStatus = 115,
        GetUSBProductID = 116,
        GetMachineError2 = 117,
        GetFirmwareVersion = 118,
        GetBootLoaderVersion = 119,
        GetHopperFileVersion = 120,
        UpdateLowCoinStatus = 121,
        UpdateHopperSensorStatus = 122,
        GetHopperConfiguration = 127,
    }

    internal enum CX25ExeCommands
    {
        DispenseByAmount = 0x43,
        SetHistory = 0x48,
        SetDispenseBelowAmount = 0x4D,
        DispenseByAmountOverride = 0x4F,
        DispenseByHopper = 0x50,
        DispenseRemainingAmountByHopper = 0x52,
        SpinByHopper = 0x53,
    }
    internal enum CX25Protocols
    {
        BaseTelequip = 0x00,
        USB = 0x02,
        /// <summary>
        /// Members without a value count up from USB = 2, so Hammer is 3, Safeway is 6 and
        /// AutoConfig is 13. Inserting a member here renumbers every member after it, and no member
        /// has the value 1.
        /// </summary>
        Hammer,
        Dispense,
        Leafbure,
        Safeway,
        Verifone,
        P_8_N_1,
        IBM3680,
        BCD_2,
        BCD_4,
        SNOOP,
        AutoConfig,
    }

    /// <summary>
    /// Errors of the CX25 controller, on the library's error codes (DeviceControllerBase)
    /// </summary>
    internal enum DeviceError : ushort
    {
        /// <summary>
        /// Several codes match the CR100 error set: 0x400 is Busy there and 0x425 is NoControl.
        /// </summary>
        NoError = 0,
        DispenseInvalidState = 0x300,
        ControllerIsBusy = 0x400,
        ConnectError = 0x401,
        DisconnectError = 0x402,
        GetStatusFailed = 0x403,
        GetCashUnitsFailure = 0x404,
        SetCashUnitInfoError = 0x405,
        ResetHardwareError = 0x406,
        DispenseHardwareError = 0x407,
        InsertInvalidState = 0x40A,
        PurgeHardwareError = 0x40C,
        CanCancelInvalidState = 0x40E,
        ImpossibleToRollback = 0x411,
        ReconnectError = 0x415,
        ControllerInvalidState = 0x425,
        UnsupportedCommand = 0x430,
        UpdateFirmwareHardwareError = 0x433,
        ImpossibleToDispense = 0x3225,
    }
}
