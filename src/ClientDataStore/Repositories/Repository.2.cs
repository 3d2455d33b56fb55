/*
 * Base for repositories: it holds the logger and asks the provider for a connection on every
 * GetConnection call instead of keeping one itself.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.Internal;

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
