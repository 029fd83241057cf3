using Newtonsoft.Json;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    /// <summary>
    /// Date is a preformatted string, not a DateTime, so the server receives exactly the UTC text
    /// that PostEvent builds.
    /// </summary>
    internal class PostEventRequest
    {
        #region Properties
        /// <summary>
        ///				Gets the event date.
        /// </summary>
        [JsonProperty(PropertyName = "date")]
        internal string Date
        {
            get;
            set;
        }

        /// <summary>
        ///				Gets the event header.
        /// </summary>
        [JsonProperty(PropertyName = "header")]
        internal string Header
        {
            get;
            set;
        }

        /// <summary>
        ///				Gets the event body.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        internal string Message
        {
            get;
            set;
        }
        #endregion
    }
}
