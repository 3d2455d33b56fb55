/*
 * Contract for bringing an SQLite database up to LatestVersion by running migrations over a given
 * connection, with optional cancellation.
 */
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal interface IDatabaseMigrator
    {
        int LatestVersion { get; }
        Task ExecuteMigrationsAsync(SQLiteConnection connection, System.Threading.CancellationToken cancellationToken = default);
    }
}
