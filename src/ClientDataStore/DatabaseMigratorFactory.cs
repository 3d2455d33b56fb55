/*
 * Builds the migrator that SQLiteDatabase uses when no migrator is supplied, with the known
 * migrations registered in one array. Only InitialMigration is listed, so its version becomes
 * LatestVersion. The default configuration applies unless one is passed in.
 */
using Welnodor.WebPortalClient.ClientDataStore.Migrations;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class DatabaseMigratorFactory
{
    public static IEnumerable<IMigration> DefaultMigrations()
    {
        // Explicitly register migrations here:
        return new IMigration[] { new InitialMigration() };
    }

    public static IDatabaseMigrator CreateDefaultMigrator(ILogger logger)
    {
        return CreateDefaultMigrator(new DatabaseMigratorConfiguration(), logger);
    }

    public static IDatabaseMigrator CreateDefaultMigrator(DatabaseMigratorConfiguration configuration, ILogger logger)
    {
        return new DatabaseMigrator(configuration, logger, DefaultMigrations());
    }
}
