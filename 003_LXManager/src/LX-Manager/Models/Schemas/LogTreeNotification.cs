/*
 * Internal JSON shape carrying only a request id, serialized as request_id.
 */
using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    internal class LogTreeNotification
    {
        [JsonProperty(PropertyName = "request_id")]
        internal string RequestId
        {
            get;
            set;
        }
    }
}
