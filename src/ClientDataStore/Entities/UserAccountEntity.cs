/*
 * Describes one user account: user id, identity provider, whether the identity is real, and the
 * last login, login-error and logout times.
 */
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class UserAccountEntity : Entity
    {
        public string? UserId { get; set; }
        public string? IdentityProvider { get; set; }
        public bool HasRealIdentity { get; set; }

        public DateTimeOffset? LastLogin { get; set; }
        public DateTimeOffset? LastLoginError { get; set; }
        public DateTimeOffset? LastLogout { get; set; }
    }
}
