/*
 * Carries one numbered byte buffer together with a priority value, and is not exposed to COM.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
{
    [ComVisible(false)]
    internal struct UploadChunk
    {
        public Int32 ChunkNumber;
        public Byte[] Buffer;
        public Int32 Priority;
    }
}
