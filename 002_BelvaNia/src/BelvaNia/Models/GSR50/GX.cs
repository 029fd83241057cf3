/*
 * Holds two ushort counts, seven reserved bytes and a byte count; default sequential layout yields
 * exactly twelve unpadded bytes.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.GSR50
{
    [ComVisible(false)]
    internal struct GX
    {
        public ushort UnrecognizedNotes;
        public ushort TestNotes;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;

        public byte DenomCount;
    }
}
