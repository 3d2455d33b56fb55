/*
 * Builds a RequestContext that carries an access token, taken from the active account's session or
 * from a stored session looked up by id. Both repositories are read from the provider once, at
 * construction.
 */
using System;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Api.LicenseServer
{
	internal class LicenseServerRequestContextProvider : ILicenseServerRequestContextProvider
	{
		readonly AccountRepository _accountRepository;
		readonly SessionRepository _sessionRepository;

		public LicenseServerRequestContextProvider(IRepositoryProvider provider)
		{
			if(provider == null)
			{
				throw new ArgumentNullException(nameof(provider));
			}

			_accountRepository = provider.AccountRepository;
			_sessionRepository = provider.SessionRepository;
		}

		public RequestContext GetActiveContext()
		{
			// When there is no active account, no session, or no session stored under the id, a
			// context is still returned, with an empty token rather than null.
			var accessToken = "";

			var account = _accountRepository.GetActiveAccount(true);
			if(account != null && account.HasSession)
			{
				accessToken = account.Session.AccessToken;
			}

			return new RequestContext(accessToken);
		}

		public RequestContext GetContext(long sessionId)
		{
			var accessToken = "";
			var session = _sessionRepository.Get(sessionId);
			if(session != null)
			{
				accessToken = session.AccessToken;
			}
			return new RequestContext(accessToken);
		}
	}
}
