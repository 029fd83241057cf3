namespace BelvaNia.Models.G960
{
    /// <summary>
    /// Errors of the G960 controller when a command cannot be executed in the current condition
    /// </summary>
    internal enum ErrorCodesG : ushort
    {
        ACCEPTED_NOTES_CMD_EXECUTING = 20400,
        ACCEPTED_NOTES_ERROR = 20401,
        ACCEPT_CMD_EXECUTING = 20402,
        ACCEPT_INVALID_CU_STATE = 20403,
        ACCEPT_NOT_ASYNC_EXEC = 20404,
        CANCEL_NOT_POSSIBLE = 20405,
        CLOSE_SHUTTER_EXECUTING = 20406,
        CMD_EXECUTING = 20407,
        DISP_CMD_EXECUTING = 20408,
        DISP_INVALID_CU_STATE = 20409,
        EMPTY_CMD_EXECUTING = 20410,
        EMPTY_INVALID_CU_STATE = 20411,
        EXTRACT_DEVICE_LOG_CMD_EXECUTING = 20412,
        EXTRACT_TRN_CMD_EXECUTING = 20413,
        GET_REF_UNIT_CMD_EXECUTING = 20414,
        GET_STATUS_CMD_EXECUTING = 20415,
        NOTE_SIGNATURE_CMD_EXECUTING = 20416,
        NO_CONNECTION = 20417,
        OPEN_SHUTTER_EXECUTING = 20418,
        PORTIO_CMD_EXECUTING = 20419,
        REPLENISH_CMD_EXECUTING = 20420,
        REPLENISH_INVALID_CU_STATE = 20421,
        RESET_CMD_EXECUTING = 20422,
        ROLLBACK_CMD_EXECUTING = 20423,
        ROLLBACK_NOT_ASYNC_EXEC = 20424,
        SCAN_CMD_EXECUTING = 20425,
        SCAN_FOLDER_ERROR = 20426,
        SET_UNIT_CMD_EXECUTING = 20427,
        UPDATEFW_DIRECTORY_ERROR = 20428
    }

    /// <summary>
    /// Errors of the G960 controller found in the state of the device and its settings
    /// </summary>
    internal enum ControllerError : ushort
    {
        OK = 0,
        CashUnitMissing = 20451,
        CashUnitMissingAndOpenR = 20452,
        CashUnitRemoved = 20453,
        CassetteRemovedForServicing = 20454,
        DeviceNotOperational = 20455,
        DirectDepositPriority0Incorrect = 20456,
        DirectDepositPriority1Incorrect = 20457,
        DirectDepositPriority2Incorrect = 20458,
        DirectDepositPriority3Incorrect = 20459,
        FeedingPriority0Invalid = 20460,
        FeedingPriority1Invalid = 20461,
        FeedingPriority2Invalid = 20462,
        FeedingPriority3Invalid = 20463,
        FeedingPriority4Invalid = 20464,
        FeedingPriority5Invalid = 20465,
        FeedingPriority6Invalid = 20466,
        FeedingPriority7Invalid = 20467,
        HardwareError = 20468,
        HardwareErrorOpenR = 20469,
        Inconsistency = 20470,
        SafeDoorAlreadyOpen = 20471,
        StoringPriority0Invalid = 20472,
        StoringPriority1Invalid = 20473,
        StoringPriority2Invalid = 20474,
        StoringPriority3Invalid = 20475,
        StoringPriority4Invalid = 20476,
        StoringPriority5Invalid = 20477
    }

    /// <summary>
    /// Errors of the G960 controller when preparing a dispense
    /// </summary>
    internal enum ASBRAError : ushort
    {
        NONE = 0,
        HAS_NO_CASH_TO_DISPENSE = 20491,
        UNSUPPORTED_REQUEST = 20492
    }

    /// <summary>
    /// Result codes of the G960 controller's connection commands
    /// </summary>
    internal static class QuarevoError
    {
        public const ushort NoError = 0;
    }
}
