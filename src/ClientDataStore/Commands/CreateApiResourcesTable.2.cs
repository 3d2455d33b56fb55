/*
 * Creates the ApiResources table if it is missing. The table holds one cached resource record per
 * API version.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class CreateApiResourcesTable
   {
      public static void Execute(SQLiteConnection connection, ILogger logger)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace(nameof(CreateApiResourcesTable));

         // apiVersion is the text primary key, so there is one row per version. GetApiResources
         // decrypts links from the blob and reads signature as a possibly-null string.
         const string SQLCreateTableCommand = @"CREATE TABLE IF NOT EXISTS ApiResources (
  apiVersion TEXT NOT NULL PRIMARY KEY,
  lastModified INTEGER,
  signature TEXT,
  links BLOB)";

         using (var command = connection.CreateCommand())
         {
            command.CommandText = SQLCreateTableCommand;
            command.ExecuteNonQuery();
         }
      }
   }
}
