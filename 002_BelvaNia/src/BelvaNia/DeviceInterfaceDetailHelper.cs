using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff551120(v=vs.85).aspx
    /// </summary>
    internal class DeviceInterfaceDetailHelper
    {
        public static readonly int SIZE = IntPtr.Size == 8 ? 8 : 6;

        private IntPtr mpDevicePath;
        private IntPtr mpStructure;

        public DeviceInterfaceDetailHelper(int maximumLength)
        {
            mpStructure = Marshal.AllocHGlobal(maximumLength);
            mpDevicePath = new IntPtr(mpStructure.ToInt64() + Marshal.SizeOf(typeof(int)));
        }

        ~DeviceInterfaceDetailHelper()
        {
            Free();
        }

        public DEVICE_INTERFACE_DETAIL_HANDLE Handle
        {
            get
            {
                Marshal.WriteInt32(mpStructure, SIZE);

                return new DEVICE_INTERFACE_DETAIL_HANDLE(mpStructure);
            }
        }

        public string DevicePath
        {
            get
            {
                return Marshal.PtrToStringAuto(mpDevicePath);
            }
        }

        public void Free()
        {
            if (mpStructure != IntPtr.Zero)
                Marshal.FreeHGlobal(mpStructure);
            mpDevicePath = IntPtr.Zero;
            mpStructure = IntPtr.Zero;
        }
    }
}
