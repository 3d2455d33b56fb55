/*
 * Newtonsoft.Json fills this holder from a consumed one-time secret reply. The type argument sets
 * the secret's shape, and a missing date key leaves null.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// A consumed one-time secret with its dates.
    /// </summary>
    sealed class OneTimeSecretResponse<TSecretObject>
    {
        [JsonProperty("secret")]
        public TSecretObject Secret { get; set; }

        [JsonProperty("createdAt")]
        public DateTimeOffset? CreatedAt { get; set; }

        [JsonProperty("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
