using System.Runtime.InteropServices;

namespace BelvaNia.Models.CR100
{
    internal enum CoinProgramming
    {
        GetCoinIssue = 243,
        GetCurrencyCode = 244,
        RemoveAllCoinSignatures = 245,
        RequestExtendedCoinID= 248,
        RemoveCoinSignature = 249,
        EndPacketUpload = 253,
        UploadPacketData = 254,
        StartPacketUpload = 255,
    }

    [StructLayout(LayoutKind.Sequential), ComVisible(false)]
    internal struct UploadChunk
    {
        public byte BlockNumber;
        public byte ChunkNumber;
        public byte[] Buffer;
        public int Priority; 
    }
}
