/*
 * Deletes stored sessions, either for one account and API version or for every version of an
 * account. Matching no rows is not an error. On a SQLite failure, both overloads record the same
 * statistics key and hand a factory for the wrapping DataStoreException to
 * SQLiteDatabase.EnsureIntegrityCheckOrRethrow.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class DeleteSession
   {
      /// <summary>
      /// Removes at most one row, because Sessions allows only one row per (userAccounts_id,
      /// apiVersion).
      /// </summary>
      public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));
         Verify.EnsureArgumentNotNull(version, nameof(version));

         logger.Trace($"{nameof(DeleteSession)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

         const string SQLDeleteCommand = @"DELETE FROM Sessions WHERE userAccounts_id = $userAccounts_id AND apiVersion = $apiVersion;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLDeleteCommand;
               command.Parameters.AddWithValue("$userAccounts_id", userAccountId);
               // The version is matched by its ValueAsString text, the same form that is stored in
               // the apiVersion column.
               command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

               command.ExecuteNonQuery();
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteSessionData");
            // The DataStoreException is built only if the helper calls the factory. If the helper
            // returns without throwing, Execute returns normally.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
            {
               return new DataStoreException("Failed to delete session entry.", exception);
            });
         }
      }

      /// <summary>
      /// This overload removes the sessions for every API version of the account in one statement.
      /// </summary>
      public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace($"{nameof(DeleteSession)} (UserAccountId = {userAccountId})");

         const string SQLDeleteCommand = @"DELETE FROM Sessions WHERE userAccounts_id = $userAccounts_id;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLDeleteCommand;
               command.Parameters.AddWithValue("$userAccounts_id", userAccountId);

               command.ExecuteNonQuery();
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteSessionData");
            // Both overloads share the same statistics key and message, so a log line does not
            // show which overload failed.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
            {
               return new DataStoreException("Failed to delete session entry.", exception);
            });
         }
      }
   }
}
