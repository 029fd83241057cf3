using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>F1: the state of the cash units, one CASH_STATUS_FORMAT entry each</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct F1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14 * 12, ArraySubType = UnmanagedType.I1)]
        public byte[] CashStatus;
    }
}
