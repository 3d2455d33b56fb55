/*
 * JSON model of a license as read with Newtonsoft.Json. It holds the serial number, owner,
 * validity times, key and token limits, covered applications, general details and product mode
 * data. Its only logic is an expiry check whose tolerance depends on whether the caller supplies a
 * server-corrected time.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models
{
    public class License
    {
        public License()
        {
            // Starts with an empty list, so Applications stays non-null when the JSON omits the
            // field.
            Applications = new List<LicenseApplicationConfiguration>();
        }

        [JsonProperty("serialNumber")] public string SerialNumber { get; set; }

        [JsonProperty("createdBy")] public string CreatedBy { get; set; }

        [JsonProperty("owner")] public string Owner { get; set; }

        [JsonProperty("active")] public bool Active { get; set; }

        [JsonProperty("issuedAt")] public DateTimeOffset IssuedAt { get; set; }

        [JsonProperty("notBefore")] public DateTimeOffset NotBefore { get; set; }

        [JsonProperty("expires")] public DateTimeOffset Expires { get; set; }

        [JsonProperty("maxLicenseKeys")] public int MaxLicenseKeys { get; set; }

        [JsonProperty("maxLicenseTokens")] public int MaxLicenseTokens { get; set; }

        [JsonProperty("tokenInterval")] public int TokenInterval { get; set; }

        [JsonProperty("comment")] public string Comment { get; set; }

        [JsonProperty("isDynamic")] public bool IsDynamic { get; set; }

        [JsonProperty("applications")] public List<LicenseApplicationConfiguration> Applications { get; set; }

        [JsonProperty("generalLicenseDetails")]
        public LicenseDetails Details { get; set; }
        
        [JsonProperty("productModeData")]
        public Dictionary<string, string> ProductModeData { get; set; }

        public bool IsExpired(DateTimeOffset? nowUtcCorrectedByServerTime = null)
        {
            // A server-corrected time gets one minute of tolerance, while the local clock gets the
            // 15-minute MaxAllowedClockSkew. With Expires at 12:00 and a local time of 12:10 the
            // license is not yet expired; with a corrected time of 12:10 it is.
            var maxAllowedClockSkew = nowUtcCorrectedByServerTime == null
                ? MaxAllowedClockSkew
                : TimeSpan.FromMinutes(1.0);

            return Expires + maxAllowedClockSkew <
                   (nowUtcCorrectedByServerTime ?? DateTimeOffset.UtcNow);
        }

        public TimeSpan MaxAllowedClockSkew => TimeSpan.FromMinutes(15.0); 
                
                // https://jwt.io/introduction states "15 minutes"
    }
}
