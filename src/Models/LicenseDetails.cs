/*
 * JSON model of a license's general details: module lists, dongle type, customer id, integer
 * flags, regulatory market, product mode and case order behavior.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Welnodor.WebPortalClient.Models
{
    public class LicenseDetails
    {
        public LicenseDetails()
        {
            // Starts with an empty array, so Modules stays non-null when the JSON omits it.
            Modules = new string[0];
        }

        [JsonProperty("modules")] public string[] Modules { get; set; }

        [JsonProperty("modules64")] public string Modules64 { get; set; }

        [JsonProperty("buildDongleType")] public int BuildDongleType { get; set; }

        [JsonProperty("customerId")] public int CustomerId { get; set; }

        [JsonProperty("demo")] public int Demo { get; set; }

        [JsonProperty("maintenanceRequired")] public int MaintenanceRequired { get; set; }

        [JsonProperty("medical")] public int Medical { get; set; }

        [JsonProperty("regulatoryMarket")] public string RegulatoryMarket { get; set; }

        [JsonProperty("productMode")] public string ProductMode { get; set; }

        /// <summary>
        /// StringEnumConverter writes this value as its enum name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("caseOrderBehavior")]
        public CaseOrderBehavior CaseOrderBehavior { get; set; }
    }
}
