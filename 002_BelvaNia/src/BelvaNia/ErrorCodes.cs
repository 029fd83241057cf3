namespace BelvaNia
{
    /// <summary>
    /// Error codes the controllers report through usErrorCode, ErrorOccurredEventArgs and CommandExecutedEventArgs
    /// </summary>
    internal static class ErrorCodes
    {
        public const ushort WFS_SUCCESS = 0;
        public const ushort ErrorSuccess = 0;
        public const ushort ERROR_NOERROR = 0;

        public const ushort ErrorHardware = 20100;
        public const ushort ErrorDeviceHardware = 20101;
        public const ushort ErrorNoConnection = 20102;
        public const ushort ErrorNoControl = 20103;
        public const ushort ErrorCommandBusy = 20104;
        public const ushort ErrorInvalidState = 20105;
        public const ushort ErrorCannotClear = 20106;
        public const ushort ErrorUnsupported = 20107;
        public const ushort ErrorUnsupportedPosition = 20108;
        public const ushort UNKNOWN_ERROR = 20109;

        public const ushort ERR_PARAMETERS = 20120;
        public const ushort ERR_ALLOC_MEMORY = 20121;
        public const ushort ERR_EXCHANGE_RETRACT = 20122;
        public const ushort ERR_EXCHANGE_MINISELFAUDIT = 20123;

        public const ushort INITIAL_CONDITIONS_ID_TRANSPORT_DI = 20140;
        public const ushort INITIAL_CONDITIONS_ID_TRANSPORT_D = 20141;
        public const ushort INITIAL_CONDITIONS_ID_TRANSPORT_T = 20142;
        public const ushort G60_START_SCANNING_IN_ERROR_INSERT_TRANSPORT_DISPENSE = 20143;
        public const ushort G60_START_SCANNING_IN_ERROR_TRANSPORT = 20144;
        public const ushort G60_DEVICE_ERROR = 20145;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_1st_DISPENSE = 20146;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_2nd_DISPENSE = 20147;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_3rd_DISPENSE = 20148;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_4th_DISPENSE = 20149;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_5th_DISPENSE = 20150;
        public const ushort G60_CONFIGURED_SET_UP_ERROR_6th_DISPENSE = 20151;
    }
}
