using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    /// <summary>
    /// Newtonsoft serializes these internal properties only because they are marked with
    /// JsonProperty.
    /// </summary>
    internal class LoginRequest
    {
        #region Properties
        /// <summary>
        ///				Gets the solution credentials.
        /// </summary>
        [JsonProperty(PropertyName = "solution")]
        internal string Solution
        {
            get;
            set;
        }

        /// <summary>
        ///				Gets the socket id.
        /// </summary>
        [JsonProperty(PropertyName = "socket")]
        internal string Socket
        {
            get;
            set;
        }
        #endregion
    }
}
