/*
 * Deletes one UserAccounts row by its local id. Deleting an id that does not exist succeeds
 * silently. A SQLite failure is logged to statistics and passed to
 * SQLiteDatabase.EnsureIntegrityCheckOrRethrow along with a factory for the wrapping exception.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class DeleteUserAccount
   {
      public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace($"{nameof(DeleteUserAccount)} (UserAccountId = {userAccountId})");

         // The Sessions and UserDetails tables declare ON DELETE CASCADE toward this table. The
         // ActiveUserAccount reference does not.
         const string SQLDeleteCommand = @"DELETE FROM UserAccounts WHERE id = $id";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLDeleteCommand;
               command.Parameters.AddWithValue("$id", userAccountId);

               command.ExecuteNonQuery();
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteAcc");
            // The lambda defers building the DataStoreException until the helper asks for it.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
            {
               return new DataStoreException("Failed to delete user account.", exception);
            });
         }
      }
   }
}
