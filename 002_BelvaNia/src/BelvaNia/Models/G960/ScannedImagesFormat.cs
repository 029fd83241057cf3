/*
 * Packs a 4-byte total size and two ScannedImageFormat blocks with no padding, giving 4 + 2 ×
 * 738382 = 1476768 bytes when marshaled.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ComVisible(false)]
    internal struct ScannedImagesFormat
    {
        public int TotalDataSize;
        public BelvaNia.Models.G960.ScannedImageFormat FrontImage;
        public BelvaNia.Models.G960.ScannedImageFormat BackImage;
    }
}
