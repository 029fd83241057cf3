/*
 * Balance response holding code, message and uuid strings and a nested Detail with
 * availableBalance as a float and consultationId as an int; detail is null when absent.
 */
namespace TalviVo.Models.Response.Telmex
{
    public class GetBalanceTelmexResponseDTO
    {
        public string code { get; set; }
        public string message { get; set; }
        public string uuid { get; set; }
        public Detail detail { get; set; }
    }

    public class Detail
    {
        public string message { get; set; }
        public float availableBalance { get; set; }
        public int consultationId { get; set; }
    }
}
