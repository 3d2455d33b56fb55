/*
 * Declares an internal single sign-on contract that has two events for client errors and failed
 * account logins. Its sign-on call comes in plain and cancellable forms.
 */
using Welnodor.WebPortalClient.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    internal interface ISingleSignOnService
    {
        event EventHandler<ClientErrorEventArgs> ClientError;
        event EventHandler<AccountLoginFailedEventArgs> AccountLoginFailed;

        Task<SingleSignOnResult> SingleSignOnAsync(LoginOptions loginOptions);

        Task<SingleSignOnResult> SingleSignOnAsync(LoginOptions loginOptions, CancellationToken cancellationToken);
    }
}
