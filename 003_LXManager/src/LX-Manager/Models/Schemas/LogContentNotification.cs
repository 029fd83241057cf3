/*
 * Internal JSON shape pairing a request id with a path, serialized as request_id and path.
 */
using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    internal class LogContentNotification
    {
        [JsonProperty(PropertyName = "request_id")]
        internal string RequestId
        {
            get;
            set;
        }


        [JsonProperty(PropertyName = "path")]
        internal string Path
        {
            get;
            set;
        }
    }
}
