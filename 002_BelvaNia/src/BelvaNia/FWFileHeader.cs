using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// Header at the start of a D-Level firmware file (.PRG/.DAT): the version, and for the validator's files the level
    /// that follows it in the version the device reports
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct FWFileHeader
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Version;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Level;
    }
}
