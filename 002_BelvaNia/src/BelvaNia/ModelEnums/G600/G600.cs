/*
 * Names fixed integer values in small enums for destinations, positions, reset areas and modes.
 * The types keep no state and call nothing, so other code uses them only by casting to and from
 * their numbers. Every member has an explicit value, and several sets skip numbers, so each value
 * must stay as written.
 */
namespace BelvaNia.ModelEnums.G600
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

    public enum DamageDestinationXJ
    {
        Default = 0,
        SuspectCassette = 4,
        DamagedCassette = 6,
        SameAsGenuine = 7,
    }

    public enum DispenseOrder
    {
        OnNumber = 0,
        OnValue = 1,
    }

    public enum FeedingStorage
    {
        Escrow = 0,
        PreAcceptor = 1,
    }

    /// <summary>
    /// No member is 0, so a default-initialized field of this type matches no name. An int such as
    /// 2 still casts without error and prints as 2.
    /// </summary>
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

    public enum RetractCountMode
    {
        RetractItems = 0,
        RetractOperations = 1,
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
    }

    public enum SuspectDestinationDP
    {
        Reject = 2,
        SuspectCassette = 4,
        SameAsGenuine = 7,
    }

    public enum SuspectDestinationIV
    {
        Escrow = 0,
        Reservoir = 1,
        SuspectCassette = 4,
    }

    public enum SuspectDestinationWC
    {
        Escrow = 0,
        Reject = 2,
        SuspectCassette = 4,
    }

    public enum SuspectDestinationXJ
    {
        Reject = 2,
        Captured = 3,
        SuspectCassette = 4,
        SameAsGenuine = 7,
    }

    public enum SuspectPosition
    {
        None = 0,
        Cassette1 = 1,
    }

    public enum ValidationModes
    {
        Real = 0,
        Test = 1,
    }
}
