namespace BelvaNia.ModelEnums.F56_F53
{
    public enum FeedingPosition
    {
        None = 0,
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
    }
}
