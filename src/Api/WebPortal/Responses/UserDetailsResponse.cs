/*
 * Newtonsoft.Json fills this class from the user-details reply, matching each property by the JSON
 * name in its attribute rather than by its C# name.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// The signed-in user's details.
    /// </summary>
    sealed class UserDetailsResponse
    {
        /// <summary>
        /// Id and IsEnabled are not nullable. A missing key leaves 0 or false, which cannot be told
        /// apart from a value the portal really sent.
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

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

        [JsonProperty("isEnabled")]
        public bool IsEnabled { get; set; }
    }
}
