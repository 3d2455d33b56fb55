/*
 * Wraps an event read from storage together with its row id and timestamp. Accept forwards to the
 * event's own Accept, passing this wrapper so visitors see the stored metadata.
 */
using Welnodor.WebPortalClient.Models.Events;
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class EventEntity : Entity
    {
        public EventEntity(long localId, DateTimeOffset lastModified, Event eventData)
        {
            LocalId = localId;
            LastModified = lastModified;
            Event = eventData;
        }

        public Event Event { get; }

        public TResult Accept<TResult>(IEventVisitor<EventEntity, TResult> visitor)
        {
            return Event.Accept(visitor, this);
        }
    }
}
