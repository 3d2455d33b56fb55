/*
 * Maps the JSON reply of the cloud operation status query by the names in its JsonProperty
 * attributes: whether cloud use is enabled and its terms approved, the terms and cloud links, and
 * the list of operations. Missing booleans stay false, and missing strings or arrays stay null.
 */
using Welnodor.WebPortalClient.Api.WebPortal.Models;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    sealed class CloudOperationStatusResponse
    {
        [JsonProperty("cloudEnabled")]
        public bool CloudEnabled
        {
            get;
            set;
        }

        [JsonProperty("cloudTsAndCsApproved")]
        public bool CloudTermsAndConditionsApproved
        {
            get;
            set;
        }

        [JsonProperty("cloudTsAndCsUrl")]
        public string? CloudTermsAndConditionsUrl
        {
            get;
            set;
        }

        [JsonProperty("cloudUrl")]
        public string? CloudUrl
        {
            get;
            set;
        }

        [JsonProperty("operations")]
        public CloudOperationInfo[]? Operations
        {
            get;
            set;
        }
    }
}
