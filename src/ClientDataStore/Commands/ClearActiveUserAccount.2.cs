/*
 * Deletes the active-account marker row with id 0, so that no account is active. When no such row
 * exists, nothing is deleted and the call still succeeds. A SQLite error is logged to statistics,
 * followed by an integrity check, and then surfaced as a DataStoreException.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class ClearActiveUserAccount
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(ClearActiveUserAccount));

         // Id 0 is the default key in the ActiveUserAccount table, so it addresses the single
         // marker row.
         const string SQLDeleteCommand = @"DELETE FROM ActiveUserAccount WHERE id = 0;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLDeleteCommand;
               command.ExecuteNonQuery();
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBClearActiveAcc");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

            throw new DataStoreException("Failed to clear active user account entry.", exception);
         }
      }
   }
}
