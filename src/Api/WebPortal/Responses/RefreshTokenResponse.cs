using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// New tokens of a refreshed session. A missing session token keeps the stored one.
    /// </summary>
    sealed class RefreshTokenResponse
    {
        [JsonProperty("accessToken")]
        public string? AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonProperty("sessionToken")]
        public string? SessionToken { get; set; }
    }
}
