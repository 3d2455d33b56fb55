/*
 * Abstract base for events about a single user account: it adds the account id, user id, identity
 * provider and real-identity flag to the event data, each written and read under the JSON name on
 * its attribute.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal abstract class AccountEvent : Event
    {
        protected AccountEvent(long clientId, EventType eventType) : base(clientId, eventType)
        {
        }

        protected AccountEvent(long clientId, EventType eventType, DateTimeOffset timestamp): base(clientId, eventType, timestamp)
        {
        }

        [JsonProperty("userAccountId")]
        public long UserAccountId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("identityProvider")]
        public string IdentityProvider { get; set; }
        
        [JsonProperty("hasRealIdentity")]
        public bool HasRealIdentity { get; set; }
    }
}
