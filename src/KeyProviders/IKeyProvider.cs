/*
 * Supplies public security keys, either all of them or the candidates for a given issue time, plus
 * an AppInfoMessageKey.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.KeyProviders
{
    public interface IKeyProvider
    {
        AppInfoMessageKey AppInfoMessageKey { get; }

        IReadOnlyList<SecurityKey> GetPublicKeyCandidates(DateTime issuedAt);
        IReadOnlyList<SecurityKey> GetPublicKeys();
    }
}
