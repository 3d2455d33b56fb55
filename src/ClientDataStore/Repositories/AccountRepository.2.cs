/*
 * Maps Account models to and from user account rows in the SQLite store, and tracks which account
 * is the active one. Every read goes through LoadAccount. It converts the row and marks the
 * account active by comparing it with the stored active account. With eager loading it also
 * attaches the current session, older sessions and user details, using the session and
 * user-details repositories taken from the provider. AddOrUpdate writes the account row first, so
 * that its local id can be copied into AccountId on the details and sessions before they are
 * written, all before one commit.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using System;
using System.Linq;

#nullable enable
namespace Welnodor.WebPortalClient.ClientDataStore.Repositories;

internal sealed class AccountRepository : Repository
{
    public AccountRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger)
        : base(repositoryProvider, logger)
    {
        // Both repositories are read from the provider during construction, so the provider must
        // have created SessionRepository and UserDetailsRepository before this constructor runs.
        _sessionRepository = repositoryProvider.SessionRepository;
        _userDetailsRepository = repositoryProvider.UserDetailsRepository;
    }

    private readonly SessionRepository _sessionRepository;
    private readonly UserDetailsRepository _userDetailsRepository;

    public void SetActiveAccount(long userAccountId)
    {
        SetActiveUserAccount.Execute(GetConnection(), Logger, userAccountId);
    }

    public Account? GetActiveAccount(bool eagerLoading = true)
    {
        var accountEntity = GetActiveUserAccount.Execute(GetConnection(), Logger);
        return LoadAccount(accountEntity, eagerLoading);
    }

    /// <summary>
    /// accountId is set only when an active account row exists. The account itself is not loaded,
    /// so no session or details queries run.
    /// </summary>
    public bool TryGetActiveAccountId(out long? accountId)
    {
        accountId = null;
        var accountEntity = GetActiveUserAccount.Execute(GetConnection(), Logger);
        if (accountEntity != null)
        {
            accountId = accountEntity.LocalId;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same lookup as GetActiveAccount, reported through the return value; account is null whenever
    /// false is returned.
    /// </summary>
    public bool TryGetActiveAccount(out Account? account, bool eagerLoading = true)
    {
        account = GetActiveAccount(eagerLoading); 
        if (account != null)
        {
            return true;
        }
        return false;
    }

    public void ClearActiveAccount()
    {
        ClearActiveUserAccount.Execute(GetConnection(), Logger);
    }

    public Account? Get(long id, bool eagerLoading = true)
    {
        var accountEntity = GetUserAccount.Execute(GetConnection(), Logger, id);
        return LoadAccount(accountEntity, eagerLoading);
    }

    public Account? Get(string userId, string identityProvider, bool eagerLoading = true)
    {
        var accountEntity = GetUserAccount.Execute(GetConnection(), Logger, userId, identityProvider);
        return LoadAccount(accountEntity, eagerLoading);
    }

    /// <summary>
    /// Each row goes through LoadAccount, so with eager loading every account adds its own
    /// active-account, session and details queries.
    /// </summary>
    public IReadOnlyList<Account?> GetAll(bool eagerLoading = true)
    {
        var accounts = new List<Account?>();
        foreach (var accountEntity in GetUserAccountList.Execute(GetConnection(), Logger))
        {
            accounts.Add(LoadAccount(accountEntity, eagerLoading));
        }

        return accounts;
    }

    /// <summary>
    /// A null account is a no-op. With writeRelationships false, only the account row is written.
    /// </summary>
    public void AddOrUpdate(Account? account, bool writeRelationships = true)
    {
        if (account == null)
            return;

        var connection = GetConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // LocalId is not copied into the entity. The id used afterwards is the one
            // AddOrUpdateUserAccount returns.
            var entity = ConvertToEntity(account);
            entity = AddOrUpdateUserAccount.Execute(connection, Logger, entity!);
            // The id must be set before the relationship writes below, which copy it into each
            // AccountId.
            account!.Id = entity.LocalId;
            account.LastModified = entity.LastModified;

            if (writeRelationships)
            {
                if (account.HasUserDetails)
                {
                    account.Details!.AccountId = account.Id;
                    _userDetailsRepository.AddOrUpdate(account.Details);
                }

                if (account.HasSession)
                {
                    account.Session!.AccountId = account.Id;
                    _sessionRepository.AddOrUpdate(account.Session);
                }

                if (account.HasLegacySessions)
                    foreach (var session in account.LegacySessions!)
                    {
                        session.AccountId = account.Id;
                        _sessionRepository.AddOrUpdate(session);
                    }
            }
            transaction.Commit();
        }
        catch (Exception)
        {
            // A failure in any step, including the details or session writes, rolls back and
            // rethrows the original exception.
            transaction.Rollback();
            throw;
        }
    }

    public void Delete(long userAccountId)
    {
        var activeUserAccount = GetActiveUserAccount.Execute(GetConnection(), Logger);

        var connection = GetConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // if account to be deleted is the active one, then clear it first before deleting the account
            if (activeUserAccount != null && activeUserAccount.LocalId == userAccountId)
                ClearActiveUserAccount.Execute(connection, Logger);

            // Both the optional clear and the delete run before the single Commit; a failure rolls
            // back and rethrows.
            DeleteUserAccount.Execute(GetConnection(), Logger, userAccountId);
            transaction.Commit();
        }
        catch (Exception)
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns null for a null entity. Otherwise it builds the model, sets IsActive, and with
    /// eagerLoading fills Session, legacy sessions and Details.
    /// </summary>
    private Account? LoadAccount(UserAccountEntity? entity, bool eagerLoading)
    {
        if (entity == null)
            return null;

        var account = ConvertFromEntity(entity);

        if (account != null)
        {
            // Queried on every load, so IsActive reflects the stored marker at read time and stays
            // false when no account is active.
            var activeUserAccount = GetActiveUserAccount.Execute(GetConnection(), Logger);
            if (activeUserAccount != null && activeUserAccount.LocalId == account.Id)
                account.IsActive = true;

            if (eagerLoading)
            {
                // Sessions of older API versions are kept as legacy sessions, and "session" can be nullable.
                var sessions = _sessionRepository.FindAllByAccount(account.Id);

                // Example, with V as WebPortalClient.ApiVersion: for sessions at V-1, V and V+1,
                // the V session becomes Session and the V-1 session is added as legacy. The V+1
                // session is dropped. Without a V session, Session is null.
                account.Session = sessions.FirstOrDefault(i => i.ApiVersion == WebPortalClient.ApiVersion);
                
                foreach (var session in sessions.Where(i => i.ApiVersion < WebPortalClient.ApiVersion))
                    account.AddLegacySession(session);
            

                // Only details stored for the current API version are loaded.
                account.Details = _userDetailsRepository.Get(account.Id, WebPortalClient.ApiVersion);
            }
        }
        return account;
    }

    private UserAccountEntity? ConvertToEntity(Account? item)
    {
        if (item == null)
            return null;

        return new UserAccountEntity
        {
            UserId = item.UserId,
            IdentityProvider = item.IdentityProvider,
            HasRealIdentity = item.HasRealIdentity,
            LastLogin = item.LastLogin,
            LastLoginError = item.LastLoginError,
            LastLogout = item.LastLogout,
            LastModified = item.LastModified
        };
    }

    private Account? ConvertFromEntity(UserAccountEntity? entity)
    {
        if (entity == null)
            return null;

        return new Account(entity.LocalId, entity.UserId, entity.IdentityProvider, entity.HasRealIdentity)
        {
            LastLogin = entity.LastLogin,
            LastLoginError = entity.LastLoginError,
            LastLogout = entity.LastLogout,
            LastModified = entity.LastModified
        };
    }
}
