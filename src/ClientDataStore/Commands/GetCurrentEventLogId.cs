/*
 * Returns the highest id in EventLogs, which fits GetEventLogList's lastReadEventId parameter
 * because that method returns only ids above it.
 */
using System;
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetCurrentEventLogId
{
    public static long Execute(SQLiteConnection connection, ILogger logger)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(GetCurrentEventLogId)}");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id FROM EventLogs ORDER BY id DESC LIMIT 1;";
            // With an empty table ExecuteScalar returns null, and Convert.ToInt64(null) gives 0,
            // so the result is 0 rather than an exception.
            return Convert.ToInt64(command.ExecuteScalar());
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadEvent");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read last created event id.", ex);
        }
    }
}
