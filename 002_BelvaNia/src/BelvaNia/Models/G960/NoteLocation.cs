/*
 * Names note locations with explicit, non-contiguous values.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal enum NoteLocation
    {
        Cassette1 = 0,

        Cassette2 = 1,

        Cassette3 = 2,

        Cassette4 = 3,

        Cassette5 = 4,

        Cassette6 = 5,

        Cassette7 = 6,

        Cassette8 = 7,

        /// <summary>
        /// Values 9, 10, 15 and 19 to 21 have no member, so casting a raw number can give an
        /// undefined value; Enum.IsDefined can check for this.
        /// </summary>
        CassetteA = 8,

        CashPocket = 11,

        Reservoir = 12,

        Escrow = 13,

        Escrow2 = 14,

        RejectA = 16,

        RejectB = 17,

        RejectC = 18,

        Collection = 22,
    }
}
