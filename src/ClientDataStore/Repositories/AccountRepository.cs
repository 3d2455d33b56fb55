/*
 * Persists user accounts on the shared SQLite connection and turns them into Account models,
 * optionally with their current session, older sessions and user details from SessionRepository
 * and UserDetailsRepository. Which account is active is kept in the database through commands. The
 * last logged-out account id and a per-account session type string live only in memory, guarded by
 * one lock. LoadAccount is the single path from a row to a model, so every Get, GetAll and
 * GetActiveAccount result is marked and filled the same way. An account and its related rows are
 * written in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class AccountRepository : Repository
    {
        private readonly SessionRepository _sessionRepository;
        private readonly UserDetailsRepository _userDetailsRepository;
        /// <summary>
        /// Guards only the two in-memory fields below; database calls are made outside it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Held only in memory, so it is lost with this instance; null means nothing is recorded.
        /// </summary>
        private long? _lastLoggedOutActiveAccountId;

        /// <summary>
        /// In-memory map from account id to the last session type string; Delete removes the entry
        /// for a deleted account.
        /// </summary>
        private readonly Dictionary<long, string> _lastKnownSessionTypeByAccount;

        public AccountRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger) :
            base(repositoryProvider, logger)
        {
            // Read from the provider during construction, so the provider must already have
            // created these two repositories before this one.
            _sessionRepository = repositoryProvider.SessionRepository;
            _userDetailsRepository = repositoryProvider.UserDetailsRepository;
            _lastKnownSessionTypeByAccount = new Dictionary<long, string>();
        }

        public void SetActiveAccount(long userAccountId)
        {
            SetActiveUserAccount.Execute(GetConnection(), Logger, userAccountId);
        }

        public Account GetActiveAccount(bool eagerLoading = true)
        {
            var entity = GetActiveUserAccount.Execute(GetConnection(), Logger);
            return LoadAccount(entity, eagerLoading);
        }

        /// <summary>
        /// Returns false with accountId left null when the command yields no active entity; only
        /// the id is read, so no model or related data is loaded.
        /// </summary>
        public bool TryGetActiveAccountId(out long? accountId)
        {
            accountId = default;
            var entity = GetActiveUserAccount.Execute(GetConnection(), Logger);
            if (entity != null)
            {
                accountId = entity.LocalId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delegates to GetActiveAccount, so eager loading still runs by default; account is null
        /// whenever false is returned.
        /// </summary>
        public bool TryGetActiveAccount(out Account account, bool eagerLoading = true)
        {
            account = GetActiveAccount(eagerLoading);

            if (account != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The id is copied under the lock and the account is loaded outside it; the result is null
        /// when no id was recorded or when the lookup yields no entity.
        /// </summary>
        public Account GetLastLoggedOutActiveAccount(bool eagerLoading = true)
        {
            long? id = default;
            lock (_locker)
            {
                id = _lastLoggedOutActiveAccountId;
            }

            if (id != null)
            {
                return Get(id.Value, eagerLoading);
            }

            return null;
        }

        /// <summary>
        /// Passing null clears the record; only the Id is kept, so a later read reloads current
        /// data from the database.
        /// </summary>
        public void SetLastLoggedOutActiveAccount(Account account)
        {
            lock (_locker)
            {
                if (account != null)
                {
                    _lastLoggedOutActiveAccountId = account.Id;
                }
                else
                {
                    _lastLoggedOutActiveAccountId = null;
                }
            }
        }

        public void SetLastKnownSessionType(long accountId, string sessionType)
        {
            lock (_locker)
            {
                _lastKnownSessionTypeByAccount[accountId] = sessionType;
            }
        }

        /// <summary>
        /// Falls back to defaultSessionType both when nothing is stored for the account and when
        /// the stored value is null or empty.
        /// </summary>
        public string GetLastKnownSessionType(long accountId, string defaultSessionType = "welnodor")
        {
            string value = defaultSessionType;
            lock (_locker)
            {
                if (_lastKnownSessionTypeByAccount.TryGetValue(accountId, out string storedValue)
                    && !string.IsNullOrEmpty(storedValue))
                {
                    value = storedValue;
                }
            }
            return value;
        }

        public void ClearActiveAccount()
        {
            ClearActiveUserAccount.Execute(GetConnection(), Logger);
        }

        public Account Get(long id, bool eagerLoading = true)
        {
            var entity = GetUserAccount.Execute(GetConnection(), Logger, id);
            return LoadAccount(entity, eagerLoading);
        }

        /// <summary>
        /// Looks the account up by its external user id together with its identity provider, not by
        /// the local row id.
        /// </summary>
        public Account Get(string userId, string identityProvider, bool eagerLoading = true)
        {
            var entity = GetUserAccount.Execute(GetConnection(), Logger, userId, identityProvider);
            return LoadAccount(entity, eagerLoading);
        }

        /// <summary>
        /// Each entity goes through LoadAccount, which runs its own active-account query and, when
        /// eager, its own session and details queries, so the query count grows with the number of
        /// accounts.
        /// </summary>
        public IReadOnlyList<Account> GetAll(bool eagerLoading = true)
        {
            var result = new List<Account>();
            var entities = GetUserAccountList.Execute(GetConnection(), Logger);
            foreach (var entity in entities)
            {
                result.Add(LoadAccount(entity, eagerLoading));
            }
            return result;
        }

        /// <summary>
        /// Null is ignored. The account row is written first so that account.Id holds the local id
        /// before it is copied onto the details and sessions. Those writes go through the other
        /// repositories on the same provider connection, so they commit or roll back together with
        /// the account. With writeRelationships false only the account row is written.
        /// </summary>
        public void AddOrUpdate(Account account, bool writeRelationships = true)
        {
            if (account == null)
            {
                return;
            }

            var sqliteConnection = GetConnection();
            using var transaction = sqliteConnection.BeginTransaction();
            try
            {
                var entity = ConvertToEntity(account);
                entity = AddOrUpdateUserAccount.Execute(sqliteConnection, Logger, entity);
                // The stored entity's id and timestamp flow back into the model, so callers and
                // the related rows below see them.
                account.Id = entity.LocalId;
                account.LastModified = entity.LastModified;

                if (writeRelationships)
                {
                    if (account.HasUserDetails)
                    {
                        account.Details.AccountId = account.Id;
                        _userDetailsRepository.AddOrUpdate(account.Details);
                    }

                    if (account.HasSession)
                    {
                        account.Session.AccountId = account.Id;
                        _sessionRepository.AddOrUpdate(account.Session);
                    }

                    if (account.HasLegacySessions)
                    {
                        foreach (var session in account.LegacySessions)
                        {
                            session.AccountId = account.Id;
                            _sessionRepository.AddOrUpdate(session);
                        }
                    }
                }

                transaction.Commit();
            }
            catch (Exception)
            {
                // Any failure, including one raised by a related repository, undoes the whole
                // write before the exception is rethrown.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The active-account row is read before the transaction starts. If it points at the
        /// account being deleted, it is cleared in the same transaction as the delete, so both
        /// changes commit or roll back together.
        /// </summary>
        public void Delete(long userAccountId)
        {
            // also delete active account
            var activeAccount = GetActiveUserAccount.Execute(GetConnection(), Logger);
            var connection = GetConnection();
            using var transaction = connection.BeginTransaction();
            try
            {
                if (activeAccount != null && activeAccount.LocalId == userAccountId)
                {
                    ClearActiveUserAccount.Execute(connection, Logger);
                }
                DeleteUserAccount.Execute(GetConnection(), Logger, userAccountId);
                transaction.Commit();
            }
            catch (Exception)
            {
                transaction.Rollback();
                throw;
            }

            // The cached session type is removed only after the commit; a failed delete rethrows
            // before reaching this, so the entry survives.
            lock (_locker)
            {
                _lastKnownSessionTypeByAccount.Remove(userAccountId);
            }
        }

        /// <summary>
        /// Returns null for a null entity. IsActive is set by comparing against the active-account
        /// row on every load. With eager loading, a session whose ApiVersion equals
        /// WebPortalClient.ApiVersion becomes Session (the first one if there are several). Lower
        /// versions become legacy sessions, and details are fetched for the current version only.
        /// Sessions with a higher version are not attached.
        /// </summary>
        private Account LoadAccount(UserAccountEntity entity, bool eagerLoading)
        {
            if (entity == null)
            {
                return default;
            }

            var account = ConvertFromEntity(entity);
            if (account != null)
            {
                var activeAccountEntity = GetActiveUserAccount.Execute(GetConnection(), Logger);
                if (activeAccountEntity != null && activeAccountEntity.LocalId == account.Id)
                {
                    account.IsActive = true;
                }

                if (eagerLoading)
                {
                    var sessions = _sessionRepository.FindAllByAccount(account.Id);
                    account.Session = sessions.FirstOrDefault(i => i.ApiVersion == WebPortalClient.ApiVersion);

                    var legacySessions = sessions.Where(i => i.ApiVersion < WebPortalClient.ApiVersion);
                    foreach (var session in legacySessions)
                    {
                        account.AddLegacySession(session);
                    }

                    account.Details = _userDetailsRepository.Get(account.Id, WebPortalClient.ApiVersion);
                }
            }

            return account;
        }

        /// <summary>
        /// The local id is not set here; it exists only on the entity that the command returns.
        /// </summary>
        private UserAccountEntity ConvertToEntity(Account item)
        {
            if (item == null)
            {
                return null;
            }

            return new UserAccountEntity
            {
                UserId = item.UserId,
                IdentityProvider = item.IdentityProvider,
                HasRealIdentity = item.HasRealIdentity,
                LastLogin = item.LastLogin,
                LastLoginError = item.LastLoginError,
                LastLogout = item.LastLogout,
                LastModified = item.LastModified,
            };
        }

        /// <summary>
        /// IsActive and the related data are left unset here; LoadAccount fills them.
        /// </summary>
        private Account ConvertFromEntity(UserAccountEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            return new Account(entity.LocalId, entity.UserId, entity.IdentityProvider, entity.HasRealIdentity)
            {
                LastLogin = entity.LastLogin,
                LastLoginError = entity.LastLoginError,
                LastLogout = entity.LastLogout,
                LastModified = entity.LastModified,
            };
        }
    }
}
