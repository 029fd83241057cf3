/*
 * Packs per-cassette counting parameters byte by byte, with no alignment padding, ahead of a fixed
 * table of 128 denomination codes.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct B1
    {
        public Byte TargetCassette;
        public Byte NotesCategory;
        public Byte CountingSetting;
        public UInt16 Count;
        public Byte Status;
        public UInt16 NumberOfDenominations;
        /// <summary>
        /// 32 * 4 yields 128 UInt32 codes, or 512 bytes; with Pack = 1 the table starts at byte 8,
        /// right after the two-byte NumberOfDenominations, so the struct is 520 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32 * 4, ArraySubType = UnmanagedType.U4)]
        public UInt32[] DenominationCode;
    }
}
