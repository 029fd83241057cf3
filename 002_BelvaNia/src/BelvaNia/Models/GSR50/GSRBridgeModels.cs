/*
 * Managed mirrors of a banknote device's native data layouts, for passing across interop calls.
 * The two enums give the numeric codes for where a note sits and how it was classified. The
 * structs have no methods: each one fixes the byte layout that native code reads or writes. Most
 * of them use Pack = 1 or inline arrays sized by SizeConst, so field order and array lengths
 * decide every offset.
 */
using System;
using System.Runtime.InteropServices;

// ======================================================================
// GSR5x/6x 전용 구조체 및 열거형 정의
// ======================================================================

namespace BelvaNia.Models.GSR50
{
    // --- 지폐 로케이션 ID (C 코드: e_NOTE_XXX) ---
    [ComVisible(false)]
    internal enum NoteLocation
    {
        /// <summary>
        /// The values run without gaps from 0 to 15. A raw code outside that range can still be
        /// cast to NoteLocation, but the result has no named member.
        /// </summary>
        EntrySlot = 0,      // e_NOTE_ENTRY
        ExitSlot = 1,       // e_NOTE_EXIT
        DRM1Front = 2,      // e_NOTE_DRM1F
        DRM1Rear = 3,       // e_NOTE_DRM1R
        DRM2Front = 4,      // e_NOTE_DRM2F
        DRM2Rear = 5,       // e_NOTE_DRM2R
        DRM3Front = 6,      // e_NOTE_DRM3F
        DRM3Rear = 7,       // e_NOTE_DRM3R
        Cassette1 = 8,      // e_NOTE_DRM4F (Cassette 1)
        Cassette2 = 9,      // e_NOTE_DRM4R (Cassette 2)
        CashBox1 = 10,      // e_NOTE_CRB1 (Cash Box 1)
        CashBox2 = 11,      // e_NOTE_CRB2 (Cash Box 2)
        ExceptionBox1 = 12, // e_NOTE_ALM1 (Re-jected Box)
        ExceptionBox2 = 13, // e_NOTE_ALM2
        Cassette3 = 14,     // e_NOTE_DRM5 (Only for 200 pocket)
        CashBox3 = 15,       // e_NOTE_CRB3 (Only for 200 pocket)
    }

    // --- 지폐 카테고리 ID (C 코드: eCAT_XXX) ---
    [ComVisible(false)]
    internal enum ProcessedNoteCategory
    {
        /// <summary>
        /// There is no member for 5. A raw category byte of 5 casts to an unnamed value, and
        /// Enum.IsDefined returns false for it.
        /// </summary>
        Genuine = 0,  // eCAT_GENUINE (Cassette & CashBox로 스태킹)
        Damaged = 1,  // eCAT_DAMAGED (Cassette & CashBox로 스태킹)
        NotClearly = 2,  // eCAT_NOTCLEARLY (Cassette & CashBox로 스태킹)
        Suspect = 3,  // eCAT_SUSPECT (Re-jected Box로 스태킹)
        NotRecognized = 4,  // eCAT_NOTRECOGNIZED (Re-jected Box로 스태킹)
        Test = 6,  // eCAT_TEST (Cassette & CashBox로 스태킹)
        NoValidation = 7   // eCAT_NO_VALIDATION (Cassette & CashBox로 스태킹)
    }

    // --- 지폐 처리 상태 정보 ---
    [StructLayout(LayoutKind.Explicit), ComVisible(false)]
    internal struct NotesInfoParameter
    {
        /// <summary>
        /// Explicit offsets overlap on purpose. Offset 0 is shared by two names and offset 1 by
        /// three, so writing any one of them overwrites the others. The name to read depends on how
        /// the device filled the record. The last offset is 19, so the struct is 20 bytes.
        /// </summary>
        [FieldOffset(0)] public byte RecognitionGenerationCode;
        [FieldOffset(0)] public byte DenominationData;
        [FieldOffset(1)] public byte Category;
        [FieldOffset(1)] public byte SerialNumber;
        [FieldOffset(1)] public byte PubllicationCode;
        [FieldOffset(2)] public byte CurrencyCode;
        [FieldOffset(3)] public byte UnitCode;
        /// <summary>
        /// SN1 through SN15 are one byte each at offsets 4 to 18, which gives 15 serial bytes in a
        /// row.
        /// </summary>
        [FieldOffset(4)] public byte SN1;
        [FieldOffset(5)] public byte SN2;
        [FieldOffset(6)] public byte SN3;
        [FieldOffset(7)] public byte SN4;
        [FieldOffset(8)] public byte SN5;
        [FieldOffset(9)] public byte SN6;
        [FieldOffset(10)] public byte SN7;
        [FieldOffset(11)] public byte SN8;
        [FieldOffset(12)] public byte SN9;
        [FieldOffset(13)] public byte SN10;
        [FieldOffset(14)] public byte SN11;
        [FieldOffset(15)] public byte SN12;
        [FieldOffset(16)] public byte SN13;
        [FieldOffset(17)] public byte SN14;
        [FieldOffset(18)] public byte SN15;
        [FieldOffset(19)] public byte Reserved;
    };

