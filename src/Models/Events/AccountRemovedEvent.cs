/*
 * Account event raised for a removed account; it carries only the shared account fields and routes
 * itself to the visitor's Visit overload for this type.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class AccountRemovedEvent: AccountEvent
    {
        public AccountRemovedEvent(long clientId) : base(clientId, EventType.AccountRemoved)
        {
        }

        [JsonConstructor]
        public AccountRemovedEvent(long clientId, DateTimeOffset timestamp): base(clientId, EventType.AccountRemoved, timestamp)
        {
        }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
