/*
 * Event raised when the active account switches, recording the previous and the new active user
 * account ids; it derives from Event directly, so it carries none of the per-account fields.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class ActiveAccountChangedEvent : Event
    {
        public ActiveAccountChangedEvent(long clientId) : base(clientId, EventType.ActiveAccountChanged)
        {
        }

        [JsonConstructor]
        public ActiveAccountChangedEvent(long clientId, DateTimeOffset timestamp) : 
            base(clientId, EventType.ActiveAccountChanged, timestamp)
        {
        }

        /// <summary>
        /// Both ids are nullable, so a missing or null JSON value stays null.
        /// </summary>
        [JsonProperty("oldActiveUserAccountId")]
        public long? OldActiveUserAccountId { get; set; }

        [JsonProperty("newActiveUserAccountId")]
        public long? NewActiveUserAccountId { get; set; }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
