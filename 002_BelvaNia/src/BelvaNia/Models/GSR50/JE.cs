/*
 * Wraps exactly five DOWNLOAD_HISTORY records inline, back to back, so its size is five times one
 * record's marshaled size.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.GSR50
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct JE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.Struct)]
        public DOWNLOAD_HISTORY[] HistoryEntry;
    }
}
