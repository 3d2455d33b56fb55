/*
 * Creates, if absent, the table of event records. Each record has a client id, an event type, a
 * timestamp and an optional data blob.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateEventLogsTable
    {
        /// <summary>
        /// Execute the generation step for the EventLogs table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateEventLogsTable)}");

            using (var command = connection.CreateCommand())
            {
                // There is no UNIQUE clause, so every insert adds a row. ClientId carries no
                // FOREIGN KEY clause, so SQLite neither checks it against Clients nor removes
                // events when a client is deleted.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.EventLogs.TableName} " +
                                      $"  ({SQLiteSchema.EventLogs.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.EventLogs.ClientId} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.EventLogs.EventType} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.EventLogs.Timestamp} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.EventLogs.Data} BLOB)";
                command.ExecuteNonQuery();
            }
        }
    }
}
