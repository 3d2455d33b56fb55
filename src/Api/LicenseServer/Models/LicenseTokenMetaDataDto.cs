/*
 * Carries a license token's metadata in JSON: the license key it belongs to, its issue and
 * validity times, and the two machine GUID prefix strings.
 */
using Newtonsoft.Json;
using System;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
    public class LicenseTokenMetaDataDto
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("issuedAt")]
        public DateTimeOffset IssuedAt { get; set; }

        [JsonProperty("notBefore")]
        public DateTimeOffset NotBefore { get; set; }

        [JsonProperty("expires")]
        public DateTimeOffset Expires { get; set; }

        [JsonProperty("machineGuidLPrefix")]
        public string MachineGuidLPrefix { get; set; }

        [JsonProperty("machineGuidNPrefix")]
        public string MachineGuidNPrefix { get; set; }
    }
}
