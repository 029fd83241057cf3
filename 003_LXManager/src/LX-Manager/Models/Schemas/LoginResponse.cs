using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    /// <summary>
    /// Adds the session token to the code and message inherited from Status.
    /// </summary>
    internal class LoginResponse : Status
    {
        /// <summary>
        ///				Gets the LinkXenter session token.
        /// </summary>
        [JsonProperty(PropertyName = "token")]
        internal string Token
        {
            get;
            set;
        }
    }
}
