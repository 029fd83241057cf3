/*
 * Packed layout of one scanned note side: six 32-bit header words taking 24 bytes, then a fixed
 * 738358-byte image buffer, 738382 bytes per side.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Pack = 1 keeps every field at the byte offset noted beside it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct ScannedImageFormat
    {
        public int ImgDataSize;             // 0  Data Size
        public int Res1;                    // 4  Reserve
        public int Position;                // 8  紙幣の先端位置 (Slantの大小で変化
        public int HorizontalDots;          // 12 水平 Dot数
        public int VerticalDots;            // 16 垂直 Dot数
        public int Res2;                    // 20 Reserve
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 738358, ArraySubType = UnmanagedType.I1)]
        public byte[] ImgData;              // 24 イメージデータ (1nibble=2pixel)
    }
}
