namespace BelvaNia.Models.GSR50
{
    /// <summary>
    /// Numbering of the elements of the GSR50's factory parameters (I3, J1, J2, J8's A1): the number the first one is
    /// offset by
    /// </summary>
    internal static class Fac
    {
        public const uint Base = 0;
    }
}
