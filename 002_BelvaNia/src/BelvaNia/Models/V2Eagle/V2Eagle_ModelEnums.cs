namespace BelvaNia.Models.V2Eagle
{
    /// <summary>
    /// Errors of the V2Eagle controller, on the library's error codes (DeviceControllerBase)
    /// </summary>
    internal static class ErrorCodes
    {
        public const ushort ErrorSuccess = 0;
        public const ushort ErrorDeviceHardware = 4;
        public const ushort ErrorCommandBusy = 0x402;
        public const ushort ErrorNoConnection = 0x401;
        public const ushort ErrorUnsupported = 0x409;
        public const ushort ErrorCannotClear = 0x40C;
        public const ushort ErrorNoControl = 0x425;
        public const ushort ErrorInvalidState = 0x42D;
        public const ushort ErrorUnsupportedPosition = 0x436;
        public const ushort ErrorHardware = 0x440;
    }
}
