/*
 * Owns one SQLite connection and builds every repository over it, passing each repository this
 * provider so it fetches that connection through GetConnection. It also routes the SQLite
 * library's log into the injected logger. The two license repositories exist only when a token
 * validation handler is passed; otherwise those properties stay null. Disposing the provider
 * disposes the connection.
 */
using System;
using System.Data.SQLite;

using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal sealed class SQLiteRepositoryProvider : IRepositoryProvider, IDisposable
    {
        #region Private Fields

        private readonly ILogger _logger;
        private SQLiteConnection _connection;
        private bool _disposed;

        #endregion

        #region Constructor

        public SQLiteRepositoryProvider(SQLiteConnection connection, ILogger logger, IKeyProvider keyProvider, LicenseTokenValidationHandler licenseTokenValidationHandler = null)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            // SQLiteLog is static, so removing its default handler and subscribing here changes
            // logging for the whole process, not just this connection. Messages go to Info with a
            // fixed prefix.
            SQLiteLog.RemoveDefaultHandler();
            SQLiteLog.Log += OnSqliteConnectionLog;

            _connection = connection;
            _logger = logger;

            // Order matters: AccountRepository reads SessionRepository and UserDetailsRepository
            // from this provider in its constructor, so both must be assigned before it is
            // created.
            ApiResourcesRepository = new ApiResourcesRepository(this, _logger, keyProvider);
            ClientRepository = new ClientRepository(this, _logger);
            SessionRepository = new SessionRepository(this, _logger, keyProvider);
            UserDetailsRepository = new UserDetailsRepository(this, _logger);
            AccountRepository = new AccountRepository(this, _logger);
            EventLogRepository = new EventLogRepository(this, _logger);

            // LicenseContextRepository needs no handler but is still created only together with
            // LicenseKeyRepository.
            if (licenseTokenValidationHandler != null)
            {
                LicenseKeyRepository = new LicenseKeyRepository(this, _logger, licenseTokenValidationHandler);
                LicenseContextRepository = new LicenseContextRepository();
            }
        }

        #endregion


        #region Public Methods

        public SQLiteConnection GetConnection()
        {
            return _connection;
        }

        #endregion


        #region Private Methods

        private void OnSqliteConnectionLog(object sender, LogEventArgs e)
        {
            _logger.Info("WebPortalClient: " + e.Message);
        }

        #endregion

        #region IRepositoryProvider Members

        public ApiResourcesRepository ApiResourcesRepository { get; }
        public ClientRepository ClientRepository { get; }
        public SessionRepository SessionRepository { get; }
        public AccountRepository AccountRepository { get; }
        public UserDetailsRepository UserDetailsRepository { get; }
        public EventLogRepository EventLogRepository { get; }
        public LicenseKeyRepository LicenseKeyRepository { get; }
        public LicenseContextRepository LicenseContextRepository { get; }


        #endregion

        #region Dispose

        /// <summary>
        /// The flag makes repeated Dispose calls no-ops, so the connection is disposed only once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _connection.Dispose();
        }

        #endregion
    }
}
