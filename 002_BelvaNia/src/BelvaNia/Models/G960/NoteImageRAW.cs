/*
 * Maps a fixed 24720-byte block: 5112 leading bytes, then six 32-bit fields such as image size,
 * type, width and height, then 19584 inline image bytes.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct NoteImageRAW
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5112, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved1;
        public uint ImageSize;
        public uint ImageType;
        public uint Reserved3;
        public uint Width;
        public uint Height;
        public uint Reserved4;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19584, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageData;
    }
}
