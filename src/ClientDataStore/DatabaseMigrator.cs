using System.Data;
using System.Data.SQLite;
using DentalConfig;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal class DatabaseMigrator : IDatabaseMigrator
{
    /// <summary>
    /// Shared source of backoff jitter for every instance.
    /// </summary>
    private static readonly Random RND = new();
    private readonly ILogger _logger;
    private readonly DatabaseMigratorConfiguration _configuration;
    /// <summary>
    /// Keyed by IMigration.Version. The constructor rejects duplicate versions, so each key maps to
    /// exactly one migration.
    /// </summary>
    private readonly Dictionary<int, IMigration> _migrations;

    public DatabaseMigrator(DatabaseMigratorConfiguration configuration, ILogger logger, IEnumerable<IMigration> migrations)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _migrations = CreateAndValidateMigrations(migrations);
        // With no migrations this is 0, so any database counts as up to date. Versions need not be
        // contiguous here, but ExecuteMigrationsFromVersion needs a migration for every step.
        LatestVersion = _migrations.Keys.DefaultIfEmpty(0).Max();
    }

    public int LatestVersion { get; }

    /// <summary>
    /// The connection must already be open. Returns once the stored version is at least
    /// LatestVersion. Throws DataStoreException when a migration fails or after MaxRetryAttempts
    /// rounds that ended busy or with a changed version, and rethrows cancellation unwrapped.
    /// </summary>
    public async Task ExecuteMigrationsAsync(SQLiteConnection connection, CancellationToken cancellationToken = default)
    {
        if (connection is null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        if (connection.State != ConnectionState.Open)
        {
            throw new ArgumentException("The SQLite database connection must be open.", nameof(connection));
        }

        // Set busy timeout on the connection to handle concurrent access
        SetBusyTimeout(connection);

        var attempt = 0;
        while (attempt < _configuration.MaxRetryAttempts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Read outside the transaction as a quick check. This read is outside the try below,
            // so a busy error here is not handled by the busy-retry handler.
            var dbVersion = GetDatabaseVersion(connection);

            if (dbVersion >= LatestVersion)
            {
                _logger.Info($"Database is up to date (Version={dbVersion})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync UpdateToDate(Version={dbVersion})");
                return;
            }

            _logger.Info($"Attempting migration from version {dbVersion} to {LatestVersion} (Attempt={attempt + 1})");
            ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync(FromVersion={dbVersion}, ToVersion={LatestVersion}, Attempt={attempt + 1})");

            try
            {
                // Begin an immediate transaction to acquire a write lock
                using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);

                // Verify version hasn't changed while acquiring lock
                var lockedDbVersion = GetDatabaseVersion(connection);
                // Another process may have finished migrating between the first read and taking
                // the lock. Rolling back releases the lock without writing anything.
                if (lockedDbVersion >= LatestVersion)
                {
                    transaction.Rollback();
                    _logger.Info($"Migration was completed by another process (Version={lockedDbVersion})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync CompletedByOtherProcess(Version={lockedDbVersion})");
                    return;
                }

                // The version moved but is still below latest, e.g. 0 was read first and 1 under
                // the lock. Migrating from the stale number would rerun a step, so the loop starts
                // over.
                if (lockedDbVersion != dbVersion)
                {
                    transaction.Rollback();
                    _logger.Debug("Database version changed during lock acquisition, retrying");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync VersionChangedDuringLockAcquisition(ExpectedVersion={dbVersion}, ActualVersion={lockedDbVersion}, Attempt={attempt + 1})");

                    if (attempt < _configuration.MaxRetryAttempts - 1)
                    {
                        var delayMs = CalculateRetryDelay(attempt);
                        await Task.Delay(delayMs, cancellationToken);
                    }

                    // Retry the entire migration check
                    attempt++;
                    // The continue skips the increment at the end of the loop, so this round
                    // counts as one attempt.
                    continue;
                }

                // Execute migrations from current version to latest
                try
                {
                    // The migrations and the version write share the open transaction. A commit
                    // applies all of them together, and a rollback leaves the database at
                    // lockedDbVersion.
                    ExecuteMigrationsFromVersion(connection, lockedDbVersion);
                    SetDatabaseVersion(connection, LatestVersion);

                    transaction.Commit();
                    _logger.Info($"Successfully migrated database (Version={LatestVersion})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync Success(FromVersion={lockedDbVersion}, ToVersion={LatestVersion}, Attempt={attempt + 1})");
                    return;
                }
                catch (Exception ex)
                {
                    // Errors from migrations, busy errors included, end up here rather than in the
                    // busy-retry handler, so they are not retried.
                    try
                    {
                        transaction.Rollback();
                        _logger.Error($"Transaction rolled back due to migration failure (Attempt={attempt + 1}, CurrentVersion={lockedDbVersion}, TargetVersion={LatestVersion}, Error={ex})");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync Failed(Status=RollbackSucceeded, CurrentVersion={lockedDbVersion}, TargetVersion={LatestVersion}, Attempt={attempt + 1}, Error={ex.GetType().Name})");
                    }
                    catch (Exception rollbackEx)
                    {
                        _logger.Error($"Failed to rollback transaction after migration failure (Status=RollbackFailed, CurrentVersion={lockedDbVersion}, TargetVersion={LatestVersion}, Attempt={attempt + 1}, OriginalError={ex}, RollbackError={rollbackEx})");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync Failed(Status=RollbackFailed, CurrentVersion={lockedDbVersion}, TargetVersion={LatestVersion}, Attempt={attempt + 1}, OriginalError={ex.GetType().Name}, RollbackError={rollbackEx.GetType().Name})");

                        // Throw detailed exception when both migration and rollback fail (applies to all exception types)
                        throw new DataStoreException($"Database migration failed and transaction rollback also failed.", new AggregateException(ex, rollbackEx));
                    }

                    // This is thrown inside the outer try, so the general handler below wraps it
                    // once more in another DataStoreException.
                    throw new DataStoreException($"Database migration failed while migrating from version {lockedDbVersion} to version {LatestVersion} (Attempt={attempt + 1}/{_configuration.MaxRetryAttempts})", ex);
                }
            }
            catch (SQLiteException ex) when (IsBusyError(ex))
            {
                // Reached when BeginTransaction or the locked version read reports busy or locked.
                // After the delay, control falls through to the increment and the loop reads the
                // version again.
                _logger.Debug($"Database is busy, waiting for migration to complete (Attempt={attempt + 1})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync DatabaseBusy(Status=DatabaseBusy, Attempt={attempt + 1}, ErrorCode={ex.ResultCode})");

                // There is no delay after the last attempt, because the loop is about to give up.
                if (attempt < _configuration.MaxRetryAttempts - 1)
                {
                    var delayMs = CalculateRetryDelay(attempt);
                    await Task.Delay(delayMs, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation exceptions immediately without logging as error
                _logger.Info($"Migration operation was cancelled (Attempt={attempt + 1})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync Cancelled(Attempt={attempt + 1})");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Database migration failed (Error={ex})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync FailedWithException(Attempt={attempt + 1}, Error={ex.GetType().Name})");
                // Every other failure is wrapped and not retried, including the DataStoreException
                // from the inner handler.
                throw new DataStoreException("Database migration failed.", ex);
            }

            attempt++;
        }

        // Reached after MaxRetryAttempts rounds that each ended busy or with a changed version.
        // With MaxRetryAttempts 0 the loop never runs and this throws at once.
        _logger.Warn($"Database migration timed out waiting for other processes (MaxAttempts={_configuration.MaxRetryAttempts})");
        ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsAsync FailedWithMaxAttemptsExceeded(MaxAttempts={_configuration.MaxRetryAttempts})");

        throw new DataStoreException($"Failed to complete migration after {_configuration.MaxRetryAttempts} attempts", null);
    }

    /// <summary>
    /// A null sequence gives an empty map, and therefore a LatestVersion of 0.
    /// </summary>
    private Dictionary<int, IMigration> CreateAndValidateMigrations(IEnumerable<IMigration> migrations)
    {
        var map = new Dictionary<int, IMigration>();
        if (migrations is null)
        {
            return map;
        }

        foreach (var migration in migrations)
        {
            // Duplicates fail in the constructor, and the message names both migration types,
            // rather than failing at migration time.
            if (map.TryGetValue(migration.Version, out var existing))
            {
                throw new ArgumentException($"Migration with version {migration.Version} already exists (Existing={existing.GetType().Name}, Duplicate={migration.GetType().Name})", nameof(migrations));
            }

            map.Add(migration.Version, migration);
        }

        return map;
    }

    private void SetBusyTimeout(SQLiteConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA busy_timeout = {_configuration.BusyTimeoutMs}";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to set busy timeout for the SQLite database (TimeoutMs={_configuration.BusyTimeoutMs}, Error={ex})");
            ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.SetBusyTimeout FailedWithException(TimeoutMs={_configuration.BusyTimeoutMs})");
        }
    }

    private void ExecuteMigrationsFromVersion(SQLiteConnection connection, int fromVersion)
    {
        // Runs versions fromVersion+1 through LatestVersion in ascending order; e.g. from 1 with
        // migrations 2 and 3 it runs 2, then 3. A gap such as a missing 2 throws before any later
        // step, and the caller's rollback undoes the earlier steps.
        for (var version = fromVersion + 1; version <= LatestVersion; version++)
        {
            if (_migrations.TryGetValue(version, out var migration))
            {
                _logger.Debug($"Executing migration to version {version}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsFromVersion (FromVersion={fromVersion}, ToVersion={version})");
                migration.Execute(connection, _logger);
            }
            else
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.DatabaseMigrator.ExecuteMigrationsFromVersion MigrationNotFound(Version={version})");
                throw new DataStoreException($"Migration for version {version} not found", null);
            }
        }
    }

    private int GetDatabaseVersion(SQLiteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        // user_version is an integer kept in the database header, and it is 0 for a new file.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void SetDatabaseVersion(SQLiteConnection connection, int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version}";
        command.ExecuteNonQuery();
    }

    private bool IsBusyError(SQLiteException ex)
    {
        // Matches on the result code and also on the message text, so busy errors reported with
        // another code are still retried.
        return ex.ResultCode == SQLiteErrorCode.Busy || ex.ResultCode == SQLiteErrorCode.Locked ||
               ex.Message.Contains("database is locked", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("database is busy", StringComparison.OrdinalIgnoreCase);
    }

    private int CalculateRetryDelay(int attempt)
    {
        // Exponential backoff with jitter: base * 2^attempt with up to 25% random jitter
        var clampedAttempt = Math.Min(attempt, 6);
        // With the defaults (base 50, cap 2000), attempt 0 gives 50 plus 0–11 jitter and attempt 3
        // gives 400 plus 0–99. The clamp at 6 stops growth at 64 times base, and the resulting
        // 3200 is then capped to 2000.
        var exponentialDelay = _configuration.BaseRetryDelayMs * (int)Math.Pow(2, clampedAttempt);
        // The upper bound of Random.Next is exclusive. When exponentialDelay is below 4 the bound
        // is 0 and the jitter is 0.
        var jitter = RND.Next(0, exponentialDelay / 4);
        var delay = exponentialDelay + jitter;
        return Math.Min(delay, _configuration.MaxRetryDelayMs);
    }
}
