/*
 * Creates the Sessions table if it is missing. It stores at most one encrypted session blob per
 * user account and API version.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateSessionsTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateSessionsTable));

         // UNIQUE(userAccounts_id, apiVersion) limits each account to one session per version. The
         // foreign key declares that sessions are removed along with their UserAccounts row.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS Sessions (
  id               INTEGER PRIMARY KEY AUTOINCREMENT,
  userAccounts_id  INTEGER NOT NULL,
  apiVersion       TEXT NOT NULL,
  lastModified     INTEGER,
  type             TEXT,
  data             BLOB,
  UNIQUE(userAccounts_id, apiVersion),
  FOREIGN KEY(userAccounts_id) REFERENCES UserAccounts(id) ON DELETE CASCADE)";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
