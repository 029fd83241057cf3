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

    /// <summary>FT: the transport of one note</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct FT
    {
        public byte FeedingLocation;
        public byte Destination;
        public byte NoteCategory;
        public byte Orientation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] DenominationCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;
    }

    /// <summary>FT of a device that reports thickness: the transport of one note with its lengths and thickness</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct FT2
    {
        public byte FeedingLocation;
        public byte Destination;
        public byte NoteCategory;
        public byte Orientation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] DenominationCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;
        public ushort LengthBRU;
        public ushort LengthBV;
        public ushort Thickness1;
        public ushort Thickness2;
        public ushort Thickness3;
    }

    /// <summary>GL: notes left, by denomination (the counts follow it)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct GL
    {
        public ushort UnrecognizedNotes;
        public ushort NonvalidatedNotes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.I1)]
        public byte[] Reserved;
        public byte DenomCount;
    }

    /// <summary>A note's images in BMP, front and back</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct NoteImageBMP
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20726, ArraySubType = UnmanagedType.I1)]
        public byte[] FrontImage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20726, ArraySubType = UnmanagedType.I1)]
        public byte[] BackImage;
    }
}
