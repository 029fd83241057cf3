/*
 * Maps names to explicit integer values for destinations, positions, reset areas, retry modes and
 * validation modes, with no state. Each enum here also appears under G730SP with the same values,
 * except that the three position sets add Cassette4.
 */
namespace BelvaNia.ModelEnums.G750SP
{
    public enum DamageDestinationDP
    {
        Reject = 0,
        SuspectCassette = 4,
        DamagedCassette = 6,
        SameAsGenuine = 7,
    }

    public enum DamageDestinationWC
    {
        Reject = 0,
        SuspectCassette = 4,
        SameAsGenuine = 7,
    }

    public enum DamageDestinationWP
    {
        Reject = 2,
        SameAsGenuineNotes = 7,
        SameAsUnrecognizedNotes = 8,
    }

    public enum DamageDestinationXJ
    {
        Default = 0,
        SuspectCassette = 4,
        DamagedCassette = 6,
        SameAsGenuine = 7,
    }

    /// <summary>
    /// Values 0, 2, 4, 8 and 32 are not consecutive, so a position cannot be stepped to the next by
    /// adding one.
    /// </summary>
    public enum DamagedPosition
    {
        Cassette1 = 0,
        Cassette2 = 2,
        Cassette3 = 4,
        Cassette4 = 8,
        CassetteA = 32,
    }

    public enum FeedingPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        CassetteA = 6,
    }

    public enum ResetAreaCDM
    {
        RetractToRetractUnit = 1,
        RetractToPreAcceptor = 5,
        RetractToReject = 7,
    }

    public enum ResetAreaCIM
    {
        RetractToRetractUnit = 1,
        RetractToRecycle = 4,
        RetractToPreAcceptor = 5,
    }

    public enum RetryModeWC
    {
        NoRetry = 0,
        RetryToCassette = 1,
        RetryToReject = 2,
    }

    public enum StoringPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        CassetteA = 6,
    }

    public enum ValidationModes
    {
        Real = 0,
        Test = 1,
    }
}
