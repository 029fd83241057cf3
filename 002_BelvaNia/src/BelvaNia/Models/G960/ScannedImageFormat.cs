/*
 * Pack = 1 removes padding, so the marshaled block is six 4-byte ints (24 bytes) plus 738358 image
 * bytes, 738382 bytes in all.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct ScannedImageFormat
    {
        public int ImgDataSize;
        public int Res1;
        public int Position;
        public int HorizontalDots;
        public int VerticalDots;
        public int Res2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 738358, ArraySubType = UnmanagedType.I1)]
        public byte[] ImgData;
    }
}
