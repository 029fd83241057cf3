/*
 * Groups counts of unrecognized and test notes, seven reserved bytes and a denomination count,
 * with no explicit packing given.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct GX
    {
        public UInt16 UnrecognizedNotes;
        public UInt16 TestNotes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.I1)]
        public Byte[] Reserved;
        public Byte DenomCount;
    }
}
