using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>JI element: counters of one stacker</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct StackerInfo
    {
        public byte StackerID;
        public byte Reserved;
        public ushort NotesCurrent;
        public uint NotesFed;
        public uint NotesStored;
    }

    /// <summary>Cash box counters</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct CashBoxInfo
    {
        public uint NotesStored;
    }

    /// <summary>LX: error counters of a unit</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct LX
    {
        public uint MechanicalErrors;
        public uint StoreJamErrors;
        public uint FeedJamErrors;
        public uint InvalidFeeds;
        public uint PickRetries;
        public uint DegradedOperations;
    }

    /// <summary>JK: the counts of the units, as an A6 parameter</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct JK
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50, ArraySubType = UnmanagedType.I1)]
        public byte[] A6;
    }

    /// <summary>J2 reply</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct J2
    {
    }

    /// <summary>J7 reply</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct J7
    {
    }
}
