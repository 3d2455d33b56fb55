/*
 * Account event raised for an added account; it adds no fields to the shared account data and
 * routes itself to the visitor's Visit overload for this type.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    internal sealed class AccountAddedEvent: AccountEvent
    {
        public AccountAddedEvent(long clientId) : base(clientId, EventType.AccountAdded)
        {
        }

        [JsonConstructor]
        public AccountAddedEvent(long clientId, DateTimeOffset timestamp): base(clientId, EventType.AccountAdded, timestamp)
        {
        }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }
}
