/*
 * Opens the SQLite file, creates the schema, and checks its version and integrity. It also deletes
 * the database file when it has to be rebuilt. OpenAndEnsureCreated enables foreign keys, creates
 * the single-row Schema table and the data tables, then calls EnsureCompatibleVersion. On failure
 * it disposes the connection and throws DataStoreException or DataStoreCorruptException. Deletion
 * is split in two: DeleteDatabase retries, then renames the file or leaves a .delete marker when
 * it cannot delete it. DeleteDatabaseWhenDeleteFileExists removes whatever that marker stands for
 * on a later start.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

#nullable enable
namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class SQLiteDatabase
{
    /// <summary>
    /// Passed as the path for a database held in memory; the provider compares against it to skip
    /// directory creation.
    /// </summary>
    public const string InMemoryPath = ":memory:";

    public static SQLiteConnection OpenAndEnsureCreated(string path, int requiredVersion, ILogger logger)
    {
        var connectionString = new SQLiteConnectionStringBuilder { DataSource = path }.ToString();
        var connection = new SQLiteConnection(connectionString, true);
        try
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // SQLite enables foreign key enforcement per connection, so it is set right after
                // each open.
                command.CommandText = "PRAGMA foreign_keys=ON";
                command.ExecuteNonQuery();
            }
            using (var command = connection.CreateCommand())
            {
                // CHECK (id = 0) allows at most one row, which holds the schema version read by
                // EnsureCompatibleVersion.
                command.CommandText = "CREATE TABLE IF NOT EXISTS Schema (  id INTEGER PRIMARY KEY CHECK (id = 0),  version INTEGER,   meta BLOB) ";
                command.ExecuteNonQuery();
            }
            CreateActiveUserAccountTable.Execute(connection, logger);
            CreateApiResourcesTable.Execute(connection, logger);
            CreateClientsTable.Execute(connection, logger);
            CreateSessionsTable.Execute(connection, logger);
            CreateUserAccountsTable.Execute(connection, logger);
            CreateUserDetailsTable.Execute(connection, logger);
            CreateEventLogsTable.Execute(connection, logger);
        }
        catch (SQLiteException e)
        {
            // Disposed here because the caller never receives this connection.
            connection?.Dispose();

            logger.Warn($"Failed to initialize the SQLite database (Message={e.Message})");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBInit");
            throw new DataStoreException($"Failed to initialize the SQLite database. See inner exception for details. (ConnectionString={path}).", e);
        }

        try
        {
            EnsureCompatibleVersion(connection, requiredVersion, logger);
            return connection;
        }
        catch (DataStoreException)
        {
            // The version check failed, so the connection is disposed before the exception reaches
            // the caller.
            connection?.Dispose();
            throw;
        }
    }

    public static void EnsureCompatibleVersion(SQLiteConnection connection, int requiredVersion, ILogger logger)
    {
        try
        {
            using var command = connection.CreateCommand();
            // INSERT OR IGNORE writes requiredVersion only into an empty table. An existing row
            // keeps its stored version, which the SELECT then returns.
            command.CommandText = "INSERT OR IGNORE INTO Schema (id, version) VALUES (0, $version);SELECT version FROM Schema WHERE id = 0;";
            command.Parameters.AddWithValue("$version", requiredVersion);
            var result = command.ExecuteScalar();
            // With requiredVersion 3, a new file stores and returns 3 and passes. A file written
            // with version 2 returns 2 and throws. A file at 4 also passes, since only lower
            // versions are rejected.
            if (Convert.ToInt32(result) >= requiredVersion)
                logger.Debug($"The database schema version is {result}, which matches the required version.");
            else
                throw new DataStoreException("The database schema is outdated. The database has to be recreated.");
        }
        catch (SQLiteException ex)
        {
            // The connection is disposed here, so callers must not use it after this exception.
            connection?.Dispose();

            logger.Warn($"Failed to obtain the schema version (Message={ex.Message})");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBInit");
            throw new DataStoreCorruptException("Failed to obtain the schema version. See inner exception for details.", ex);
        }
    }

    public static void EnsureIntegrityCheck(SQLiteConnection connection, ILogger logger)
    {
        try
        {
            using var command = new SQLiteCommand("PRAGMA integrity_check;", connection);

            var result = command.ExecuteScalar();

            if (result is string info && string.Equals("ok", info, StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("The SQLite integrity check succeeded.");
                return;
            }

            logger.Error($"The SQLite integrity check failed. The database has to be recreated. (Result = {result})");
            throw new DataStoreCorruptException("The integrity check failed");
        }
        catch (SQLiteException e)
        {
            logger.Error("The SQLite integrity check failed. The database has to be recreated. (Message = " + e.Message + ")");
            throw new DataStoreCorruptException("The integrity check failed", e);
        }
    }

    /// <summary>
    /// This never returns normally. When the integrity check passes, the exception built by exceptionFactory is
    /// thrown. When it fails, DataStoreCorruptException is thrown instead.
    /// </summary>
    public static void EnsureIntegrityCheckOrRethrow(SQLiteConnection connection, ILogger logger, Func<Exception> exceptionFactory)
    {
        EnsureIntegrityCheck(connection, logger);
        throw exceptionFactory();
    }

    public static void DeleteDatabaseWhenDeleteFileExists(string path, ILogger logger)
    {
        // The .delete marker is looked up in the database's own directory, so a path without a
        // directory part cannot be checked.
        var databaseDirectory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(databaseDirectory))
        {
            logger.Warn("The database is not located in a valid directory: " + databaseDirectory + ".");
            return;
        }

        var deleteMarkerFile = Path.Combine(databaseDirectory, ".delete");
        if (File.Exists(deleteMarkerFile) == false)
            return;

        logger.Info("A .delete file exists. Trying to delete that file and the database.");
        try
        {
            // An empty file is a marker and the database at path is still the old one. A non-empty
            // file is the renamed old database, so the file at path is new and must be kept.
            var filesToDelete = new FileInfo(deleteMarkerFile).Length == 0
                ? new[] { path, deleteMarkerFile }
                : new[] { deleteMarkerFile };
            // Files that are already gone are skipped, so a cleanup that stopped halfway does not
            // fail here.
            foreach (var fileToDelete in filesToDelete)
            {
                if (File.Exists(fileToDelete))
                {
                    File.Delete(fileToDelete);
                    logger.Info($"Successfully deleted '{fileToDelete}'.");
                }
            }
            logger.Info("The database has been reset.");
        }
        catch (Exception e)
        {
            // Any failure, including a locked file, is wrapped so that startup stops with
            // DataStoreDeleteException.
            throw new DataStoreDeleteException($"Failed to delete the database files located at '{databaseDirectory}'.", e);
        }
    }

    /// <summary>
    /// backupPath stays empty when no backup is requested, and becomes null when a backup was
    /// requested but failed. requiresAppRestart is true only when deleting and renaming both failed
    /// and an empty .delete marker was written.
    /// </summary>
    public static void DeleteDatabase(string path, bool tryCreateBackup, ILogger logger, out string? backupPath, out bool requiresAppRestart)
    {
        // Make sure that no connections are open, otherwise the database can not be deleted.
        SQLiteConnection.ClearAllPools();

        Exception? lastException = null;
        requiresAppRestart = false;
        backupPath = string.Empty;

        // A missing file returns before any backup is attempted.
        if (File.Exists(path) == false)
        {
            logger.Info($"The given database at '{path}' does not exist. A delete operation is not required or possible.");
            return;
        }

        String? databaseDirectory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(databaseDirectory))
        {
            logger.Error("The database is not located in a valid directory: " + databaseDirectory + ".");
            throw new DataStoreDeleteException($"Failed to delete the database file located at '{path}'. The directory name appears to be invalid.");
        }

        if (tryCreateBackup)
            backupPath = TryCreateBackup(path, databaseDirectory, logger);

        // Attempt to delete the database file.
        // 1.) Ensure that there are no connections (on the same process!).
        // 2.) Try to delete the database file and retry if that fails.
        // 3.) Whenever that fails, rename the database file. If renaming fails as well, require an app restart. Each startup will check for the .delete marker.

        // 2.) Try to delete
        const int retryAttempts = 3;
        // Sleeps 50, 100 and 150 ms after the first, second and third failed attempts, about 300
        // ms in all, before falling back to renaming. A successful delete returns at once.
        for (int retryCount = 0; retryCount < retryAttempts; retryCount++)
        {
            try
            {
                File.Delete(path);
                logger.Info($"The database file at '{path}' has been deleted.");
            }
            catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
            {
                lastException = e;
                Thread.Sleep((retryCount + 1) * 50);
                continue;
            }
            return;
        }

        // 3.) Rename the file, so that the deletion can be retried next startup.
        logger.Warn($"All attempts to delete the database file at '{path}' failed. Trying to rename the file. The last exception is: {lastException?.Message}");
        try
        {
            // The renamed file is non-empty, so on the next start
            // DeleteDatabaseWhenDeleteFileExists deletes only the marker and keeps whatever
            // database is then at path.
            File.Move(path, Path.Combine(databaseDirectory, ".delete"));
            logger.Info($"The database file at '{path}' has been renamed and will be deleted on next startup.");
            return;
        }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            logger.Error("Failed to rename the database file. An attempt to delete the database will be made on next startup.");
        }

        requiresAppRestart = true;
        try
        {
            // An empty marker tells the next start to delete the file at path as well as the
            // marker. The stream is closed at once, since only the file's existence and zero
            // length are read.
            using var _ = File.Create(Path.Combine(databaseDirectory, ".delete"));
            logger.Warn("The database file could not be deleted or renamed. A .delete file has been created and the application will retry to delete the database after a restart");
        }
        catch (Exception e)
        {
            // Only this last step throws. Failures in deleting or renaming were absorbed above.
            throw new DataStoreDeleteException("Failed to delete the database file and to create a temporary file indicating to delete the database after a restart.", e);
        }
    }

    /// <summary>
    /// Copies the database into the given directory under its own name plus a local time suffix,
    /// overwriting any file with the same name. A failure is only logged and returns null, so
    /// deletion still proceeds.
    /// </summary>
    private static string? TryCreateBackup(string databasePath, string targetDirectory, ILogger logger)
    {
        var databaseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(databasePath);
        var backupFilePath = Path.Combine(
            targetDirectory, databaseFileNameWithoutExtension + "-" + DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss") + ".db");

        try
        {
            File.Copy(databasePath, backupFilePath, true);
            logger.Info($"Successfully created a database backup. The backup is located at '{backupFilePath}'.");
            return backupFilePath;
        }
        catch (Exception e)
        {
            logger.Warn("Failed to create database backup: " + e.Message);
        }
        return null;
    }
}
