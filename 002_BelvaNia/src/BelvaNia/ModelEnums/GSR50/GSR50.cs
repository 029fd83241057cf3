/*
 * Names integer values for this namespace's settings: note destinations and positions by stacker,
 * cassette and cash box, lamp and slot timing, dispense validation, and picture formats. The enums
 * hold no state, and code elsewhere converts numbers to and from them. Every set is int-backed
 * except CompareSerialNumbers, which is byte-backed. A few sets use single-bit values that combine
 * with |.
 */
namespace BelvaNia.ModelEnums.GSR50
{
    /// <summary>
    /// Members are 0 and distinct single bits. Without the Flags attribute, AcceptCash |
    /// DispenseCash gives 5, which ToString prints as 5 rather than as names. HasFlag still works
    /// on it.
    /// </summary>
    public enum AutorecoveryCommands
    {
        None = 0,
        AcceptCash = 0x01,
        ScanMedia = 0x02,
        DispenseCash = 0x04,
    }

    public enum CashBoxStorageAction
    {
        NormalPush = 0,
        PrePush = 1,
    }

    public enum CassetteFullDestinations
    {
        ExitSlot = 4,
    }

    public enum ChequePictureFormat
    {
        BMP_200x100_DPI = 0,
        BMP_200x200_DPI = 1,
        TIFF_200x200_DPI = 2,
    }

    /// <summary>
    /// Byte-backed with single-bit members, so India | China is 0x05 and fits in one byte. Casting
    /// an int outside 0 to 255 into this type keeps only the low byte in an unchecked context.
    /// </summary>
    public enum CompareSerialNumbers : byte
    {
        None = 0x00,
        India = 0x01,
        Canada = 0x02,
        China = 0x04,
    }

    public enum CounterfeitDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        CounterfeitCassette = 3,
        RejectCassette = 6,
    }

    public enum CounterfeitDestinationS1
    {
        CounterfeitCassette = 3,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum CounterfeitDestinationWC
    {
        ExitSlot = 0,
        CounterfeitCassette = 3,
        RejectCassette = 6,
        CashBox = 7,
    }

    /// <summary>
    /// ExceptBox1 and ExceptBox2 take 7 and 8, between the stackers and the cash boxes.
    /// DamagedPositions reuses the same numbers but leaves 7 and 8 out.
    /// </summary>
    public enum CounterfeitPositions
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
        ExceptBox1 = 7,
        ExceptBox2 = 8,
        CashBox1 = 9,
        CashBox2 = 10,
        CashBox3 = 11,
    }

    public enum DamageDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        DamagedCassette = 4,
        SameAsGenuine = 5,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum DamageDestinationS1
    {
        DamagedCassette = 4,
        SameAsGenuine = 5,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum DamageDestinationWC
    {
        ExitSlot = 0,
        DamagedCassette = 4,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum DamagedPositions
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
        CashBox1 = 9,
        CashBox2 = 10,
        CashBox3 = 11,
    }

    public enum DispenseOrder
    {
        OnNumber = 0,
        OnValue = 1,
    }

    public enum DispenseValidationModeDL
    {
        NoValidation = 0,
        ValidateAll = 1,
        ValidateLoadingCassette = 2,
    }

    /// <summary>
    /// DoNotValidate (1) is declared after DoNotValidateStackers (2); Enum.GetValues still returns
    /// them in the order 0, 1, 2.
    /// </summary>
    public enum DispenseValidationModeSP
    {
        ValidateAll = 0,
        DoNotValidateStackers = 2,
        DoNotValidate = 1,
    }

    public enum DisplayLampLight1
    {
        Setting0 = 0,
        Setting1 = 1,
        Setting2 = 2,
    }

    /// <summary>
    /// Skips 1, so Setting1 of DisplayLampLight1 cast to this type matches no name.
    /// </summary>
    public enum DisplayLampLight2
    {
        Setting0 = 0,
        Setting2 = 2,
        Setting3 = 3,
    }

    public enum EntrySlotBlinkingOn
    {
        OnFirstNoteInsertion = 0,
        OnInsertComplete = 1,
    }

    public enum EntrySlotDispenseLighting
    {
        Off = 0,
        AfterTransport = 1,
        DuringAndAfterTransport = 2,
    }

    public enum EntrySlotLandingOn
    {
        OnCashInReception = 0,
        OnInsertComplete = 1,
    }

    public enum EscrowPositions
    {
        NoEscrow = 0,
        Stacker1F = 1,
        Stacker2F = 2,
        Stacker3F = 3,
        FullEscrow1 = 8,
    }

    public enum ExitSlotTimingOn
    {
        Off = 0,
        OnCommandReception = 1,
        OnNoteTransported = 2,
        OnNoteTransportedEmptyEntrySlot = 3,
    }

    /// <summary>
    /// Stackers are 1 to 6 and cassettes 7 to 9, while EscrowPositions numbers the front stackers 1
    /// to 3. Stacker2F is therefore 3 here but 2 there.
    /// </summary>
    public enum FeedingPosition
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
        Cassette1 = 7,
        Cassette2 = 8,
        Cassette3 = 9,
    }

    public enum NotClearDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        NotClearCassette = 2,
        DamagedCassette = 4,
        RejectCassette = 6,
    }

    public enum NotClearDestinationS1
    {
        NotClearCassette = 2,
        DamagedCassette = 4,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum NotClearDestinationWC
    {
        ExitSlot = 0,
        NotClearCassette = 2,
        DamagedCassette = 4,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum NotClearPositions
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
        ExceptBox1 = 7,
        ExceptBox2 = 8,
        CashBox1 = 9,
        CashBox2 = 10,
        CashBox3 = 11,
    }

    public enum NotDispensableMode
    {
        TryToDispense = 0,
        CompleteWithError = 1,
        CompleteWithErrorAndStatus = 2,
    }

    /// <summary>
    /// Both is 3, the bitwise OR of NoteSortedCIM 1 and NoteSortedCDM 2. A test such as (events
    /// &amp; NoteSortedCIM) != 0 holds for Both as well as for NoteSortedCIM.
    /// </summary>
    public enum NoteStoredEvents : int
    {
        None = 0,
        NoteSortedCIM = 1,
        NoteSortedCDM = 2,
        Both = 3,
    }

    public enum ReceiptOperationDestinations
    {
        CounterfeitCassette = 1,
        NotClearCassette = 2,
        DamagedCassette = 4,
    }

    /// <summary>
    /// Values lie between 129 and 160 and are not consecutive, so none is 0 and a default value
    /// matches no name.
    /// </summary>
    public enum RegularCassetteFullDestinations
    {
        Stacker1F = 129,
        Stacker1R = 130,
        Stacker2F = 132,
        Stacker2R = 136,
        Stacker3F = 144,
        Stacker3R = 160,
    }

    public enum RejectPositions
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
        ExceptBox1 = 7,
        ExceptBox2 = 8,
        CashBox1 = 9,
        CashBox2 = 10,
        CashBox3 = 11,
    }

    public enum ReplenishmentMethods
    {
        ByNoteCount = 0,
        UntilNoteDetected = 1,
    }

    /// <summary>
    /// None is 0 and the others are single bits, so BMP | RAW gives 3, which has no name here.
    /// </summary>
    public enum RetrieveNotePicture
    {
        None = 0,
        BMP = 1,
        RAW = 2,
        EnhanceRaw = 4,
    }

}
