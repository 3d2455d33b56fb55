/*
 * Creates the UserDetails table if it is missing. It stores encrypted per-account details for each
 * API version.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateUserDetailsTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateUserDetailsTable));

         // UNIQUE(apiVersion, userAccounts_id) is the constraint that the ON CONFLICT upsert in
         // AddOrUpdateUserDetails relies on. The foreign key declares cascading removal with the
         // account.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS UserDetails (
   id               INTEGER PRIMARY KEY AUTOINCREMENT,
  userAccounts_id  INTEGER NOT NULL,
  apiVersion       TEXT NOT NULL,
  lastModified     INTEGER,
  data             BLOB,
  FOREIGN KEY(userAccounts_id) REFERENCES UserAccounts(id) ON DELETE CASCADE,
  UNIQUE(apiVersion, userAccounts_id))";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
