/*
 * Creates the UserAccounts table if it is missing. Each row is one login identity, with login,
 * login-error and logout times.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateUserAccountsTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateUserAccountsTable));

         // An account is identified by the pair (userId, identityProvider), so the same userId
         // under two providers makes two accounts. The AUTOINCREMENT id is the key that the other
         // tables reference.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS UserAccounts (
  id               INTEGER PRIMARY KEY AUTOINCREMENT,
  userId           TEXT NOT NULL,
  identityProvider TEXT NOT NULL,
  hasRealIdentity  INTEGER,
  lastLogin        INTEGER,
  lastLoginError   INTEGER,
  lastLogout       INTEGER,
  lastModified     INTEGER,
  UNIQUE(userId, identityProvider))";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
