/*
 * Places a 1692-byte signature header in front of a fixed 31800-byte image buffer, 33492 bytes in
 * total.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    [ComVisible(false)]
    internal struct NoteSignatureData
    {
        public NoteSignatureHeader Header;      // ヘッダ（管理番号付き）
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31800, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageSerial;              // 紙幣Signatureイメージデータ
    }
}
