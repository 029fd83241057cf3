/*
 * Gives names to integer values for accept functions, note destinations, positions, shutter modes
 * and check modes; nothing here holds state or runs code. Many destination sets share one
 * numbering: Cassette 0, CashPocket 5, Escrow 6, RejectA to RejectC 7 to 9, and SameAsUnrecognized
 * 255. Because of that, casting a member from one of these sets into another keeps its name
 * whenever both sets define it. The Unrecognized sets other than WC number their cassettes 17 to
 * 22.
 */
namespace BelvaNia.ModelEnums.G750DL
{
    public enum AcceptFunctionIV
    {
        InsertionAndValidation = 0,
        Insertion = 1,
        Validation = 2,
        DirectDeposit = 3,
        NoteDataCollection = 5,
    }

    /// <summary>
    /// Low is 2 and no member is 1, so an int 1 cast into this type matches no name.
    /// </summary>
    public enum CountSpeedMode
    {
        Standard = 0,
        Low = 2,
    }

    /// <summary>
    /// Only 0 and 255 are named; any other int cast into the type gives an unnamed value.
    /// </summary>
    public enum CounterfeitDestinationXX
    {
        DoNotCategorize = 0,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationDP
    {
        Cassette = 0,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationIV
    {
        Cassette = 0,
        CashPocket = 5,
        Escrow = 6,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationMJ
    {
        Cassette = 0,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        SameAsUnrecognized = 255,
    }

    public enum DamageDestinationRJ
    {
        Cassette = 0,
        CashPocket = 5,
        Escrow = 6,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        SameAsUnrecognized = 255,
    }

    /// <summary>
    /// Has no Cassette member, so a 0 cast from a sibling destination enum matches no name here.
    /// </summary>
    public enum DamageDestinationWC
    {
        CashPocket = 5,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        SameAsUnrecognized = 255,
    }

    public enum FeedingPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        Cassette5 = 5,
        CassetteA = 6,
    }

    public enum GenuineDestinationMJ
    {
        Cassette = 0,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
    }

    public enum GenuineDestinationRJ
    {
        Cassette = 0,
        CashPocket = 5,
        Escrow = 6,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
    }

    public enum GrafitiDestinationIV
    {
        SameAsDamaged = 0,
        CashPocket = 5,
        Escrow = 6,
    }

    /// <summary>
    /// Members are declared out of numeric order. Enum.GetValues and Enum.GetNames list them sorted
    /// by value (1, 128, 129), not in declaration order.
    /// </summary>
    public enum MechControlMode
    {
        ShutterOnly = 129,
        CashPocketOnly = 128,
        ShutterAndCashPocket = 1,
    }

    public enum MechanicalPreparationMode
    {
        None = 0,
        DepositPrepare = 1,
        DispensePrepare = 2,
        AcceptPrepare = 3,
        CashPocketPrepare = 4,
    }

    public enum NotClearDestinationIV
    {
        DoNotCategorize = 0,
        CashPocket = 5,
        Escrow = 6,
        SameAsUnrecognized = 255,
    }

    public enum NotClearDestinationWC
    {
        DoNotCategorize = 0,
        CashPocket = 5,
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
    /// Has no access modifier, so it is internal by default. It can be used only within this
    /// assembly and cannot appear in the signature of a public member.
    /// </summary>
    enum RollbackMode
    {
        Rollback = 0,
        ReturnRejectedNotes = 1,
    }

    public enum SNReadImageMode
    {
        NoImage = 0,
        SerialNumberImage = 1,
        FullImage = 5,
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

    public enum SignatureCategory
    {
        Genuine = 0,
        Suspect = 3,
        Counterfeit = 4,
    }

    public enum StoringPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        Cassette5 = 5,
        CassetteA = 6,
    }

    /// <summary>
    /// Reject values 7 to 9 match the Damage sets, but cassettes start at 17. A cassette cast from
    /// StoringPosition (1 to 6) therefore lands on no name here.
    /// </summary>
    public enum UnrecognizedDestinationDP
    {
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        Cassette1 = 17,
        Cassette2 = 18,
        Cassette3 = 19,
        Cassette4 = 20,
        Cassette5 = 21,
        CassetteA = 22,
    }

    public enum UnrecognizedDestinationMJ
    {
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        Cassette1 = 17,
        Cassette2 = 18,
        Cassette3 = 19,
        Cassette4 = 20,
        Cassette5 = 21,
        CassetteA = 22,
    }

    public enum UnrecognizedDestinationPC
    {
        CashPocket = 5,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        Cassette1 = 17,
        Cassette2 = 18,
        Cassette3 = 19,
        Cassette4 = 20,
        Cassette5 = 21,
        CassetteA = 22,
    }

    public enum UnrecognizedDestinationRJ
    {
        CashPocket = 5,
        Escrow = 6,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
        Cassette1 = 17,
        Cassette2 = 18,
        Cassette3 = 19,
        Cassette4 = 20,
        Cassette5 = 21,
        CassetteA = 22,
    }

    /// <summary>
    /// Unlike the other Unrecognized sets, CassetteA is 0 here rather than 22. A CassetteA cast
    /// from one of them gives 22, which has no name in this type.
    /// </summary>
    public enum UnrecognizedDestinationWC
    {
        CassetteA = 0,
        RejectA = 7,
        RejectB = 8,
        RejectC = 9,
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
