namespace BelvaNia
{
    /// <summary>
    /// Kind of a currency a device reports: a note it handles, or one it only dumps
    /// </summary>
    internal enum CurrencyType
    {
        Normal = 0,
        Dump = 1
    }
}
