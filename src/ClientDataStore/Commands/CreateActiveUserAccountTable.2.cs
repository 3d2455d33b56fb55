/*
 * Creates the ActiveUserAccount table if it is missing. The table points at one UserAccounts row
 * as the current account.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateActiveUserAccountTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateActiveUserAccountTable));

         // The id defaults to 0 and is unique, so rows written without an id share one slot.
         // Unlike Sessions and UserDetails, the foreign key has no ON DELETE CASCADE.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS ActiveUserAccount (
  id               INTEGER NOT NULL DEFAULT 0 UNIQUE,
  userAccounts_id  INTEGER,
  lastModified		 INTEGER,
  FOREIGN KEY(userAccounts_id) REFERENCES UserAccounts(id),
  PRIMARY KEY(id))";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
