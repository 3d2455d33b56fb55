/*
 * Gathers login details from app info, an account and API links into one read-only object. Any
 * source may be null, and a missing link anywhere in a chain such as account, session and token
 * leaves the matching property null instead of throwing.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using System;
    using Welnodor.WebPortalClient.Models;

    internal sealed class AuthenticationInfo : IAuthenticationInfo
    {
        public AuthenticationInfo(WebPortalAppInfo appInfo, Account account, ApiLinks links)
        {
            MachineGuidHW = appInfo?.MachineGuidHW;
            IdentityProvider = account?.IdentityProvider;
            UserId = account?.UserId;
            AccessToken = account?.Session?.AccessToken;
            AuthenticationEndpoint = links?.UserDetails;
        }

        public string UserId { get; }

        public string IdentityProvider { get; }

        public string AccessToken { get; }

        public string MachineGuidHW { get; }

        public Uri AuthenticationEndpoint { get; }
    }
}
