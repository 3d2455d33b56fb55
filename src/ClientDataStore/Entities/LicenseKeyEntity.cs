/*
 * LicenseKeyEntity ties a key string and its user account to a LicenseKeyData payload. The
 * payload's license, token, refresh and expiry times and comment are serialized under the
 * camelCase JSON names given in the attributes.
 */
using System;
using Welnodor.WebPortalClient.Models;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal class LicenseKeyData
    {
        [JsonProperty("license")]
        public License? License { get; set; }

        [JsonProperty("licenseToken")]
        public string? LicenseToken { get; set; }

        [JsonProperty("lastRefresh")]
        public DateTimeOffset? LastRefresh { get; set; }

        [JsonProperty("expires")]
        public DateTimeOffset? Expires { get; set; }

        [JsonProperty("comment")]
        public string? Comment { get; set; }
    }

    internal class LicenseKeyEntity : Entity
    {
        public long UserAccountId { get; set; }
        public string? Key { get; set; }
        public LicenseKeyData? Data { get; set; }
    }
}
