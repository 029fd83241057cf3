/*
 * Mirrors one large packed record for marshaling: a size field, fixed-length byte fields, inline
 * arrays of LXSCO, LXSerialNumber and NotesInfoParameter structs, one embedded BX, and 32- and
 * 64-bit counters. Pack = 1 removes all padding, so each field's offset is the sum of the sizes
 * before it. The nested structs' sizes therefore decide where later fields land. Byte arrays are
 * carried as raw bytes; nothing here converts them to dates or text.
 */
using System.Runtime.InteropServices;
using BX = BelvaNia.Models.G60.BX;

namespace BelvaNia.Models.GSR50
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct LX
    {
        public int TotalDataSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] ClearedTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] WriteTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] ModuleID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.Struct)]
        public LXSCO[] SCOID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25, ArraySubType = UnmanagedType.Struct)]
        public LXSerialNumber[] SerialNumber;

        /// <summary>
        /// From here through SensorLevelValue the fields total 188 bytes; for example, the nine
        /// uints give 36 and the five ulongs 40.
        /// </summary>
        public ushort CurrentNotes;
        public ushort Reserved1;
        public uint NotesFed;
        public uint NotesStored;
        public uint MechanicalErrors;
        public uint StoreJamErrors;
        public uint FeedJamErrors;
        public uint InvalidFeedErrors;
        public uint PickRetries;
        public uint DegradedOperations;
        public uint ForciblyStored;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] SettingDate;

        public uint ModuleSetting;
        public uint ModuleTotalOperations;
        public byte Status;
        public byte Mode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U8)]
        public ulong[] MotorActivation;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U4)]
        public uint[] SolenoidOperation;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved4;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.I1)]
        public byte[] HWRevisionHistory;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] SensorLevelValue;

        public BX CassetteParameter;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 184, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved5;

        /// <summary>
        /// One hundred NotesInfoParameter records end the struct, stored inline right after
        /// Reserved5.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.Struct)]
        public NotesInfoParameter[] NotesInfo;
    }
}
