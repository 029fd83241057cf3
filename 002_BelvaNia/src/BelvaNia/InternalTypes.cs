namespace BelvaNia
{
    // The library's internal types that its files use and that were missing.

    /// <summary>
    /// Kind of an entry in the control library's binary log (written by CLevelLogEntry, read by Maintenance)
    /// </summary>
    internal enum LogEntryType
    {
        ComponentVersion = 0x00,
        Command = 0x01,
        CommandEvent = 0x02,
        UnitEvent = 0x03,
        ErrorEvent = 0x04,
        NoteProcessedEvent = 0x05
    }
}
