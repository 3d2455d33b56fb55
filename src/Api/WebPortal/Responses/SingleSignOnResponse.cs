using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// The new session created for a single sign-on, with the names of the login message.
    /// </summary>
    sealed class SingleSignOnResponse
    {
        [JsonProperty("username")]
        public string? Username { get; set; }

        [JsonProperty("identityProvider")]
        public string? IdentityProvider { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionUuid { get; set; }

        [JsonProperty("accessToken")]
        public string? AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonProperty("sessionJwt")]
        public string? SessionToken { get; set; }
    }
}
