/*
 * UserDetailsEntity links a user account and API version to a UserDetailsDataV1 profile payload.
 * The payload holds the external user id, title, type, names, email, preferred language and
 * enabled flag, each serialized under the JSON name in its attribute.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class UserDetailsDataV1
    {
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

        /// <summary>
        /// The property is EMailAddress, but the JSON key is emailAddress.
        /// </summary>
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
