/*
 * Builds schema version 1 by running each table-creation command in turn on the given connection.
 * It creates the legacy schema table, then the active user account, API resources, clients,
 * sessions, user accounts, user details, event logs, license keys and active license keys tables.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.Extensions;
namespace Welnodor.WebPortalClient.ClientDataStore.Migrations
{
    internal class InitialMigration : IMigration
    {
        /// <summary>
        /// The schema version number this migration is identified by.
        /// </summary>
        public int Version => 1;

        public void Execute(SQLiteConnection connection, ILogger logger)
        {
            logger.Trace("Creating initial database schema (version 1)");
            CreateLegacySchemaTable.Execute(connection, logger);
            CreateActiveUserAccountTable.Execute(connection, logger);
            CreateApiResourcesTable.Execute(connection, logger);
            CreateClientsTable.Execute(connection, logger);
            CreateSessionsTable.Execute(connection, logger);
            CreateUserAccountsTable.Execute(connection, logger);
            CreateUserDetailsTable.Execute(connection, logger);
            CreateEventLogsTable.Execute(connection, logger);
            CreateLicenseKeysTable.Execute(connection, logger);
            CreateActiveLicenseKeysTable.Execute(connection, logger);
        }
    }
}
