/*
 * Deletes stored user details, either for one account and API version or for all versions of an
 * account. Matching no rows is not an error. On a SQLite failure, both overloads log one
 * statistics key and call SQLiteDatabase.EnsureIntegrityCheckOrRethrow with a factory for the
 * wrapping DataStoreException.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class DeleteUserDetails
   {
      /// <summary>
      /// Removes at most one row, because UserDetails is unique on (apiVersion, userAccounts_id).
      /// </summary>
      public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));
         Verify.EnsureArgumentNotNull(version, nameof(version));

         logger.Trace($"{nameof(DeleteUserDetails)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

         // The parameter is named $id but is matched against userAccounts_id, not the row id.
         const string SQLDeleteCommand = @"DELETE FROM UserDetails WHERE userAccounts_id = $id AND apiVersion = $apiVersion";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLDeleteCommand;
               command.Parameters.AddWithValue("$id", userAccountId);
               // The version is compared as its ValueAsString text, the same form
               // AddOrUpdateUserDetails writes.
               command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

               command.ExecuteNonQuery();
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteUserDetails");
            // If the helper returns without throwing, the method returns as though the delete had
            // succeeded.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
            {
               return new DataStoreException("Failed to delete user details.", exception);
            });
         }
      }

      /// <summary>
      /// This overload clears the details for every API version of the account.
      /// </summary>
      public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace($"{nameof(DeleteUserDetails)} (UserAccountId = {userAccountId})");

         const string SQLDeleteCommand = @"DELETE FROM UserDetails WHERE userAccounts_id = $id";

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
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteUserDetails");
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
            {
               // Both overloads share the message and statistics key, so a failure does not show
               // which overload ran.
               return new DataStoreException("Failed to delete user details.", exception);
            });
         }
      }
   }
}
