/*
 * Copying this struct copies only the Buffer reference, so all copies share one array.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct UploadChunk
    {
        public int ChunkNumber;
        public byte[] Buffer;
        public int Priority;
    }
}
