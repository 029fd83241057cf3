/*
 * Carries the log folder tree to the server, tagged with the id of the request that asked for it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    internal class SendTreeRequest
    {
        [JsonProperty(PropertyName = "request_id")]
        internal string                 RequestId { get; set; }
        /// <summary>
        /// Holds the nested list of TreeElement objects that Log.GetLogTree builds.
        /// </summary>
        [JsonProperty(PropertyName = "tree")]
        internal List<TreeElement>      Tree      { get; set; }
        
        public SendTreeRequest() { }
    }
}
