namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Errors of the G60 controller when a command cannot be executed in the current condition
    /// </summary>
    internal enum ErrorConditions : ushort
    {
        AcceptError = 20200,
        CancelError = 20201,
        CloseShutterError = 20202,
        DisconnectError = 20203,
        DispenseError = 20204,
        EmptyUnitError = 20205,
        ExerciseMotorError = 20206,
        ExerciseSolenoidError = 20207,
        ExtractLogError = 20208,
        ExtractTransactionsError = 20209,
        GetCashUnitsError = 20210,
        GetIOPortError = 20211,
        GetNoteSignatureError = 20212,
        GetStateError = 20213,
        InvalidFWFolder = 20214,
        NoConnection = 20215,
        OpenShutterError = 20216,
        RefillUnitError = 20217,
        ResetUnitError = 20218,
        RollbackAcceptError = 20219,
        ScanMediaError = 20220,
        SetAcceptedNotesError = 20221,
        SetCashUnitError = 20222
    }

    /// <summary>
    /// Errors of the G60 controller when checking a dispense request
    /// </summary>
    internal enum DispenserErrorCode : ushort
    {
        MaxBillLimit = 20240
    }
}
