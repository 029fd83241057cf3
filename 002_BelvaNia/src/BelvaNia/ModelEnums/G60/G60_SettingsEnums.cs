namespace BelvaNia.ModelEnums.G60
{
    // The values of the G60 D-Level settings (G60Settings) and of the parameters Maintenance decodes, that were missing.
    // Destinations follow the device's codes: 0 exit slot, 1 escrow, 2 not-clear, 3 counterfeit, 4 damaged cassette,
    // 5 same as genuine, 6 reject cassette, 7 cash box, 8 reservoir.

    public enum LoadingCassetteRetries
    {
        None = 0,
        One = 1,
        Two = 2,
        Three = 3,
    }

    public enum InsertionSlotRetries
    {
        None = 0,
        One = 1,
        Two = 2,
        Three = 3,
    }

    public enum CassettePickOperations
    {
        StopAfterEscrow = 0,
        ContinueAfterEscrow = 1,
    }

    public enum SerailNumberComparsionModes
    {
        None = 0x00,
        India = 0x01,
        Canada = 0x02,
        China = 0x04,
    }

    public enum ResetOperationModes
    {
        Normal = 0,
        WithoutNoteRemoval = 1,
    }

    public enum ReplenishFeedSpeeds
    {
        High = 0,
        Low = 1,
    }

    public enum RetrieveNotePicture
    {
        None = 0,
        BMP = 1,
        RAW = 2,
    }

    public enum SuspectDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        NotClearCassette = 2,
        RejectCassette = 6,
        Reservoir = 8,
    }

    public enum DamageDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        DamagedCassette = 4,
        SameAsGenuine = 5,
        RejectCassette = 6,
        Reservoir = 8,
    }

    public enum CounterfeitDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        CounterfeitCassette = 3,
        RejectCassette = 6,
        Reservoir = 8,
    }

    public enum UnrecognizedDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
        Reservoir = 8,
    }

    public enum SuspectDestinationCL
    {
        NotClearCassette = 2,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum DamageDestinationCL
    {
        DamagedCassette = 4,
        SameAsGenuine = 5,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum CounterfeitDestinationCL
    {
        CounterfeitCassette = 3,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum UnrecognizedDestinationCL
    {
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum SuspectDestinationWC
    {
        ExitSlot = 0,
        NotClearCassette = 2,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum DamageDestinationWC
    {
        ExitSlot = 0,
        DamagedCassette = 4,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum CounterfeitDestinationWC
    {
        ExitSlot = 0,
        CounterfeitCassette = 3,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum UnrecognizedDestinationWC
    {
        ExitSlot = 0,
        RejectCassette = 6,
        CashBox = 7,
        Reservoir = 8,
    }

    public enum EntrySlotTimingOn
    {
        Off = 0,
        OnCommandReception = 1,
        OnNoteInsertionComplete = 2,
    }

    public enum EntrySlotTimingOff
    {
        OnNoteRemoval = 0,
        OnShutterClose = 1,
    }

    public enum ExitSlotTimingOn
    {
        Off = 0,
        OnCommandReception = 1,
        OnNoteTransportedToReservior = 2,
    }

    public enum IndicatorSlotTimingOn
    {
        Off = 0,
        OnCommandReception = 1,
        OnNoteTransported = 2,
    }

    public enum ReceiptOperationDestinations
    {
        CounterfeitCassette = 1,
        NotClearCassette = 2,
        DamagedCassette = 4,
    }

    public enum RollbackOperationDestinations
    {
        CounterfeitCassette = 1,
        NotClearCassette = 2,
    }

    public enum CassetteFullDestinations
    {
        None = 0,
        ExitSlot = 4,
    }
}
