using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.GSR50
{
    /// <summary>A unit's audit SCO entry of LX: an SCO ID (or thickness entries) and when it was written</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct LXSCO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60, ArraySubType = UnmanagedType.I1)]
        public byte[] SCOID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] LinuxDate;
    }

    /// <summary>A unit's serial number entry of LX, with the date and time it was set ("yyMMddHHmmss")</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct LXSerialNumber
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialDateTime;
    }

    /// <summary>Thickness learnt for a currency, as the device keeps it in an SCO entry (three per entry)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct THICKNESS_ENTRY
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] CurrencyCode;
        public uint Count;
        public double Average;
        public double Minimum;
        public ushort LengthMaximum;

        public byte[] GetBytes()
        {
            byte[] currency = new byte[4];
            if (CurrencyCode != null)
                Array.Copy(CurrencyCode, currency, Math.Min(4, CurrencyCode.Length));
            return currency.Concat(BitConverter.GetBytes(Count)).Concat(BitConverter.GetBytes(Average))
                           .Concat(BitConverter.GetBytes(Minimum)).Concat(BitConverter.GetBytes(LengthMaximum)).ToArray();
        }
    }

    /// <summary>Thickness and length learnt for a currency</summary>
    [ComVisible(false)]
    internal struct ThicknessMap
    {
        public uint NoteCount;
        public double Average;
        public double Minimum;
        public ushort Length;
    }

    /// <summary>Identity of the module at a cash unit position</summary>
    [ComVisible(false)]
    internal struct ModuleIDs
    {
        public string UnitID;
        public string ModuleID;
        public string SerialNumber;
    }

    /// <summary>An entry of a firmware's download history (JE)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct DOWNLOAD_HISTORY
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] LinuxDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] VersionInfo;
    }
}
