/*
 * Creates, if absent, the table of client installations, with one row per install path,
 * application name and application version. Errors are not caught.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateClientsTable
    {
        /// <summary>
        /// Execute the generation step for the Clients table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateClientsTable)}");

            using (var command = connection.CreateCommand())
            {
                // Because of UNIQUE(InstallPath, ApplicationName, ApplicationVersion), the same
                // application version installed in two paths yields two rows. Id is the target of
                // the ClientId foreign key in the active license keys table, where deleting a
                // client cascades. ApiVersion, ClientVersion and both time columns may be NULL.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.Clients.TableName} " +
                                      $"  ({SQLiteSchema.Clients.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.Clients.InstallPath} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.Clients.ApplicationName} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.Clients.ApplicationVersion} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.Clients.ApiVersion} TEXT, " +
                                      $"  {SQLiteSchema.Clients.ClientVersion} TEXT, " +
                                      $"  {SQLiteSchema.Clients.LastUsed} INTEGER, " +
                                      $"  {SQLiteSchema.Clients.LastModified} INTEGER, " +
                                      $"  UNIQUE({SQLiteSchema.Clients.InstallPath}, {SQLiteSchema.Clients.ApplicationName}, {SQLiteSchema.Clients.ApplicationVersion}))";
                command.ExecuteNonQuery();
            }
        }
    }
}
