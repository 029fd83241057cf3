namespace BelvaNia
{
    /// <summary>
    /// Reason of a D-Level progress report: element 2 of its F0 parameter
    /// </summary>
    internal enum SendFactor : byte
    {
        None = 0,
        InsertNotes = 1,
        NotesInserted = 2,
        ShutterOpenEnd = 3,
        ChangeDirection = 4
    }
}
