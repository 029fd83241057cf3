/*
 * Gives explicit integer values to the names for accept functions, destinations by note category,
 * positions, and image, check and shutter modes; the enums share no state and run nothing. The
 * destination sets reuse one numbering: Cassette 0, CashPocket 4, Reservoir 5, Escrow 6,
 * PathCheckRoll 7, RejectA to RejectC 33 to 35, Collection 39, SameAsUnrecognized 255. Casting
 * between two of them keeps the name wherever both define it. Value 0 is the exception: it is
 * Cassette in some sets and SameAsDamaged or DoNotCategorize in others. These numbers differ from
 * the same-named G750DL enums, where CashPocket is 5 and RejectA is 7.
 */
namespace BelvaNia.ModelEnums.G960DL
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

    /// <summary>
    /// Low is 1 here but 2 in G750DL, so the same name does not give the same number across
    /// namespaces.
    /// </summary>
    public enum CountSpeedMode
    {
        Standard = 0,
        Low = 1,
    }

    /// <summary>
    /// Has a single member, 0, which is also the default value; any other number cast in has no
    /// name.
    /// </summary>
    public enum CounterfeitDestinationDD
    {
        DoNotCategorize = 0,
    }

    public enum CounterfeitDestinationS3
    {
        DoNotCategorize = 0,
    }

    public enum CounterfeitDestinationXX
    {
        DoNotCategorize = 0,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationDD
    {
        Cassette = 0,
        CashPocket = 4,
        Reservoir = 5,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationDP
    {
        Cassette = 0,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationIV
    {
        CashPocket = 4,
        Reservoir = 5,
        Escrow = 6,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationMJ
    {
        Cassette = 0,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationRJ
    {
        Cassette = 0,
        Escrow = 6,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationS3
    {
        PathCheckRoll = 7,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    /// <summary>
    /// Has no member for 0, so a default-initialized value of this type matches no name.
    /// </summary>
    public enum DamageDestinationTC
    {
        Collection = 39,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationWC
    {
        CashPocket = 4,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationWP
    {
        CashPocket = 4,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        SameAsUnrecognized = 255,
    }

    /// <summary>
    /// CassetteA is 9 here, while the Unrecognized sets use 25 for CassetteA, so a position value
    /// cannot be cast straight into a destination set.
    /// </summary>
    public enum FeedingPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        CassetteA = 9,
    }

    public enum GenuineDestinationMJ
    {
        Cassette = 0,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
    }

    public enum GenuineDestinationRJ
    {
        Cassette = 0,
        Escrow = 6,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
    }

    public enum GenuineDestinationS3
    {
        /// <summary>
        /// Only Cassette (0) and PathCheckRoll (7) exist. Any other number cast in, such as RejectA
        /// 33 from UnrecognizedDestinationS3, has no name here.
        /// </summary>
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
    /// Neither member is 0. Combining them gives 4 | 128 = 132, which has no name because the type
    /// lacks the Flags attribute, so ToString prints 132.
    /// </summary>
    public enum MechControlMode
    {
        DisableShutter = 4,
        DisableCashPocket = 128,
    }

    public enum NotClearDestinationDD
    {
        DoNotCategorize = 0,
    }

    public enum NotClearDestinationIV
    {
        DoNotCategorize = 0,
        Escrow = 6,
        SameAsUnrecognized = 255,
    }

    public enum NotClearDestinationS3
    {
        DoNotCategorize = 0,
    }

    public enum NotClearDestinationWC
    {
        DoNotCategorize = 0,
        CashPocket = 4,
        SameAsUnrecognized = 255,
    }

    public enum NotClearDestinationWP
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

    public enum PathCheckMode
    {
        Normal = 0,
        TestSheet = 1,
        RealNote = 2,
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

    /// <summary>
    /// DamageReason | NoteData is 129; without the Flags attribute it prints as a number.
    /// </summary>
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
    /// Declared without an access modifier, so it is internal, like the G750DL copy.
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
    /// Collection is 27 here but 39 in the destination sets, and CassetteA is 9 here versus 25
    /// there. Storing and destination values therefore cannot be converted by a plain cast.
    /// </summary>
    public enum StoringPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        CassetteA = 9,
        Collection = 27,
    }

    /// <summary>
    /// Has no member for 0, so default(UnrecognizedDestinationDD) matches no name.
    /// </summary>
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
        CashPocket = 4,
        Reservoir = 5,
        Escrow = 6,
        CassetteA = 25,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        Collection = 39,
    }

    public enum UnrecognizedDestinationS3
    {
        CashPocket = 4,
        PathCheckRoll = 7,
        CassetteA = 25,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
    }

    public enum UnrecognizedDestinationTC
    {
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        Collection = 39,
    }

    public enum UnrecognizedDestinationWC
    {
        CassetteA = 25,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
        Collection = 39,
    }

    public enum UnrecognizedDestinationXX
    {
        CassetteA = 25,
        RejectA = 33,
        RejectB = 34,
        RejectC = 35,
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
