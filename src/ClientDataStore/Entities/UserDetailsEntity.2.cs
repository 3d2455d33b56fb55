/*
 * Profile details for one API version, tied to a user account id. V1 JSON uses the attribute names
 * rather than the property names, for example "emailAddress" for EMailAddress and "enabled" for
 * IsEnabled.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class UserDetailsDataV1
    {
        /// <summary>
        /// Non-nullable, like IsEnabled, so a value missing from the JSON leaves 0 here and false
        /// there.
        /// </summary>
        [JsonProperty("externalUserId")]
        public long ExternalUserId { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("userType")]
        public string? UserType { get; set; }

        [JsonProperty("firstName")]
        public string? FirstName { get; set; }

        [JsonProperty("lastName")]
        public string? LastName { get; set; }

        [JsonProperty("emailAddress")]
        public string? EMailAddress { get; set; }

        [JsonProperty("preferredLanguage")]
        public string? PreferredLanguage { get; set; }

        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }
    }

    internal sealed class UserDetailsEntity : Entity
    {
        public long UserAccountId { get; set; }
        public ApiVersion Version { get; set; }
        public UserDetailsDataV1? DataV1 { get; set; }
    }
}
