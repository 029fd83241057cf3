/*
 * Carries one log file's text back to the server, tagged with the id of the request that asked for
 * it.
 */
using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    internal class SendLogRequest
    {
        [JsonProperty(PropertyName = "request_id")]
        internal string RequestId { get; set; }
        [JsonProperty(PropertyName = "content")]
        internal string Content   { get; set; }

        public SendLogRequest() { }
    }
}
