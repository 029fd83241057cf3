/*
 * Marshaling layout of one raw note image: a 5112-byte reserved block, six 32-bit header words
 * starting at offset 5112, then a fixed image buffer, 24720 bytes in all.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    [ComVisible(false)]
    internal struct NoteImageRAW
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5112, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved1;        // 予約
        public uint ImageSize;          // イメージサイズ（0の場合は紙幣なし）
        public uint ImageType;          // 6bit-Gray or 1bitRGB
        public uint Reserved3;          // 予約
        public uint Width;              // 幅
        public uint Height;             // 高さ
        public uint Reserved4;          // 予約
        /// <summary>
        /// All 19584 bytes are always marshaled, so read ImageSize for how much of this buffer is
        /// meant as image.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19584, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageData;        // イメージデータ(変動長：ヘッダを含まない純粋なイメージデータ)
    }
}
