using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DEVICE_INTERFACE_DETAIL_HANDLE
    {
        private IntPtr mPtr;

        internal DEVICE_INTERFACE_DETAIL_HANDLE(IntPtr ptrInit)
        {
            mPtr = ptrInit;
        }
    }
}
