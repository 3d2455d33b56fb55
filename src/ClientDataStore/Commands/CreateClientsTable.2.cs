/*
 * Creates the Clients table if it is missing. Each row records one installed client application
 * and when it was last used and modified.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateClientsTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateClientsTable));

         // Uniqueness on the triple (installPath, applicationName, applicationVersion) means the
         // same application and version installed in two paths gives two rows. AUTOINCREMENT keeps
         // ids from being reused after deletes.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS Clients (
  id                   INTEGER PRIMARY KEY AUTOINCREMENT,
  installPath          TEXT NOT NULL,
  applicationName      TEXT NOT NULL,
  applicationVersion   TEXT NOT NULL,
  apiVersion           TEXT,
  clientVersion        TEXT,
  lastUsed             INTEGER,
  lastModified         INTEGER,
  UNIQUE(installPath, applicationName, applicationVersion))";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
