/*
 * Request body for single sign-on that combines client and host application identity with the
 * user's access token, session id and session manager URL. Property names differ from the JSON
 * keys in places, so the JsonProperty attributes define the wire format.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Requests

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    [SuppressMessage("ReSharper", "InconsistentNaming")]

    internal sealed class SingleSignOnRequest

    {

        [JsonProperty("clientId")]

        public string? ClientId { get; set; }



        [JsonProperty("clientVersion")] public string? ClientVersion { get; set; }

        [JsonProperty("applicationVersion")] public string? ApplicationVersion { get; set; }

        /// <summary>
        /// ApplicationCID is an int, so it is always written, as 0 if never set.
        /// </summary>
        [JsonProperty("applicationCID")] public int ApplicationCID { get; set; }

        /// <summary>
        /// ApplicationProductName is sent under applicationType, the same key that AppInfoRequest
        /// uses for ApplicationType.
        /// </summary>
        [JsonProperty("applicationType")] public string? ApplicationProductName { get; set; }

        /// <summary>
        /// AppInfo is a string here, unlike the envelope object in AppInfoRequest, so app info must
        /// be encoded as a string before it is set.
        /// </summary>
        [JsonProperty("appInfo")] public string? AppInfo { get; set; }

        [JsonProperty("clientTrackingId")] public string? ClientTrackingId { get; set; }

        [JsonProperty("applicationBranch")] public string? ApplicationBranch { get; set; }

        [JsonProperty("vendorProductName")] public string? VendorProductName { get; set; }

        [JsonProperty("userAccessToken")] public string? AccessToken { get; set; }

        [JsonProperty("sessionId")] public string? SessionId { get; set; }

        [JsonProperty("sessionManagerUrl")] public string? SessionManagerUrl { get; set; }

        [JsonProperty("region")] public string? Region { get; set; }

    }

}
