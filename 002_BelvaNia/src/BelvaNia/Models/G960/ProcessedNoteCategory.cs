/*
 * Codes run from 0 to 7 with 5 left unused, so a raw value of 5 maps to no member.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal enum ProcessedNoteCategory
    {
        Genuine = 0,

        Damaged = 1,

        NotClearly = 2,

        Suspect = 3,

        NotRecognized = 4,

        Test = 6,

        NoValidation = 7,
    }
}
