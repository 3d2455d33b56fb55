/*
 * Account event for a logout, recording the session UUID and type, whether the account was the
 * active one, what triggered the logout and an optional server message. The flag and trigger are
 * fixed at construction, while the other fields are set afterwards.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class AccountLoggedOutEvent : AccountEvent
    {
        public AccountLoggedOutEvent(long clientId, bool wasActiveAccount, LogoutTrigger trigger) : base(clientId, EventType.AccountLoggedOut)
        {
            WasActiveAccount = wasActiveAccount;
            Trigger = trigger;
        }

        [JsonConstructor]
        public AccountLoggedOutEvent(long clientId, bool wasActiveAccount, LogoutTrigger trigger, DateTimeOffset timestamp) : 
            base(clientId, EventType.AccountLoggedOut, timestamp)
        {
            WasActiveAccount = wasActiveAccount;
            Trigger = trigger;
        }
        
        [JsonProperty("sessionUuid")]
        public string SessionUuid { get; set; }

        [JsonProperty("sessionType")]
        public string SessionType { get; set; }
        
        /// <summary>
        /// Get-only, so it is set only through a constructor; on deserialization Newtonsoft fills
        /// it through the constructor parameter of the same name, as it does Trigger.
        /// </summary>
        [JsonProperty("wasActiveAccount")]
        public bool WasActiveAccount { get; }
        
        [JsonProperty("trigger")]
        public LogoutTrigger Trigger { get; }
        
        [JsonProperty("serverMessage")]
        public string ServerMessage { get; set; }
        
        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
