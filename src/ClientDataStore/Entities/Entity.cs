/*
 * Base for stored entities. LocalId starts at -1, so HasLocalId becomes true only once an id of
 * zero or more is assigned.
 */
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal class Entity
    {
        public long LocalId { get; set; } = -1;

        protected Entity() { }

        public bool HasLocalId => LocalId > -1;

        public DateTimeOffset? LastModified { get; set; }
    }
}
