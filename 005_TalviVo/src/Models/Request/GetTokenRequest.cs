/*
 * Holds the fields sent to request a token as plain string properties. Each starts as an empty
 * string, so an unset field never reads as null.
 */
namespace TalviVo.Models.Request
{
    public class GetTokenRequest
    {
        public string type { get; set; } = string.Empty;
        public string userArrayKey { get; set; } = string.Empty;
        public string userName { get; set; } = string.Empty;
        public string position { get; set; } = string.Empty;
        public string phone { get; set; } = string.Empty;
        public string ip { get; set; } = string.Empty;
        public string dat { get; set; } = string.Empty;
        public string cac { get; set; } = string.Empty;
    }
}
