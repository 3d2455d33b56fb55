using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// The user's total credits; null when the portal sends none.
    /// </summary>
    sealed class TotalCreditsResponse
    {
        [JsonProperty("totalCredits")]
        public double? TotalCredits { get; set; }
    }
}
