/*
 * Base for the SQLite-backed repositories: it holds the logger and the owning provider, and asks
 * the provider for the connection on each call, so every repository built by one provider works on
 * the same connection.
 */
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal abstract class Repository
    {
        private readonly SQLiteRepositoryProvider _repositoryProvider;

        protected Repository(SQLiteRepositoryProvider repositoryProvider, ILogger logger)
        {
            Logger = logger;
            _repositoryProvider = repositoryProvider;
        }

        protected ILogger Logger { get; }

        protected SQLiteConnection GetConnection()
        {
            return _repositoryProvider.GetConnection();
        }
    }
}
