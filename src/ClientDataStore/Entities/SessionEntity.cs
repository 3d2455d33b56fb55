/*
 * SessionEntity holds one session row: its user account, API version and type, plus a
 * SessionDataV1 payload with tokens, identity details, refresh and login-suggestion times, region
 * and termination state. The payload's JSON key names come from the attributes, so renaming a
 * property leaves the stored JSON unchanged, but editing an attribute string changes the key that
 * is written.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class SessionDataV1
    {
        [JsonProperty("accessToken")]
        public string? AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonProperty("sessionToken")]
        public string? SessionToken { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("userId")]
        public string? UserId { get; set; }

        [JsonProperty("identityProvider")]
        public string? IdentityProvider { get; set; }

        [JsonProperty("isRealIdentity")]
        public bool? IsRealIdentity { get; set; }

        /// <summary>
        /// The JSON key spells TOken with a capital O and is written exactly like that; the
        /// property name has no effect on it.
        /// </summary>
        [JsonProperty("isRefreshTOkenInvalid")]
        public bool? IsRefreshTokenInvalid { get; set; }

        [JsonProperty("lastRefresh")]
        public DateTimeOffset? LastRefresh { get; set; }

        [JsonProperty("lastLoginSuggestion")]
        public DateTimeOffset? LastLoginSuggestion { get; set; }

        [JsonProperty("region")]
        public string? Region { get; set; }

        [JsonProperty("isSessionTerminating")]
        public bool? IsSessionTerminating { get; set; }

        [JsonProperty("sessionTerminationMessage")]
        public string? SessionTerminationMessage { get; set; }
    }

    internal sealed class SessionEntity : Entity
    {
        public long UserAccountId { get; set; }
        public ApiVersion Version { get; set; }
        public string? Type { get; set; }
        public SessionDataV1 DataV1 { get; set; }
    }
}
