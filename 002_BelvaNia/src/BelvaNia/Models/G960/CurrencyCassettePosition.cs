/*
 * Numbers the nine cassette positions as Int32 values: 1 to 8 for the numbered cassettes and 9 for
 * cassette A.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal enum CurrencyCassettePosition : Int32
    {
        Cassette1 = 1,
        Cassette2 = 2,
        Cassette3 = 3,
        Cassette4 = 4,
        Cassette5 = 5,
        Cassette6 = 6,
        Cassette7 = 7,
        Cassette8 = 8,
        CassetteA = 9
    }
}
