using Newtonsoft.Json;

namespace BravaLor.Datasources.HubSpot.RUS2015.API.OAuth
{
    /// <summary>
    /// HubSpot's token answer. The names are those of its JSON.
    /// </summary>
    public class AuthorizationResult
    {
        public string refresh_token { get; set; }

        /// <summary>
        /// Kept by HubSpotApi for its data calls.
        /// </summary>
        [JsonProperty]
        internal string access_token { get; set; }
    }
}
