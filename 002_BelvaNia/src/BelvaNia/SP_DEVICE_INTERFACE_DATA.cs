using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff545642(v=vs.85).aspx
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVICE_INTERFACE_DATA
    {
        public Int32 cbSize;
        public Guid interfaceClassGuid;
        public UInt32 flags;
        private UIntPtr reserved;

        private SP_DEVICE_INTERFACE_DATA(Int32 size)
        {
            cbSize = size;
            reserved = UIntPtr.Zero;
            flags = 0;
            interfaceClassGuid = Guid.Empty;
        }

        public static readonly SP_DEVICE_INTERFACE_DATA Empty = new SP_DEVICE_INTERFACE_DATA(Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)));
    }
}
