/*
 * Reads the currently active user account by joining UserAccounts to the ActiveUserAccount marker
 * table. It returns null when no account is marked active. A SQLite error is logged to statistics,
 * followed by an integrity check, and then rethrown as a DataStoreException.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class GetActiveUserAccount
   {
      public static UserAccountEntity Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(GetActiveUserAccount));

         // id and lastModified exist in both tables, so they are qualified with UserAccounts. The
         // column order must match what GetUserAccount.CreateEntityFromReader reads.
         const string SQLSelectCommand = @"SELECT UserAccounts.id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, UserAccounts.lastModified
FROM UserAccounts
INNER JOIN ActiveUserAccount ON UserAccounts.id = ActiveUserAccount.userAccounts_id;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLSelectCommand;

               using (SQLiteDataReader reader = command.ExecuteReader())
               {
                  // Only the first joined row is used. When there is no active marker, or the
                  // marker points to a missing account, the join is empty and the result is null.
                  return reader.Read() ? GetUserAccount.CreateEntityFromReader(reader) : null;
               }
            }
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadActiveAcc");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read active user account entry.", exception);
         }
      }
   }
}
