/*
 * Creates, if absent, the table holding per-API-version resource data: a modification time, a
 * signature and a links blob. Errors are not caught.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateApiResourcesTable
    {
        /// <summary>
        /// Execute the generation step for the ApiResources table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateApiResourcesTable)}");

            using (var command = connection.CreateCommand())
            {
                // ApiVersion is the text primary key, so the table holds at most one row per
                // version and has no separate numeric id.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.ApiResources.TableName} (" +
                                      $"  {SQLiteSchema.ApiResources.ApiVersion}  TEXT NOT NULL PRIMARY KEY, " +
                                      $"  {SQLiteSchema.ApiResources.LastModified}	INTEGER, " +
                                      $"  {SQLiteSchema.ApiResources.Signature}		TEXT, " +
                                      $"  {SQLiteSchema.ApiResources.Links}	        BLOB)";
                command.ExecuteNonQuery();
            }
        }
    }
}
