using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff545633(v=vs.85).aspx
    /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff551012(v=vs.85).aspx
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public UInt32 cbSize;
        public Guid ClassGuid;
        public UInt32 DevInst;
        public IntPtr Reserved;

        private SP_DEVINFO_DATA(int size)
        {
            cbSize = (UInt32)size;
            ClassGuid = Guid.Empty;
            DevInst = 0;
            Reserved = IntPtr.Zero;
        }

        public static readonly SP_DEVINFO_DATA Empty = new SP_DEVINFO_DATA(Marshal.SizeOf(typeof(SP_DEVINFO_DATA)));
    }
}
