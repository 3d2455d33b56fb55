/*
 * Holds a license record as exchanged in JSON through Newtonsoft. Each property is bound to its
 * camel-case wire name by JsonProperty, and the record nests application configurations, general
 * details and product-mode key/value data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
    public class LicenseDto
    {
        /// <summary>
        /// Applications starts as an empty array, so a payload without an applications key leaves
        /// it empty rather than null. An explicit JSON null would still replace it.
        /// </summary>
        public LicenseDto() =>
            Applications = new LicenseApplicationConfigurationDto[0];

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("issuedAt")]
        public DateTimeOffset IssuedAt { get; set; }

        [JsonProperty("notBefore")]
        public DateTimeOffset NotBefore { get; set; }

        [JsonProperty("expires")]
        public DateTimeOffset Expires { get; set; }

        [JsonProperty("maxLicenseKeys")]
        public int MaxLicenseKeys { get; set; }

        [JsonProperty("maxLicenseTokens")]
        public int MaxLicenseTokens { get; set; }

        [JsonProperty("tokenInterval")]
        public int TokenInterval { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Nullable, so a missing or null isDynamic stays distinct from false.
        /// </summary>
        [JsonProperty("isDynamic")]
        public bool? IsDynamic { get; set; }

        [JsonProperty("companyId")]
        public string CompanyId { get; set; }

        [JsonProperty("applications")]
        public LicenseApplicationConfigurationDto[] Applications { get; set; }

        /// <summary>
        /// Bound to the JSON name generalLicenseDetails, which differs from the property name
        /// Details.
        /// </summary>
        [JsonProperty("generalLicenseDetails")]
        public LicenseDetailsDto Details { get; set; }

        [JsonProperty("productModeData")]
        public Dictionary<string, string> ProductModeData { get; set; }
    }
}
