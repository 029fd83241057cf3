/*
 * Pairs a NoteSignatureHeader with a 31800-byte inline array, and both are marshaled in sequence
 * as one fixed-size block.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct NoteSignatureData
    {
        public BelvaNia.Models.G960.NoteSignatureHeader Header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31800, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageSerial;
    }
}
