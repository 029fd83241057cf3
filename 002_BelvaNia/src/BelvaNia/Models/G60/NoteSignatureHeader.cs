/*
 * Sequential marshaling layout of a 1692-byte header: two 32-bit words at offsets 0 and 4, then
 * byte blocks at offsets 8, 956 and 1032.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    [ComVisible(false)]
    internal struct NoteSignatureHeader
    {
        public uint DataLength;                         // データ長
        public uint Validation;                         // 検証データ
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 948, ArraySubType = UnmanagedType.I1)]
        public byte[] Various;                          // その他データ部
        /// <summary>
        /// This 76-byte block always starts at offset 956, whatever the content of the blocks
        /// around it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 76, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;                     // 管理番号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 660, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;                         // 予約
    }
}
