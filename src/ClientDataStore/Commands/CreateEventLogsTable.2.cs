/*
 * Creates the EventLogs table if it is missing. Its rows are the event stream read by
 * GetEventLogList and GetCurrentEventLogId.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateEventLogsTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateEventLogsTable));

         // AUTOINCREMENT ids only grow, which lets readers use the highest id as a cursor and page
         // with "id > last". data holds an encrypted JSON event.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS EventLogs (
  id           INTEGER PRIMARY KEY AUTOINCREMENT,
  clients_id   INTEGER NOT NULL,
  eventTypeId  INTEGER NOT NULL,
  timestamp    INTEGER NOT NULL,
  data         BLOB)";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
