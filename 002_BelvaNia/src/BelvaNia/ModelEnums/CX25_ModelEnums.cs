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

    internal enum DeviceError : ushort
    {
        NoError = 0,
        ConnectError,
        DisconnectError,
        ReconnectError,
        ControllerInvalidState,
        ControllerIsBusy,
        GetStatusFailed,
        GetCashUnitsFailure,
        SetCashUnitInfoError,
        DispenseHardwareError,
        DispenseInvalidState,
        ImpossibleToDispense,
        ImpossibleToRollback,
        InsertInvalidState,
        CanCancelInvalidState,
        PurgeHardwareError,
        ResetHardwareError,
        UpdateFirmwareHardwareError,
        UnsupportedCommand,
    }
}
