/*
 * Describes a fixed 160-byte block of 80 unsigned 16-bit counters, laid out for marshaling between
 * managed code and raw memory. Sequential layout with Pack = 1 places each field right after the
 * previous one with no padding. Declaration order and the SizeConst of each reserved array
 * therefore fix every counter's byte offset. Named counters come in feed, store, category, reason,
 * reject and note-sign groups, separated by reserved gaps that hold later groups at their offsets.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.GSR50
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct G0
    {
        public ushort FeedCountEntrySlot;
        public ushort Reserved1;
        public ushort FeedCountEscrow;
        public ushort FeedCountDualRecycling1Front;
        public ushort FeedCountDualRecycling1Rear;
        public ushort FeedCountDualRecycling2Front;
        public ushort FeedCountDualRecycling2Rear;
        public ushort FeedCountDualRecycling3Front;
        public ushort FeedCountDualRecycling3Rear;
        public ushort FeedCountLoadingCassette1;
        public ushort FeedCountLoadingCassette2;
        public ushort FeedCountLoadingCassette3;

        /// <summary>
        /// Four reserved words fill bytes 24 to 31, so StoreCountExitSlot begins at byte 32;
        /// removing or resizing this array would shift every later counter.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved2;

        public ushort StoreCountExitSlot;
        public ushort Reserved3;
        public ushort StoreCountEscrow;
        public ushort StoreCountDualRecycling1Front;
        public ushort StoreCountDualRecycling1Rear;
        public ushort StoreCountDualRecycling2Front;
        public ushort StoreCountDualRecycling2Rear;
        public ushort StoreCountDualRecycling3Front;
        public ushort StoreCountDualRecycling3Rear;

        /// <summary>
        /// Reserved words at bytes 50 to 53 put StoreCountCashBox1 at byte 54.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved4;

        public ushort StoreCountCashBox1;
        public ushort StoreCountCashBox2;
        public ushort StoreCountExceptionBox1;
        public ushort StoreCountExceptionBox2;
        public ushort StoreCountCashBox3;
        public ushort CategoryCountGenuine;
        public ushort CategoryCountDamaged;
        public ushort CategoryCountNotRecognized;
        public ushort CategoryCountNotClearly;
        public ushort CategoryCountSuspectCounterfeit;
        public ushort CategoryCountTestNotes;

        /// <summary>
        /// Two reserved words at bytes 76 to 79 place the reason counters at byte 80.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved6;

        public ushort ReasonCountDoubleNoteLoadingCassette1;
        public ushort ReasonCountLongNote;
        public ushort ReasonCountSkewedNote;
        public ushort ReasonCountShortNote;
        public ushort ReasonCountTooCloseNote;
        public ushort ReasonCountSuspectCounterfeitNote;
        public ushort ReasonCountDoubleNoteLoadingCassette2;
        public ushort ReasonCountOthers;
        public ushort ReasonCountDoubleNoteLoadingCassette3;

        /// <summary>
        /// Seven reserved words span bytes 98 to 111, so the reject counters start at byte 112.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved7;

        public ushort RejectCountDualRecycling1Front;
        public ushort RejectCountDualRecycling1Rear;
        public ushort RejectCountDualRecycling2Front;
        public ushort RejectCountDualRecycling2Rear;
        public ushort RejectCountDualRecycling3Front;
        public ushort RejectCountDualRecycling3Rear;
        public ushort RejectCountLoadingCassette1;
        public ushort RejectCountLoadingCassette2;
        public ushort NoteSignDataCountGenuine;
        public ushort NoteSignDataCountDamaged;
        public ushort Reserved8;
        public ushort NoteSignDataCountNotClearly;
        public ushort NoteSignDataCountSuspectCounterfeit;

        /// <summary>
        /// Reserved words at bytes 138 to 143 put RejectCountLoadingCassette3 at byte 144, apart
        /// from the other reject counters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved9;

        public ushort RejectCountLoadingCassette3;

        /// <summary>
        /// Trailing seven words span bytes 146 to 159, bringing the struct to 160 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U2)]
        public ushort[] Reserved10;
    }
}
