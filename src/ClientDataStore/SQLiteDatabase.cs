/*
 * Opens the client's SQLite database file and keeps it usable. It creates the folder, honours a
 * pending .delete marker, and opens the connection with foreign keys on. It then runs the migrator
 * and checks both the Schema table version and SQLite's integrity check. When this pipeline throws
 * DataStoreException, the file is backed up and deleted (or renamed to the .delete marker), and
 * the pipeline runs once more on a fresh file. If neither delete nor rename works, an empty
 * .delete marker is written and a restart is demanded; the next startup removes the file before
 * opening it.
 */
using System.Data.SQLite;
using System.IO;
using DentalConfig;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class SQLiteDatabase
{
    /// <summary>
    /// SQLite's special name for a database held only in memory. It skips directory creation and
    /// has no file to delete.
    /// </summary>
    public const string InMemoryPath = ":memory:";
    /// <summary>
    /// The minimum value required in the Schema row with id 0. EnsureCompatibleVersion records it
    /// there on first use.
    /// </summary>
    public static int DatabaseVersion = 3;

    /// <summary>
    /// The synchronous overloads block the calling thread until the async pipeline completes.
    /// </summary>
    public static SQLiteConnection CreateAndOpenConnection(string path, ILogger logger, bool resetDatabase = false) =>
        CreateAndOpenConnectionAsync(path, logger, resetDatabase).GetAwaiter().GetResult();

    public static SQLiteConnection CreateAndOpenConnection(string path, ILogger logger, IDatabaseMigrator migrator, bool resetDatabase = false) =>
        CreateAndOpenConnectionAsync(path, logger, migrator, resetDatabase).GetAwaiter().GetResult();

    /// <summary>
    /// Uses the default migrator with the default configuration.
    /// </summary>
    public static Task<SQLiteConnection> CreateAndOpenConnectionAsync(string path, ILogger logger, bool resetDatabase = false, CancellationToken cancellationToken = default)
        => CreateAndOpenConnectionAsync(path, logger, DatabaseMigratorFactory.CreateDefaultMigrator(logger), resetDatabase, cancellationToken);

    public static async Task<SQLiteConnection> CreateAndOpenConnectionAsync(string path, ILogger logger, IDatabaseMigrator migrator, bool resetDatabase = false, CancellationToken cancellationToken = default)
    {
        EnsureDirectoryExists(path);

        if (logger is null)
        {
            throw new ArgumentNullException(nameof(logger));
        }

        if (migrator is null)
        {
            throw new ArgumentNullException(nameof(migrator));
        }

        logger.Trace("Initializing SQLite database at " + path);
        // Runs before the connection is opened, so any deletion left pending by an earlier run
        // happens before SQLite opens the file.
        DeleteDatabaseWhenDeleteFileExists(path, logger);
        SQLiteConnection? connection = null;
        try
        {
            // A DataStoreException from opening, migrating or the version check sends control to
            // the recovery below. Other exceptions, cancellation included, propagate.
            connection = OpenConnection(path, logger, resetDatabase);
            await ExecuteMigrationsAndEnsureValidAsync(migrator, connection, logger, cancellationToken);
        }
        catch (DataStoreException ex)
        {
            // Recovery backs up and deletes the file, then retries the whole open-and-migrate
            // pipeline once. A second failure is not caught and reaches the caller.
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBCorrupt");
            logger.Error($"The webportal database appears to be outdated or corrupt. Attempting to recreate it. (Error={ex})");
            DeleteDatabase(path, true, logger, out _, out var requiresDeletionOnNextStartup);
            // Neither delete nor rename worked and only a .delete marker exists. The old file is
            // still at path, so reopening would hit the same failure.
            if (requiresDeletionOnNextStartup)
            {
                logger.Error("The database could not be repaired. A restart is required to delete and recreate the database.");
                throw new DataStoreCorruptException("The database appears to be corrupt and could not be repaired. An application restart is required.", null);
            }

            // After a delete or rename the path is free, so this opens a new empty database that
            // the migrator builds from version 0.
            connection = OpenConnection(path, logger, resetDatabase);
            await ExecuteMigrationsAndEnsureValidAsync(migrator, connection, logger, cancellationToken);
        }

        return connection;
    }

    /// <summary>
    /// Never returns normally. Either the integrity check throws DataStoreCorruptException, or the
    /// exception built by exceptionFactory is thrown.
    /// </summary>
    public static void EnsureIntegrityCheckOrRethrow(SQLiteConnection connection, ILogger logger, Func<Exception> exceptionFactory)
    {
        EnsureIntegrityCheck(connection, logger);
        throw exceptionFactory();
    }

    public static void EnsureIntegrityCheck(SQLiteConnection connection, ILogger logger)
    {
        try
        {
            using var command = new SQLiteCommand("PRAGMA integrity_check;", connection);
            var result = command.ExecuteScalar();
            if (result is string str && string.Equals("ok", str, StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("The SQLite integrity check succeeded.");
            }
            else
            {
                logger.Error($"The SQLite integrity check failed. The database has to be recreated. (Result = {result})");
                throw new DataStoreCorruptException("The integrity check failed", null);
            }
        }
        catch (SQLiteException ex)
        {
            logger.Error("The SQLite integrity check failed. The database has to be recreated. (Message = " + ex.Message + ")");
            throw new DataStoreCorruptException("The integrity check failed", ex);
        }
    }

    private static SQLiteConnection OpenConnection(string path, ILogger logger, bool resetDatabase = false)
    {
        var connectionString = new SQLiteConnectionStringBuilder { DataSource = path }.ToString();
        var connection = new SQLiteConnection(connectionString, parseViaFramework: true);
        try
        {
            connection.Open();

            if (resetDatabase)
            {
                // Runs before foreign keys are switched on, so the table drops are not subject to
                // foreign key checks between tables.
                ResetDatabase(connection, logger);
            }

            using var foreignKeysCommand = connection.CreateCommand();
            // SQLite leaves foreign key enforcement off unless each connection turns it on.
            foreignKeysCommand.CommandText = "PRAGMA foreign_keys=ON";
            foreignKeysCommand.ExecuteNonQuery();

            return connection;
        }
        catch (SQLiteException ex)
        {
            // Only SQLite errors are caught here. The DataStoreException from ResetDatabase passes
            // through unchanged.
            connection?.Dispose();
            logger.Warn("Failed to initialize the SQLite database (Message=" + ex.Message + ")");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBInit");
            throw new DataStoreException("Failed to initialize the SQLite database. See inner exception for details. (ConnectionString=" + path + ").", ex);
        }
    }

    internal static void ResetDatabase(SQLiteConnection connection, ILogger logger)
    {
        try
        {
            logger.Trace("Database reset initiated");
            // Each table is dropped in its own statement with no transaction, so a failure partway
            // leaves the earlier tables dropped.
            var tables = GetTableList.Execute(connection, logger);
            foreach (var table in tables)
            {
                using (var command = connection.CreateCommand())
                {
                    var validatedTableName = table;
                    try
                    {
                        // Identifiers cannot be bound as parameters, so each name goes through the
                        // sanitizer before it is spliced into DROP TABLE. A name the sanitizer
                        // rejects aborts the reset.
                        validatedTableName = DentalConfig.Utils.SqliteIdentifierHelper.SanitizeIdentifier(table);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.AddSessionEvent($"WebPortalClient.SQLiteDatabase.ResetDatabase Warning(UnexpectedIdentifier={table})");
                        logger.Warn($"Unexpected SQLite identifier pattern: {table}. This may indicate database corruption or tampering.");
                        throw new DataStoreException($"Invalid table name encountered during database reset: {table}", ex);
                    }
                    command.CommandText = $"DROP TABLE IF EXISTS {validatedTableName};";
                    command.ExecuteNonQuery();
                }

                logger.Trace("Removed database table " + table);
            }

            // Also reset the schema version to 0; otherwise, we'll never be able to migrate
            using var schemaCommand = connection.CreateCommand();
            schemaCommand.CommandText = "PRAGMA user_version = 0";
            schemaCommand.ExecuteNonQuery();
            logger.Trace("Database reset completed successfully");
        }
        catch (Exception ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReset");
            logger.Error($"The database reset failed. {ex}");
            // Every failure is wrapped again here, including the DataStoreException above.
            throw new DataStoreException("The database reset failed.", ex);
        }
    }

    private static void EnsureDirectoryExists(string path)
    {
        Verify.EnsureArgumentNotNull(path, nameof(path));

        // For in-memory databases, skip directory creation
        if (path == InMemoryPath)
        {
            return;
        }

        var directoryName = Path.GetDirectoryName(path) ?? string.Empty;
        if (Directory.Exists(directoryName))
        {
            return;
        }

        try
        {
            // Also creates any missing parent directories.
            Directory.CreateDirectory(directoryName);
        }
        catch (Exception e) when (e is ArgumentException or UnauthorizedAccessException or IOException or NotSupportedException)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBMKDir");
            // Only the listed filesystem exceptions become DataStoreException; any other exception
            // propagates as it is.
            throw new DataStoreException("Error creating the directory " + directoryName + ". See inner exception for details.", e);
        }
    }

    private static async Task ExecuteMigrationsAndEnsureValidAsync(IDatabaseMigrator migrator, SQLiteConnection connection, ILogger logger, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any migration error except cancellation is wrapped as DataStoreException. The
            // caller treats that as a reason to recreate the database.
            await migrator.ExecuteMigrationsAsync(connection, cancellationToken);
        }
        catch (Exception ex)
        {
            // The connection is disposed for every failure, cancellation included, before the
            // exception is rethrown.
            connection?.Dispose();
            if (ex is OperationCanceledException)
            {
                throw;
            }

            logger.Error($"Failed to execute database migrations (Error={ex})");
            throw new DataStoreException("Failed to execute database migrations. See inner exception for details.", ex);
        }

        try
        {
            // The version check runs before the integrity check. A DataStoreException from either
            // disposes the connection before it reaches the caller.
            EnsureCompatibleVersion(connection, DatabaseVersion, logger);
            EnsureIntegrityCheck(connection, logger);
        }
        catch (DataStoreException)
        {
            connection?.Dispose();
            throw;
        }
    }

    private static void EnsureCompatibleVersion(SQLiteConnection connection, int requiredVersion, ILogger logger)
    {
        try
        {
            using var command = connection.CreateCommand();

            // Ensure the schema version is stored in the Schema table
            command.CommandText = "INSERT OR IGNORE INTO Schema (id, version) VALUES (0, $version);" +
                "SELECT version FROM Schema WHERE id = 0;";
            command.Parameters.AddWithValue("$version", requiredVersion);

            // On a fresh schema, the insert stores DatabaseVersion and the select returns it. If
            // the row already holds 2 while DatabaseVersion is 3, the insert is ignored, 2 is
            // returned, and the outdated branch throws.
            var result = command.ExecuteScalar();
            var existingVersion = Convert.ToInt32(result);

            if (existingVersion >= requiredVersion)
            {
                logger.Debug($"The database schema version is {result}, which matches the required version.");
            }
            else
            {
                // Thrown inside the try but not an SQLiteException, so it leaves unwrapped and the
                // caller recreates the database.
                throw new DataStoreException("The database schema is outdated. The database has to be recreated.", null);
            }
        }
        catch (SQLiteException ex)
        {
            // A missing Schema table also lands here, because the statement fails with an SQLite
            // error.
            connection?.Dispose();
            logger.Warn("Failed to obtain the schema version (Message=" + ex.Message + ")");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBInit");
            throw new DataStoreCorruptException("Failed to obtain the schema version. See inner exception for details.", ex);
        }
    }

    private static void DeleteDatabaseWhenDeleteFileExists(string path, ILogger logger)
    {
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir))
        {
            logger.Warn("The database is not located in a valid directory: " + dir + ".");
            return;
        }

        // The marker sits in the database's directory, where DeleteDatabase writes it.
        var deleteFilePath = Path.Combine(dir, ".delete");
        if (!File.Exists(deleteFilePath))
        {
            return;
        }

        logger.Info("A .delete file exists. Trying to delete that file and the database.");
        try
        {
            // The database is deleted before the marker. If deleting the database fails, the
            // marker is kept for the next startup. An empty file is a marker and the database at
            // path is still the old one. A non-empty file is the renamed old database, so the file
            // at path is new and is kept.
            var filesToDelete = new FileInfo(deleteFilePath).Length == 0
                ? new[] { path, deleteFilePath }
                : new[] { deleteFilePath };
            // A file that is already gone is skipped, so an earlier cleanup that only half
            // finished still completes.
            foreach (var fileToDelete in filesToDelete)
            {
                if (!File.Exists(fileToDelete))
                {
                    continue;
                }

                File.Delete(fileToDelete);
                logger.Info($"Successfully deleted '{fileToDelete}'.");
            }

            logger.Info("The database has been reset.");
        }
        catch (Exception ex)
        {
            // Any failure, such as the file still being locked, becomes DataStoreDeleteException.
            // It is raised before the try in the caller, so startup stops before the database is
            // opened.
            throw new DataStoreDeleteException("Failed to delete the database files located at '" + dir + "'.", ex);
        }
    }

    public static void DeleteDatabase(string path, bool tryCreateBackup, ILogger logger, out string backupPath, out bool requiresAppRestart)
    {
        // Pooled connections can keep the file open, which would make the delete fail.
        SQLiteConnection.ClearAllPools();
        Exception? lastException = null;
        requiresAppRestart = false;
        backupPath = string.Empty;
        // Returns with requiresAppRestart false and an empty backupPath. This also covers
        // InMemoryPath, which is never a file.
        if (!File.Exists(path))
        {
            logger.Info("The given database at '" + path + "' does not exist. A delete operation is not required or possible.");

            return;
        }

        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir))
        {
            logger.Error("The database is not located in a valid directory: " + dir + ".");
            throw new DataStoreDeleteException("Failed to delete the database file located at '" + path + "'. The directory name appears to be invalid.", null);
        }

        // Create a backup when requested
        if (tryCreateBackup)
        {
            // The backup is made before any delete attempt. A failed backup is only logged, and
            // deletion goes ahead.
            backupPath = TryCreateBackup(path, dir, logger);
        }

        // Up to three tries, with pauses of 50, 100 and 150 ms after each failure. The first
        // success returns.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                File.Delete(path);
                logger.Info("The database file at '" + path + "' has been deleted.");
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
            {
                lastException = ex;
                Thread.Sleep(50 * (i + 1));
                continue;
            }

            return;
        }

        logger.Warn("All attempts to delete the database file at '" + path + "' failed. Trying to rename the file. The last exception is: " + lastException?.Message);

        try
        {
            // The renamed file is not empty, so the next startup deletes only this marker and
            // keeps the new database at path. File.Move fails when a .delete file already exists,
            // which leads to the empty-marker path below.
            File.Move(path, Path.Combine(dir, ".delete"));
            logger.Info("The database file at '" + path + "' has been renamed and will be deleted on next startup.");
            return;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            logger.Error("Failed to rename the database file. An attempt to delete the database will be made on next startup.");
        }

        requiresAppRestart = true;
        try
        {
            // An empty marker tells the next startup that the file at path is the old database and
            // must be deleted together with the marker. File.Create truncates an existing .delete
            // file to empty.
            using var fileStream = File.Create(Path.Combine(dir, ".delete"));
            logger.Warn("The database file could not be deleted or renamed. A .delete file has been created and the application will retry to delete the database after a restart");
        }
        catch (Exception ex)
        {
            throw new DataStoreDeleteException("Failed to delete the database file and to create a temporary file indicating to delete the database after a restart.", ex);
        }
    }

    private static string? TryCreateBackup(string databasePath, string targetDirectory, ILogger logger)
    {
        var fileName = Path.GetFileNameWithoutExtension(databasePath);
        // The name is the database file name without its extension, a dash, a local timestamp to
        // the second, and .db. Overwriting is allowed, so two backups in the same second keep only
        // the last.
        var backupFileName = fileName + "-" + DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss") + ".db";
        var backupFile = Path.Combine(targetDirectory, backupFileName);

        try
        {
            File.Copy(databasePath, backupFile, true);
            logger.Info("Successfully created a database backup. The backup is located at '" + backupFile + "'.");
            return backupFile;
        }
        catch (Exception ex)
        {
            // A backup failure never stops the delete; the null return tells the caller that no
            // backup exists.
            logger.Warn($"Failed to create database backup: {ex.Message}");
        }

        return null;
    }
}
