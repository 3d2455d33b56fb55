/*
 * Declares one generic async call that consumes a secret named by a uuid string. It returns a
 * result typed by the caller's TSecretObject.
 */
using Welnodor.WebPortalClient.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public interface IOneTimeSecretStoreService
    {
        Task<OneTimeSecretResult<TSecretObject>> ConsumeSecretAsync<TSecretObject>(string uuid, CancellationToken cancellationToken, TimeSpan? requestTimeout = default);
    }
}
