using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Newtonsoft.Json;
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    /// <summary>
    /// Version 1 session payload; the whole object is serialized to JSON and encrypted into the
    /// data column.
    /// </summary>
    internal sealed class SessionDataV1
    {
        /// <summary>
        /// Access token required by WPS1
        /// </summary>
        [JsonProperty("accessToken")]
        public string? AccessToken { get; set; }

        /// <summary>
        /// Refresh token required by WPS1
        /// </summary>
        [JsonProperty("refreshToken")]
        public string? RefreshToken { get; set; }

        /// <summary>
        /// Token required within the Session-Token header by WPS1
        /// </summary>
        [JsonProperty("sessionToken")]
        public string? SessionToken { get; set; }

        /// <summary>
        /// The ID of the session is a UUID returned by authnClient.
        /// </summary>
        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        /// <summary>
        /// The ID like 12345.
        /// </summary>
        [JsonProperty("userId")]
        public string? UserId { get; set; }

        /// <summary>
        /// The identity provider ID like 1234 which identifies the system used for authenticating the user.
        /// </summary>
        [JsonProperty("identityProvider")]
        public string? IdentityProvider { get; set; }

        /// <summary>
        /// Whether user has real identity.
        /// </summary>
        [JsonProperty("isRealIdentity")]
        public bool? IsRealIdentity { get; set; }

        /// <summary>
        /// Whether refresh token is invalid.
        /// </summary>
        [JsonProperty("isRefreshTOkenInvalid")]
        public bool? IsRefreshTokenInvalid { get; set; }

        /// <summary>
        /// The last refresh time, null if never.
        /// </summary>
        [JsonProperty("lastRefresh")]
        public DateTimeOffset? LastRefresh { get; set; }

        /// <summary>
        /// Timestamp of the last attempt to ask the user to login again; null if never.
        /// </summary>
        [JsonProperty("lastLoginSuggestion")]
        public DateTimeOffset? LastLoginSuggestion { get; set; }
    }

    /// <summary>
    /// One session per user account and API version; the upsert depends on that uniqueness.
    /// </summary>
    internal sealed class SessionEntity : Entity
    {
        public long UserAccountId { get; set; }

        public ApiVersion Version { get; set; }

        public string? Type { get; set; }

        public SessionDataV1? DataV1 { get; set; }
    }
}
