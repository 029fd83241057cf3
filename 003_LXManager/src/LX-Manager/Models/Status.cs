/*
 * Result of a remote call: an HTTP status code and an optional message, serialized as code and
 * message. The setters are internal, so only this assembly fills them.
 */
using Newtonsoft.Json;
using System.Net;

namespace OBMENEX.LX_Manager.Models
{
    public class Status
    {
        #region Properties    
        /// <summary>
        ///				Gets the HTTP status code.
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public HttpStatusCode Code { get; internal set; }

        /// <summary>
        ///				Gets the response message.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; internal set; }
        #endregion

        #region Constructors
        internal Status(HttpStatusCode code, string message = null)
        {
            Code = code;
            Message = message;
        }

        internal Status() { }
        #endregion
    }
}
