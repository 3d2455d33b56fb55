/*
 * Event describing a change of the active software license key for one user account: the old key
 * id and key, and the new key id, key and token. Every value is supplied through a constructor,
 * with the timestamp either given or taken from the current UTC clock, and the visitor receives it
 * through its own Visit overload.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class ActiveSoftwareLicenseKeyChangedEvent : Event
    {
        /// <summary>
        /// Stamps the event with DateTimeOffset.UtcNow and otherwise forwards everything to the
        /// full constructor.
        /// </summary>
        public ActiveSoftwareLicenseKeyChangedEvent(long clientId, long accountId, long? oldLicenseKeyId, string oldLicenseKey, long? newLicenseKeyId, string newLicenseKey, string newLicenseToken) :
            this(clientId, accountId, oldLicenseKeyId, oldLicenseKey, newLicenseKeyId, newLicenseKey, newLicenseToken, DateTimeOffset.UtcNow)
        {
        }

        [JsonConstructor]
        public ActiveSoftwareLicenseKeyChangedEvent(long clientId, long accountId, long? oldLicenseKeyId, string oldLicenseKey, long? newLicenseKeyId, string newLicenseKey, string newLicenseToken, DateTimeOffset timestamp) :
            base(clientId, EventType.ActiveSoftwareLicenseKeyChanged, timestamp)
        {
            UserAccountId = accountId;
            OldLicenseKeyId = oldLicenseKeyId;
            OldLicenseKey = oldLicenseKey;

            NewLicenseKeyId = newLicenseKeyId;
            NewLicenseKey = newLicenseKey;
            NewLicenseToken = newLicenseToken;
        }

        /// <summary>
        /// Filled from the constructor's accountId argument; the key ids below are nullable and may
        /// be passed as null.
        /// </summary>
        [JsonProperty("userAccountId")]
        public long UserAccountId { get; set; }

        [JsonProperty("oldLicenseKeyId")]
        public long? OldLicenseKeyId { get; set; }
        
        [JsonProperty("oldLicenseKey")]
        public string OldLicenseKey { get; set; }

        [JsonProperty("newLicenseKeyId")]
        public long? NewLicenseKeyId { get; set; }

        [JsonProperty("newLicenseKey")]
        public string NewLicenseKey { get; set; }

        [JsonProperty("newLicenseToken")]
        public string NewLicenseToken { get; set; }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
