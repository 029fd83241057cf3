namespace BelvaNia.ModelEnums.G60
{
    public enum CounterfeitPositions
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
    }

    public enum DamagedPositions
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
    }

    public enum EscrowPositions
    {
        NoEscrow = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
        FullEscrow1 = 9,
        FullEscrow4 = 14,
    }

    public enum FeedingPosition
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
        Cassette1 = 5,
        Cassette2 = 6,
    }

    public enum StoringPosition
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
    }

    public enum SuspectPositions
    {
        None = 0,
        Stacker1 = 1,
        Stacker2 = 2,
        Stacker3 = 3,
        Stacker4 = 4,
    }
}
