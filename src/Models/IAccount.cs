/*
 * Read-only view of a stored account: identity, session, user details, the active flag, and
 * nullable login, error, logout and modification times. Login state is given by the IsLoggedIn
 * method rather than a property.
 */
using Welnodor.WebPortalClient.Models;
using System;
using System.Security;

namespace Welnodor.WebPortalClient.Models
{
    public interface IAccount
    {
        long Id { get; }
        string UserId { get; }
        string UserIdHash { get; }
        string IdentityProvider { get; }
        string SessionUuid { get; }
        string SessionType { get; }
        bool HasSession { get; }
        bool HasSingleSignOnSession { get; }
        string DisplayName { get; }
        UserDetails Details { get; }
        bool HasUserDetails { get; }
        bool HasRealIdentity { get; }
        bool IsActive { get; }
        DateTimeOffset? LastLogin { get; }
        DateTimeOffset? LastLoginError { get; }
        DateTimeOffset? LastLogout { get; }
        DateTimeOffset? LastModified { get; }

        bool IsLoggedIn();
    }
}
