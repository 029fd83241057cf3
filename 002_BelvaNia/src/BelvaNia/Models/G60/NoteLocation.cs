using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Values are explicit and not contiguous: 3 and 5 are unassigned. Casting a raw integer can
    /// therefore give an undefined member, so check with Enum.IsDefined when converting.
    /// </summary>
    [ComVisible(false)]
    internal enum NoteLocation
    {
        /// <summary>
        /// Entry slot
        /// </summary>
        EntrySlot = 0,

        /// <summary>
        /// Exit slot
        /// </summary>
        ExitSlot = 1,

        /// <summary>
        /// Stacker-1 upper part. Capable of storing 50 notes. Only usable during merging
        /// </summary>
        Stacker1 = 2,

        Stacker2 = 4,

        /// <summary>
        /// Stacker-3 upper part. Capable of storing 1500 notes
        /// </summary>
        Stacker3 = 6,

        Stacker4 = 7,

        /// <summary>
        /// Cassette-1. Capable of storing a maximum of 2500 notes
        /// </summary>
        Cassette1 = 8,

        /// <summary>
        /// Cassette-2. Capable of storing a maximum of 2500 notes
        /// </summary>
        Cassette2 = 9,

        /// <summary>
        /// Cash box. Capable of storing a maximum of 5000 notes
        /// </summary>
        CashBox = 10,
    }
}
