/*
 * Returns the highest id in EventLogs, which serves as a cursor for later GetEventLogList calls.
 * On a SQLite error it logs to statistics, runs an integrity check and throws a
 * DataStoreException.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class GetCurrentEventLogId
   {
      public static long Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(GetCurrentEventLogId));

         // Ordering by id DESC with LIMIT 1 gives the newest event, because AUTOINCREMENT ids only
         // grow.
         const string SQLClientSelectCommand = @"SELECT id FROM EventLogs ORDER BY id DESC LIMIT 1;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLClientSelectCommand;

               object result = command.ExecuteScalar();
               // When the table is empty, ExecuteScalar returns null and Convert.ToInt64(null)
               // gives 0. Passing that 0 to GetEventLogList then returns every event, since ids
               // start at 1.
               return System.Convert.ToInt64(result);
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadEvent");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read last created event id.", exception);
         }
      }
   }
}
