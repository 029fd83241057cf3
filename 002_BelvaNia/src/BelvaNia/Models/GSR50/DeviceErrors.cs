namespace BelvaNia.Models.GSR50
{
    /// <summary>
    /// Errors of the GSR50 controller, by group
    /// </summary>
    internal static class DeviceErrors
    {
        internal static class StandardErrors
        {
            public const ushort ErrorTimeout = 20500;
        }

        internal static class DispenseMethodErrors
        {
            public const ushort ErrorNoterefusedoverEjectLimit = 20510;
        }
    }
}
