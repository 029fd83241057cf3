namespace BelvaNia.Models.Cashlogy1000
{
    /// <summary>
    /// Errors of the Cashlogy1000 controller, on the library's error codes (DeviceControllerBase); 32000 is a cancel
    /// </summary>
    internal enum ControllerErrorCodes : ushort
    {
        None = 0,
        Busy = 0x400,
        ConnectionError = 0x401,
        DisconnectionError = 0x402,
        CannotGetState = 0x403,
        CannotGetUnits = 0x404,
        CannotSetUnits = 0x405,
        CannotDispenseCash = 0x407,
        CannotAcceptCash = 0x40A,
        CannotEmptyUnit = 0x40C,
        CannotRefillUnit = 0x40D,
        CannotCancel = 0x40E,
        ReconnectionError = 0x415,
        CouldNotExecute = 0x425,
        AcceptCashNotStarted = 0x42D,
        CannotUpdateFirmware = 0x433,
        TimerTimeout = 0x442,
        CannotDispenseAmount = 0x3225,
        Cancelled = 32000,
    }
}
