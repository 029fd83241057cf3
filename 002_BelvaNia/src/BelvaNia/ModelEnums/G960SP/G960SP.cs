/*
 * Assigns explicit integer values to the names for accept functions, note levels, destinations,
 * positions and check modes; the types hold no state. The Damage sets use Reject 2, Retract 3,
 * DamagedCassette 6 and SameAsUnrecognized 8. The Genuine and Unrecognized sets use CassetteA 19
 * and RejectA to RejectC 21 to 23. The Grafiti sets keep 33 to 35 and 255, so RejectA is 21 in one
 * enum and 33 in another.
 */
namespace BelvaNia.ModelEnums.G960SP
{
    public enum AcceptFunctionDD
    {
        InsertionAndDeposit = 0,
        Insertion = 1,
        Deposit = 2,
    }

    public enum AcceptFunctionIV
    {
        InsertionAndValidation = 0,
        Insertion = 1,
        Validation = 2,
        InsertionAndCollection = 5,
    }

    public enum AcceptFunctionS3
    {
        InsertionAndReplenish = 0,
        Insertion = 1,
        Replenish = 2,
    }

    public enum BlackListedNoteLevel
    {
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
    }

    public enum CountSpeedMode
    {
        Standard = 0,
        Low = 1,
    }

    public enum CounterfeitDestinationXX
    {
        DoNotCategorize = 0,
        SameAsUnrecognized = 255,
    }

    /// <summary>
    /// SameAsUnrecognized is 8 here but 255 in the G960DL set of the same name, so a value written
    /// for one cannot be cast into the other.
    /// </summary>
    public enum DamageDestinationDD
    {
        Reject = 2,
        Retract = 3,
        CashPocket = 5,
        DamagedCassette = 6,
        SameAsUnrecognized = 8,
    }

    public enum DamageDestinationDP
    {
        Reject = 2,
        Retract = 3,
        DamagedCassette = 6,
        SameAsUnrecognized = 8,
    }

    /// <summary>
    /// Escrow is 4 here but 6 in the Genuine, Grafiti, NotClear and Unrecognized sets of this
    /// namespace. Likewise, CashPocket is 5 here but 4 in UnrecognizedDestinationIV. Casting Escrow
    /// (4) into UnrecognizedDestinationIV therefore yields CashPocket.
    /// </summary>
    public enum DamageDestinationIV
    {
        Escrow = 4,
        CashPocket = 5,
        SameAsUnrecognized = 8,
    }

    public enum DamageDestinationMJ
    {
        Reject = 2,
        Retract = 3,
        DamagedCassette = 6,
        SameAsUnrecognized = 8,
    }

    public enum DamageDestinationRJ
    {
        Reject = 2,
        Retract = 3,
        DamagedCassette = 6,
        SameAsUnrecognized = 8,
    }

    public enum DamageDestinationWC
    {
        Reject = 2,
        Retract = 3,
        SameAsGenuine = 7,
        SameAsUnrecognized = 8,
    }

    /// <summary>
    /// Cassette1 to Cassette4 are 0 to 3, and CassetteA jumps to 128. The feeding and storing sets
    /// number the same cassettes from 1, so Cassette1 is 0 here and 1 there.
    /// </summary>
    public enum DamagedPosition
    {
        Cassette1 = 0,
        Cassette2 = 1,
        Cassette3 = 2,
        Cassette4 = 3,
        CassetteA = 128,
    }

