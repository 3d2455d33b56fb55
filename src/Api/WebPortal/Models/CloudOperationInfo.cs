/*
 * Describes one cloud operation as JSON: its id, whether it is allowed or hidden, and an expected
 * duration. Missing flags read as false, a missing duration as 0.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Models;


[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    public sealed class CloudOperationInfo
    {
        [JsonProperty("operation")]
        public string? OperationId { get; set; }

        [JsonProperty("allowed")]
        public bool IsAllowed { get; set; }

        [JsonProperty("hidden")]
        public bool IsHidden { get; set; }

        [JsonProperty("expectedDuration")]
        public int ExpectedDuration { get; set; }
    }
