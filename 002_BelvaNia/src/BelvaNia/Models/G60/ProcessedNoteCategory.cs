using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Values are explicit and 5 is unassigned. Casting a raw number can yield an undefined member,
    /// so check with Enum.IsDefined when converting.
    /// </summary>
    [ComVisible(false)]
    internal enum ProcessedNoteCategory
    {
        /// <summary>
        /// Genuine note
        /// </summary>
        Genuine = 0,

        /// <summary>
        /// Damaged note
        /// </summary>
        Damaged = 1,

        /// <summary>
        /// Note partly outside the transports
        /// </summary>
        NotClearly = 2,

        Suspect = 3,

        /// <summary>
        /// NotRecognized = The note has not been recognizd by the system. Usually seen where the note has a printed mark to.
        /// indicate that it has been used.
        /// </summary>
        NotRecognized = 4,

        /// <summary>
        /// Category de test
        /// </summary>
        Test = 6,     // Category de test ("Test Notes")

        NoValidation = 7,
    }
}
