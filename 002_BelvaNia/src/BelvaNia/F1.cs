using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>F1: the last command, its error code, the maintenance request and I/O data, and the state of the cash units, one CASH_STATUS_FORMAT entry each</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct F1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.I1)]
        public byte[] CommandCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.I1)]
        public byte[] ErrorCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
        public byte[] MaintenanceRequest;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)]
        public byte[] IOData;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14 * 12, ArraySubType = UnmanagedType.I1)]
        public byte[] CashStatus;
    }
}
