/*
 * Fixed-layout structs that map raw G60 data blocks field by field. Sequential layout with Pack =
 * 1 places each field directly after the one before it, so every byte offset follows only from the
 * declared order and the ByValArray sizes.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// G0 marshals as 80 UInt16 values, which is 160 bytes. The Reserved arrays fill gaps so that
    /// later counters keep their place; for example, StoreCountExitSlot lands at byte 32, after 9
    /// feed counters and 7 reserved words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct G0
    {
        public UInt16 FeedCountEntrySlot;
        public UInt16 Reserved1;
        public UInt16 FeedCountEscrow;
        public UInt16 FeedCountStacker1;
        public UInt16 FeedCountStacker2;
        public UInt16 FeedCountStacker3;
        public UInt16 FeedCountStacker4;
        public UInt16 FeedCountCassette1;
        public UInt16 FeedCountCassette2;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = 7)]
        public UInt16[] Reserved2;
        public UInt16 StoreCountExitSlot;
        public UInt16 Reserved3;
        public UInt16 StoreCountEscrow;
        public UInt16 StoreCountStacker1;
        public UInt16 StoreCountStacker2;
        public UInt16 StoreCountStacker3;
        public UInt16 StoreCountStacker4;
        public UInt16 Reserved4;
        public UInt16 StoreCountCashBox;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = 7)]
        public UInt16[] Reserved5;
        /// <summary>
        /// This field sits at byte 64, after the 32 words of feed and store counters.
        /// </summary>
        public UInt16 CategoryCountGenuine;
        public UInt16 CategoryCountDamaged;
        public UInt16 CategoryCountNotRecognized;
        public UInt16 CategoryCountNotClearly;
        public UInt16 CategoryCountSuspectCounterfeit;
        public UInt16 CategoryCountTestNotes;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = 2)]
        public UInt16[] Reserved6;
        public UInt16 ReasonCountDoubleNoteLoadingCassette1;
        public UInt16 ReasonCountLongNote;
        public UInt16 ReasonCountSkewedNote;
        public UInt16 ReasonCountShortNote;
        public UInt16 ReasonCountTooCloseNote;
        public UInt16 ReasonCountSuspectCounterfeitNote;
        public UInt16 ReasonCountDoubleNoteLoadingCassette2;
        public UInt16 ReasonCountOthers;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = 10)]
        public UInt16[] Reserved7;
        /// <summary>
        /// This field sits at byte 116. From here through Reserved9 are the last 22 words, which
        /// end the block at byte 160.
        /// </summary>
        public UInt16 RejectCountStacker1;
        public UInt16 RejectCountStacker2;
        public UInt16 RejectCountStacker3;
        public UInt16 RejectCountStacker4;
        public UInt16 RejectCountCassette1;
        public UInt16 RejectCountCassette2;
        public UInt16 NoteSignDataCountGenuine;
        public UInt16 NoteSignDataCountDamaged;
        public UInt16 Reserved8;
        public UInt16 NoteSignDataCountNotClearly;
        public UInt16 NoteSignDataCountSuspectCOunterfeit;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = 11)]
        public UInt16[] Reserved9;
    }

    /// <summary>
    /// GX takes 12 bytes: two UInt16 counts at bytes 0 and 2, seven reserved bytes, and DenomCount
    /// alone at byte 11.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct GX
    {
        public UInt16 UnrecognizedNotes;
        public UInt16 TestNotes;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 7)]
        public byte[] Reserved;
        public byte DenomCount;
    }

    /// <summary>
    /// BX takes 516 bytes: four single bytes, then DenominationCode at byte 4 as 128 UInt32
    /// entries. The array always marshals 128 entries, whatever value NumberOfDenominations holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct BX
    {
        public byte NotesCategory;
        public byte Reserved;
        public byte Mode;
        public byte NumberOfDenominations;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128, ArraySubType = UnmanagedType.U4)]
        public UInt32[] DenominationCode;
    }
}
