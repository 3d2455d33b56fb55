/*
 * Builds WebPortalRequestContext objects from the stored account, session and API resource data,
 * either for the active account or for a given session id. The repositories are taken from the
 * provider once, in the constructor. Both methods fall back to an empty token when none is
 * available or wanted, so requests with such a context carry no Authorization header.
 */
using System;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Api.WebPortal;

class WebPortalRequestContextProvider : IWebPortalRequestContextProvider
{
    private readonly IRepositoryProvider _provider;
    private readonly AccountRepository _accountRepository;
    private readonly SessionRepository _sessionRepository;
    private readonly ApiResourcesRepository _apiResourcesRepository;

    public WebPortalRequestContextProvider(IRepositoryProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

        _accountRepository = _provider.AccountRepository;
        _sessionRepository = _provider.SessionRepository;
        _apiResourcesRepository = _provider.ApiResourcesRepository;
    }

    /// <summary>
    /// Uses the current API version and an empty token when no account with a session is active,
    /// or when no access token is wanted.
    /// </summary>
    public WebPortalRequestContext GetActiveContext(bool withAccessToken = true)
    {
        var accessToken = "";
        var apiVersion = WebPortalClient.ApiVersion;
        // Links come from the resources stored for the current API version; if none are stored
        // this is null and the WebPortalRequestContext constructor throws ArgumentNullException.
        var links = _apiResourcesRepository.Get(apiVersion)?.Links;

        var activeAccount = _accountRepository.GetActiveAccount();
        // The token is used only when the active account has a session; a null account, or one
        // without a session, keeps the empty token.
        if (withAccessToken && activeAccount?.HasSession == true)
        {
            accessToken = activeAccount.Session.AccessToken;
        }

        return new WebPortalRequestContext(apiVersion, accessToken, links);
    }

    /// <summary>
    /// Unlike GetActiveContext, a missing session or missing resources fall back to ApiLinks.Empty
    /// instead of throwing.
    /// </summary>
    public WebPortalRequestContext GetContext(long sessionId, bool withAccessToken = true)
    {
        var links = ApiLinks.Empty;
        var accessToken = "";
        var apiVersion = WebPortalClient.ApiVersion; // is default api version, because session does not exist

        var session = _sessionRepository.Get(sessionId);
        if (session != null)
        {
            accessToken = withAccessToken ? session.AccessToken : "";
            // The session's own API version is used, so its links come from the resources stored
            // for that version, which can differ from the current one.
            apiVersion = session.ApiVersion;

            var resources = _apiResourcesRepository.Get(apiVersion);
            if (resources != null)
            {
                links = resources.Links;
            }
        }

        return new WebPortalRequestContext(apiVersion, accessToken, links);
    }
}
