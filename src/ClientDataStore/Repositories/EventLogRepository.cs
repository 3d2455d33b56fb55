/*
 * Thin pass-through to the event log commands on the shared connection. Add appends an event.
 * GetCurrentEventId returns a single id that a reader can keep and later pass to GetUnreadEvents,
 * which lists the entries relative to that id.
 */
using System.Collections.Generic;

using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models.Events;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class EventLogRepository : Repository
    {
        public EventLogRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger)
            : base(repositoryProvider, logger)
        {
        }

        public void Add(Event entity)
        {
            AddEventLog.Execute(GetConnection(), Logger, entity);
        }

        public long GetCurrentEventId()
        {
            return GetCurrentEventLogId.Execute(GetConnection(), Logger);
        }

        public IReadOnlyList<EventEntity> GetUnreadEvents(long lastReadEventId)
        {
            return GetEventLogList.Execute(GetConnection(), Logger, lastReadEventId);
        }
    }
}
