/*
 * Wraps a stored event with its row id and time. Accept forwards the visitor to the wrapped event
 * and passes this wrapper along, so visitors see both the event and its storage metadata.
 */
using System;
using Welnodor.WebPortalClient.Models.Events;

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
