using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    /// <summary>B0 (and the JA element): the denominations a unit takes</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct B0
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
        public Byte[] Reserved;
        public Byte NumberOfDenominations;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U4)]
        public UInt32[] DenominationCode;
    }

    /// <summary>One entry of the JK element: counters of a cassette</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct JK
    {
        public UInt32 FedNotes;
        public UInt32 StoredNotes;
    }

    /// <summary>LX (and the other L parameters): counters of a unit</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct LX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U1)]
        public Byte[] ClearedTime;
        public UInt32 MechanicalErrors;
        public UInt32 JamErrors;
        public UInt32 StoreJamErrors;
        public UInt32 FeedJamErrors;
        public UInt32 InvalidFeedErrors;
        public UInt32 PickRetries;
        public UInt32 FeedRetries;
        public UInt32 FeedMotorStepUps;
        public UInt32 EmptyRetries;
        public UInt32 PressRetries;
        public UInt32 CommErrors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.Struct)]
        public NotesInfoParameter[] NotesInfo;
    }

    /// <summary>FT: the transport of one note</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct FT
    {
        public Byte FeedingLocation;
        public Byte Destination;
        public Byte NoteCategory;
        public Byte Orientation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
        public Byte[] DenominationCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
        public Byte[] SerialNumber;
    }
}
