/*
 * Fixed 40-byte marshaling layout with no padding: eight raw bytes, one 32-bit count at offset 8,
 * then seven reserved 32-bit words.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct MX
    {
        /// <summary>
        /// Kept as a byte array rather than a ulong, so callers must assemble the 64-bit value
        /// themselves.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
        public byte[] ClearedTime;      // Cashin処理可能経過時間（64bit、100ns Unit）
        public uint NotesFed;           // 入金紙幣数（枚数）
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.I4)]
        public uint[] Reserved;         // 予約
    }
}
