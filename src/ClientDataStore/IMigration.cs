/*
 * One numbered migration step, run against an SQLite connection with a logger.
 */
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal interface IMigration
    {
        int Version { get; }

        void Execute(SQLiteConnection connection, ILogger logger);
    }
}
