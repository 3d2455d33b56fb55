/*
 * LocalId starts at -1, meaning not yet stored; HasLocalId is true for any id of zero or more.
 */
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal class Entity
    {
        public long LocalId { get; set; } = -1L;

        protected Entity()
        {
        }

        public bool HasLocalId => LocalId > -1L;

        public DateTimeOffset? LastModified { get; set; }
    }
}
