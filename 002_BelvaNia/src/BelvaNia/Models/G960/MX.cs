/*
 * Mirrors an unmanaged record of a byte-array time, three note counters and reserved words, for
 * marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    /// <summary>
    /// With Pack = 1 and no padding, the marshalled size is 8 + 3×4 + 5×4 = 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct MX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
        public Byte[] ClearedTime;
        public UInt32 FedNotes;
        public UInt32 StoredNotes;
        public UInt32 PassedNotes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U4)]
        public UInt32[] Reserved;
    }
}
