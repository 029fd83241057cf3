/*
 * Marshals as a fixed 1692-byte block: two 32-bit fields (8 bytes), followed by inline arrays of
 * 948, 76 and 660 bytes with no padding between them.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct NoteSignatureHeader
    {
        public uint DataLength;
        public uint Validation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 948, ArraySubType = UnmanagedType.I1)]
        public byte[] Various;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 76, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 660, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;
    }
}
