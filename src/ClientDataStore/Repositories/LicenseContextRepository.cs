/*
 * Keeps one SoftwareLicenseContext per account id in an in-process ConcurrentDictionary. Nothing
 * is written to SQLite, so the contents last only as long as this instance. Unlike the other
 * repositories it needs no connection or logger.
 */
using System.Collections.Concurrent;

using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class LicenseContextRepository
    {
        #region Private Fields

        private readonly ConcurrentDictionary<long, SoftwareLicenseContext> _store;

        #endregion

        #region Constructor

        public LicenseContextRepository()
        {
            _store = new ConcurrentDictionary<long, SoftwareLicenseContext>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// An existing entry is replaced only if it still holds the value just read, and a new one
        /// is added only if the key is still absent; neither outcome is reported to the caller.
        /// </summary>
        public void AddOrUpdate(long accountId, SoftwareLicenseContext context)
        {
            if (_store.TryGetValue(accountId, out SoftwareLicenseContext oldValue))
            {
                _store.TryUpdate(accountId, context, oldValue);
            }
            else
            {
                _store.TryAdd(accountId, context);
            }
        }

        /// <summary>
        /// Returns null for an account with no stored context.
        /// </summary>
        public SoftwareLicenseContext Get(long accountId)
        {
            if (_store.TryGetValue(accountId, out SoftwareLicenseContext context))
            {
                return context;
            }

            return default;
        }

        public bool TryGet(long accountId, out SoftwareLicenseContext context)
        {
            return _store.TryGetValue(accountId, out context);
        }

        #endregion
    }
}
