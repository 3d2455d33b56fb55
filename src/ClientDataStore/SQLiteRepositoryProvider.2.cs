/*
 * Owns the single SQLite connection for the client store and builds the repositories, which reach
 * it through GetConnection. The constructor first handles any pending .delete marker, then opens
 * and validates the database and optionally drops all tables. If opening, validation or the reset
 * throws DataStoreException, it deletes the file with a backup and opens a fresh one, once. Only
 * after a connection exists are SQLite log messages routed to the logger and the repositories
 * created.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;

#nullable enable
namespace Welnodor.WebPortalClient.ClientDataStore;

internal sealed class SQLiteRepositoryProvider : IRepositoryProvider, IDisposable
{
    private readonly ILogger _logger;
    private readonly string _path;
    private bool _disposed;
    private SQLiteConnection _connection;
    /// <summary>
    /// Passed as requiredVersion to the schema check. A file whose stored version is lower fails
    /// with DataStoreException, which the constructor answers by recreating the database.
    /// </summary>
    public const int DatabaseVersion = 3;

    public SQLiteRepositoryProvider(string path, ILogger logger, IKeyProvider keyProvider, bool resetDatabase = false)
    {
        Verify.EnsureArgumentNotNull(path);
        Verify.EnsureArgumentNotNull(logger);

        EnsureDirectoryExists(path);

        _path = path;
        _logger = logger;

        _logger.Trace("Initializing SQLite database at " + path);

        // Check whether there was a previous delete request which could not be fulfilled by deleting the database (and thus can be deleted now when restarting the client)
        SQLiteDatabase.DeleteDatabaseWhenDeleteFileExists(path, logger);

        try
        {
            // Reset runs inside this try, so a failed reset, which surfaces as DataStoreException,
            // also leads to deleting and recreating the file.
            _connection = OpenConnectionAndEnsureValid(path, logger);

            if (resetDatabase)
                Reset();
        }
        catch (DataStoreException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBCorrupt");
            // DataStoreException means that the database does not match exactly
            logger.Error($"The webportal database appears to be outdated or corrupt. Attempting to recreate it. (Error={ex})");
            
            // A backup is requested. If the file could be neither deleted nor renamed, reopening
            // would hit the same file, so startup stops and the next start handles the .delete
            // marker.
            SQLiteDatabase.DeleteDatabase(path, true, logger, out var _, out var requiresAppRestart);
            if (requiresAppRestart)
            {
                logger.Error("The database could not be repaired. A restart is required to delete and recreate the database.");
                throw new DataStoreCorruptException("The database appears to be corrupt and could not be repaired. An application restart is required.");
            }

            // A second failure here is not caught and propagates out of the constructor.
            _connection = OpenConnectionAndEnsureValid(path, logger);
        }

        // Replaces SQLite's default log output, so engine messages go through this logger with a
        // fixed prefix.
        SQLiteLog.RemoveDefaultHandler();
        SQLiteLog.Log += OnSqliteConnectionLog;

        ApiResourcesRepository = new ApiResourcesRepository(this, _logger, keyProvider);
        ClientRepository = new ClientRepository(this, _logger);
        SessionRepository = new SessionRepository(this, _logger, keyProvider);
        UserDetailsRepository = new UserDetailsRepository(this, _logger);
        // Created last because its constructor reads SessionRepository and UserDetailsRepository
        // from this provider.
        AccountRepository = new AccountRepository(this, _logger);
        EventLogRepository = new EventLogRepository(this, _logger);
    }

    public ApiResourcesRepository ApiResourcesRepository { get; }

    public ClientRepository ClientRepository { get; }

    public SessionRepository SessionRepository { get; }

    public AccountRepository AccountRepository { get; }

    public UserDetailsRepository UserDetailsRepository { get; }
    
    public EventLogRepository EventLogRepository { get; }

    /// <summary>
    /// Returns the current connection. Reset replaces it with a new object and disposes the old
    /// one, so callers should ask again rather than keep an earlier reference.
    /// </summary>
    public SQLiteConnection GetConnection() => _connection;

    private void OnSqliteConnectionLog(object? sender, LogEventArgs e)
    {
        _logger.Info("WebPortalClient: " + e.Message);
    }

    /// <summary>
    /// Drops every table GetTableList reports, then disposes the connection and reopens, which runs
    /// the create statements and checks again. Any failure is wrapped as DataStoreException.
    /// </summary>
    private void Reset()
    {
        try
        {
            _logger.Trace("Database reset initiated");

            var tableNames = GetTableList.Execute(_connection, _logger);
            foreach (var tableName in tableNames)
            {
                using var command = _connection.CreateCommand();
                // Embedded double quotes are doubled, as SQL requires for quoted identifiers, so a
                // name a"b becomes "a""b".
                command.CommandText = "DROP TABLE IF EXISTS \"" + tableName.Replace("\"", "\"\"") + "\";";
                command.ExecuteNonQuery();
                _logger.Trace("Removed database table " + tableName);
            }
            _connection.Dispose();
            _connection = OpenConnectionAndEnsureValid(_path, _logger);
            _logger.Trace("Database reset completed successfully");
        }
        catch (Exception e)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReset");
            _logger.Error($"The database reset failed. {e}");
            throw new DataStoreException("The database reset failed.", e);
        }
    }

    /// <summary>
    /// Adds the integrity check to opening. If it throws DataStoreException, the new connection is
    /// disposed before rethrowing, so the file is not left open.
    /// </summary>
    private static SQLiteConnection OpenConnectionAndEnsureValid(string path, ILogger logger)
    {
        var connection = SQLiteDatabase.OpenAndEnsureCreated(path, DatabaseVersion, logger);

        try
        {
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
        }
        catch (DataStoreException)
        {
            connection.Dispose();
            throw;
        }

        return connection;
    }

    private static void EnsureDirectoryExists(string path)
    {
        Verify.EnsureArgumentNotNull(path);
        // An in-memory database has no directory to create.
        if (path == SQLiteDatabase.InMemoryPath)
            return;

        var databaseDirectory = Path.GetDirectoryName(path) ?? string.Empty;
        if (Directory.Exists(databaseDirectory))
            return;

        try
        {
            Directory.CreateDirectory(databaseDirectory);
        }
        catch (Exception e) when (e is ArgumentException or UnauthorizedAccessException or IOException or NotSupportedException)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBMKDir");
            throw new DataStoreException("Error creating the directory " + databaseDirectory + ". See inner exception for details.", e);
        }
    }

    /// <summary>
    /// Calls after the first are ignored, so the connection is disposed only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _connection.Dispose();
    }
}
