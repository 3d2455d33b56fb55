/*
 * Account event for a login, adding the session's UUID and type to the shared account fields; like
 * the other events it dispatches to the visitor overload for its own type.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class AccountLoggedInEvent : AccountEvent
    {
        public AccountLoggedInEvent(long clientId) : base(clientId, EventType.AccountLoggedIn)
        {
        }

        /// <summary>
        /// Newtonsoft picks this constructor when deserializing, passing the JSON clientId and
        /// timestamp values in.
        /// </summary>
        [JsonConstructor]
        public AccountLoggedInEvent(long clientId, DateTimeOffset timestamp) :
            base(clientId, EventType.AccountLoggedIn, timestamp)
        {
        }

        [JsonProperty("sessionUuid")]
        public string SessionUuid { get; set; }

        [JsonProperty("sessionType")]
        public string SessionType { get; set; }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