    // --- 지폐 이미지 (C 코드: NOTE_IMAGE_RAW) ---
    [ComVisible(false)]
    internal struct NoteImageRAW
    {
        /// <summary>
        /// When this struct is marshalled to native memory, each ByValArray must have exactly its
        /// SizeConst length. For example, a 5000-byte Reserved1 raises an ArgumentException instead
        /// of being padded.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5112, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved1;
        public UInt32 ImageSize;
        public UInt32 ImageType;
        public UInt32 Reserved3;
        public UInt32 Width;
        public UInt32 Height;
        public UInt32 Reserved4;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19584, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageData;
    }

    // --- 지폐 시리얼 넘버 이미지 (C 코드: NOTE_SIGHNATURE) ---
    [ComVisible(false)]
    internal struct NoteSignatureHeader
    {
        /// <summary>
        /// The header is 8 + 948 + 76 + 660 = 1692 bytes. Moving a field or changing a size shifts
        /// where SerialNumber starts.
        /// </summary>
        public UInt32 DataLength;
        public UInt32 Validation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 948, ArraySubType = UnmanagedType.I1)]
        public byte[] Various;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 76, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 660, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;
    }
    [ComVisible(false)]
    internal struct NoteSignatureData
    {
        /// <summary>
        /// The whole record is the 1692-byte header plus 31800 image bytes, which is 33492 bytes.
        /// </summary>
        public NoteSignatureHeader Header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31800, ArraySubType = UnmanagedType.I1)]
        public byte[] ImageSerial;
    }

    // --- 통계 및 리포트 구조체 ---
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct T_DET
    {
        /// <summary>
        /// There are ten UInt32 counters, so each T_DET is exactly 40 bytes with no padding.
        /// </summary>
        public UInt32 Transactions;
        public UInt32 Total;
        public UInt32 Genuine;
        public UInt32 Damaged;
        public UInt32 NotRecognized;
        public UInt32 NotClearly;
        public UInt32 Counterfeit;
        public UInt32 Test;
        public UInt32 SetErrors;
        public UInt32 OtherErrors;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct T_REP
    {
        /// <summary>
        /// The layout is 12 bytes followed by eleven 40-byte T_DET blocks, 452 bytes in total. The
        /// order of the blocks must match the native report.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] ClearedTime;
        public T_DET Accept;
        public T_DET Deposit;
        public T_DET Rollback;
        public T_DET Dispense;
        public T_DET Capture;
        public T_DET JamReset;
        public T_DET Replenish;
        public T_DET Withdraw;
        public T_DET Reserved1;
        public T_DET Reserved2;
        public T_DET AcceptPicked;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct M3
    {
        public UInt32 Transactions;
        public UInt32 Total;
        public UInt32 Genuine;
        public UInt32 Damaged;
        public UInt32 NotRecognized;
        public UInt32 NotClearly;
        public UInt32 Counterfeit;
        public UInt32 Test;
        /// <summary>
        /// This 24-byte block keeps MaxFed at offset 56 and Errors at offset 60, so M3 is 64 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6 * 4, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;
        public UInt32 MaxFed;
        public UInt32 Errors;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct M5
    {
        /// <summary>
        /// These are six UInt32 counters, 24 bytes in total.
        /// </summary>
        public UInt32 AbnormalSkew;
        public UInt32 AbnormalApproach;
        public UInt32 AbnormalThickness;
        public UInt32 LongEdgeTooLong;
        public UInt32 ShortEdgeTooShort;
        public UInt32 SuspectCounterfeitNote;
    }

    // --- 스캔 이미지 구조체 ---
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct ScannedImageFormat
    {
        /// <summary>
        /// Each image is a 24-byte header of six ints followed by 738358 data bytes, 738382 bytes
        /// in all. Every marshalling call copies the whole array, even if ImgDataSize is smaller.
        /// </summary>
        public int ImgDataSize;
        public int Res1;
        public int Position; // 1:Front, 2:Rear
        public int HorizontalDots;
        public int VerticalDots;
        public int Res2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 738358, ArraySubType = UnmanagedType.I1)]
        public byte[] ImgData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct ScannedImagesFormat
    {
        /// <summary>
        /// The size is 4 + 2 × 738382 = 1476768 bytes.
        /// </summary>
        public Int32 TotalDataSize;
        public ScannedImageFormat FrontImage;
        public ScannedImageFormat BackImage;
    }

    [ComVisible(false)]
    internal struct UploadChunk
    {
        /// <summary>
        /// Buffer has no size attribute, so its length is whatever the creator assigns. Copying the
        /// struct copies only the array reference, so both copies share the same bytes.
        /// </summary>
        public int ChunkNumber;
        public byte[] Buffer;
        public int Priority;
    }
}
