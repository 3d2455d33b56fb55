/*
 * Holds one license key as read from JSON: its validity window, its activation data and the
 * LicenseDto it belongs to, nested under license.
 */
using Newtonsoft.Json;
using System;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
    public class LicenseKeyDto
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("issuedAt")]
        public DateTimeOffset IssuedAt { get; set; }

        [JsonProperty("notBefore")]
        public DateTimeOffset NotBefore { get; set; }

        [JsonProperty("expires")]
        public DateTimeOffset Expires { get; set; }

        [JsonProperty("activatedBy")]
        public string ActivatedBy { get; set; }

        /// <summary>
        /// Unlike the other timestamps this one is nullable, so a null or absent activatedAt
        /// deserializes to null instead of DateTimeOffset's default value.
        /// </summary>
        [JsonProperty("activatedAt")]
        public DateTimeOffset? ActivatedAt { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("license")]
        public LicenseDto License { get; set; }
    }
}
