/*
 * Exposes a signed-in user's identity and credentials: user id, identity provider, access token,
 * MachineGuidHW and the authentication endpoint.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public interface IAuthenticationInfo
    {
        public string UserId { get; }
        public string IdentityProvider { get; }
        public string AccessToken { get; }
        public string MachineGuidHW { get; }
        public Uri AuthenticationEndpoint { get; }
    }
}
