using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>An entry of the I3 parameter's module list: the ID and serial number of a device module</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct I3ModuleID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] ModuleID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] SerialNumber;
    }
}
