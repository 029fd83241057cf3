using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    /// <summary>
    /// Marshals to 4 + 2 × 738382 = 1476768 bytes, and BackImage starts at offset 738386.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    internal struct ScannedImagesFormat
    {
        public int TotalDataSize;                  // 0 Total Data Size in Bytes
        public ScannedImageFormat FrontImage;      // The Front or face of the note
        public ScannedImageFormat BackImage;       // The Back or reverse of the note
    }
}