    public enum FeedingPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
    }

    public enum GenuineDestinationMJ
    {
        Cassette = 0,
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    public enum GenuineDestinationRJ
    {
        Cassette = 0,
        Escrow = 6,
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    public enum GenuineDestinationS3
    {
        Cassette = 0,
        PathCheckRoll = 7,
    }

    public enum GrafitiDestinationDD
    {
        SameAsDamaged = 0,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum GrafitiDestinationIV
    {
        SameAsDamaged = 0,
        Escrow = 6,
        SameAsUnrecognized = 255,
    }

    public enum ImageMode
    {
        NoImage = 0,
        SerialNumberImage = 1,
        CharacterAreaImage = 5,
    }

    /// <summary>
    /// As in G960DL, 4 | 128 = 132 has no name, since the type lacks the Flags attribute.
    /// </summary>
    public enum MechControlMode
    {
        DisableShutter = 4,
        DisableCashPocket = 128,
    }

    public enum NotClearDestinationIV
    {
        DoNotCategorize = 0,
        Escrow = 6,
        SameAsUnrecognized = 255,
    }

    public enum NotClearDestinationWC
    {
        DoNotCategorize = 0,
        CashPocket = 4,
        SameAsUnrecognized = 255,
    }

    public enum NotClearDestinationXX
    {
        DoNotCategorize = 0,
        SameAsUnrecognized = 255,
    }

    /// <summary>
    /// Has a member with the same name as the enum, which C# allows; it is written
    /// NotDispensableError.NotDispensableError and has value 1.
    /// </summary>
    public enum NotDispensableError
    {
        CashUnitError = 0,
        NotDispensableError = 1,
    }

    /// <summary>
    /// Starts at 1, so 0, the default value, has no name.
    /// </summary>
    public enum NotRecognizedNoteLevel
    {
        Level1 = 1,
        Level2 = 2,
    }

    public enum PathCheckMode
    {
        Normal = 0,
        TestSheet = 1,
        RealNote = 2,
    }

    public enum PathCheckOnReset
    {
        TestEndOK = 0,
        TestEndError = 1,
        DoNotTest = 2,
    }

    public enum PathCheckOnRetract
    {
        StoreEndOK = 0,
        StoreEndError = 1,
        DoNotStore = 2,
    }

    public enum PathCheckOperation
    {
        NoErrorCheck = 0,
        ErrorCheck = 1,
        NoPathCheck = 2,
    }

    public enum RemainingMediaCheckMode
    {
        DoNotCheck = 0,
        CashPocketCheck = 1,
        AllRollsCheck = 3,
        NoShutterIfEmpty = 4,
    }

    public enum ReportInfo
    {
        DamageReason = 1,
        NoteData = 128,
    }

    public enum Roll3Setting
    {
        Escrow2 = 0,
        PathCheck = 1,
    }

    /// <summary>
    /// Declared without an access modifier, so it is internal to the assembly.
    /// </summary>
    enum RollbackMode
    {
        Rollback = 0,
        ReturnRejectedNotes = 1,
    }

    public enum ShutterInsertCloseMode
    {
        WhenCompleted = 0,
        OnTimeout = 1,
    }

    public enum ShutterPresentCloseMode
    {
        AllNotesTaken = 0,
        OnTimeout = 1,
    }

    /// <summary>
    /// CashBox is 27, the value G960DL gives Collection in its StoringPosition.
    /// </summary>
    public enum StoringPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        CassetteA = 9,
        CashBox = 27,
    }

    public enum UnrecognizedDestinationDD
    {
        CashPocket = 4,
        Reservoir = 5,
    }

    public enum UnrecognizedDestinationIV
    {
        CashPocket = 4,
        Reservoir = 5,
    }

    public enum UnrecognizedDestinationRJ
    {
        Escrow = 6,
        CassetteA = 19,
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    public enum UnrecognizedDestinationS3
    {
        CashPocket = 4,
        PathCheckRoll = 7,
        CassetteA = 19,
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    public enum UnrecognizedDestinationTC
    {
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    public enum UnrecognizedDestinationXX
    {
        CassetteA = 19,
        RejectA = 21,
        RejectB = 22,
        RejectC = 23,
    }

    /// <summary>
    /// Numbered like DamagedPosition, 0 to 3 and then 128 for CassetteA, so Cassette1 equals the
    /// type's default.
    /// </summary>
    public enum UnrecognizedPosition
    {
        Cassette1 = 0,
        Cassette2 = 1,
        Cassette3 = 2,
        Cassette4 = 3,
        CassetteA = 128,
    }

    public enum ValidationModes
    {
        Real = 0,
        Test = 1,
    }

    public enum WithdrawNoteCountMode
    {
        FedNotes = 0,
        StoredNotes = 1,
    }
}
