/*
 * Removes a single session row by its id and ignores how many rows were affected, so deleting an
 * id that does not exist completes silently. SQLite errors are counted as a usage statistic and
 * passed with an exception factory to the shared integrity-check helper.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class DeleteSession
{
    public static void Execute(SQLiteConnection connection, ILogger logger, long sessionId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(DeleteSession)} (SessionId = {sessionId})");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Sessions WHERE id = $id;";
            command.Parameters.AddWithValue("$id", sessionId);
            command.ExecuteNonQuery();
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteSessionData");
            // The lambda builds the DataStoreException only if the helper invokes it.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException("Failed to delete session entry.", ex));
        }
    }
}
