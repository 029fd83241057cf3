/*
 * Mirrors a byte-packed block of 104 unsigned 16-bit counters, 208 bytes in all, for marshalling.
 * It holds feed and store counts per destination, reject-bin and cash-box counts, note category
 * and reject reason counts, estimated unrecognized overlap counts, per-cassette reject counts and
 * note sign data counts. Declaration order alone sets each field's offset, so the reserved fields
 * and arrays hold every named counter at its position. The destination groups use one order: cash
 * pocket, a reserved or reservoir slot, two escrows, cassettes 1 to 8, then cassette A.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    /// <summary>
    /// Pack = 1 places each field directly after the previous one. Every field here is two bytes
    /// wide, so offsets run 0, 2, 4 and onward, and Marshal.SizeOf gives 208 for this struct.
    /// Multi-byte values keep the platform's native byte order when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct G0
    {
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCashPocket;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountEscrow1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountEscrow2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette3;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette4;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette5;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette6;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette7;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassette8;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 FeedCountCassetteA;
        /// <summary>
        /// Three reserved words pad the feed group from 13 to 16 words. The feed counters therefore
        /// fill bytes 0 to 31, with FeedCountCassetteA at offset 24, and the store group starts at
        /// byte 32. A default G0 leaves this array and every other reserved array null, and
        /// changing SizeConst shifts every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved3;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCashPocket;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved4;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountEscrow1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountEscrow2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette3;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette4;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette5;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette6;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette7;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassette8;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCassetteA;
        /// <summary>
        /// The same three-word padding ends the store group, so the store counters fill bytes 32 to
        /// 63 in the feed group's destination order, with StoreCountCassette1 at offset 40 and
        /// StoreCountCassetteA at 56.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved6;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountRejectA;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountRejectB;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountRejectC;
        /// <summary>
        /// Pads the three reject counters at bytes 64 to 69 out to a six-word group, which places
        /// StoreCountCashBox at offset 76 and its reserved partner at 78.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved7;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 StoreCountCashBox;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved8;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountGenuine;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountDamaged;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountNotRecognized;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountNotClearly;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountSuspectCounterfeit;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 CategoryCountTestNotes;
        /// <summary>
        /// Two reserved words bring the six category counters at bytes 80 to 91 up to eight words,
        /// so ReasonCountDoubleNote starts at offset 96. The reason group that follows is also
        /// eight words, three of them reserved, and ends at byte 111.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved9;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 ReasonCountDoubleNote;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 ReasonCountLongNote;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 ReasonCountSkewedNote;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved10;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 ReasonCountTooCloseNote;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved11;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 Reserved12;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 ReasonCountOthers;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCashPocket;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapReservoir;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapEscrow1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapEscrow2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette3;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette4;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette5;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette6;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette7;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassette8;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 EstUnrecOverlapCassetteA;
        /// <summary>
        /// Seven reserved words follow the 13 overlap estimates at bytes 112 to 137, making a
        /// 20-word group that ends at byte 151. Unlike in the feed and store groups, the second
        /// slot here is a named reservoir counter rather than a reserved word.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved14;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette1;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette2;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette3;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette4;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette5;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette6;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette7;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassette8;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 RejectCountCassetteA;
        /// <summary>
        /// The per-cassette reject counts cover only cassettes 1 to 8 and A, at bytes 152 to 169.
        /// These three words extend the group to byte 175, so the note sign data starts at offset
        /// 176.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved16;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 NoteSignDataCountGenuine;
        /// <summary>
        /// These two words sit between the genuine count at offset 176 and the not-clearly count at
        /// 182. They take the same relative slots that Damaged and NotRecognized take in the
        /// category group.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved17;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 NoteSignDataCountNotClearly;
        /// <summary>
        /// (0 - 65535)
        /// </summary>
        public UInt16 NoteSignDataCountSuspectCounterfeit;
        /// <summary>
        /// Eleven reserved words close the struct, running from byte 186 to 207 and bringing the
        /// total to 104 words. Growing or shrinking this array changes Marshal.SizeOf(typeof(G0))
        /// and with it the number of bytes copied in or out.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U2)]
        public UInt16[] Reserved18;
    }
}
