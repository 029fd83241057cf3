/*
 * Integer enumerations for validation modes, sanity checks and note destinations. The three
 * unrecognized-note destination sets agree on the names they share: ExitSlot is 0, RejectCassette
 * is 6 and CashBox is 7 wherever they occur.
 */
namespace BelvaNia.ModelEnums.GSR50
{
    public enum ValidationModes
    {
        Real = 0,
        Test = 1
    }

    public enum SanityCheck
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
    }

    public enum UnrecognizedDestinationWC
    {
        ExitSlot = 0,
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum UnrecognizedDestinationS1
    {
        RejectCassette = 6,
        CashBox = 7,
    }

    public enum UnrecognizedDestinationIV
    {
        ExitSlot = 0,
        Escrow = 1,
    }

    public enum RollbackOperationDestinations
    {
        CounterfeitCassette = 1,
        NotClearCassette = 2,
    }

    /// <summary>
    /// None is 0, and the six positions run from 1 to 6, two for each stacker number.
    /// </summary>
    public enum StoringPosition
    {
        None = 0,
        Stacker1F = 1,
        Stacker1R = 2,
        Stacker2F = 3,
        Stacker2R = 4,
        Stacker3F = 5,
        Stacker3R = 6,
    }
}
