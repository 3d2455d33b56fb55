/*
 * Signs a client account into the web portal by single sign-on and reports in a SingleSignOnResult
 * whether it logged in or why not. How complete the LoginOptions are picks the account: full
 * options create a new SSO session with the portal server and log it in through AccountService, a
 * user id with an identity provider looks it up in the repository, and no options fall back to the
 * active or last logged-out account. An account holding an SSO session is then refreshed through
 * SessionService. Failures are stored on the result, logged and raised through ClientError and
 * AccountLoginFailed rather than thrown.
 */
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    internal class SingleSignOnService : ISingleSignOnService
    {
        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly WebPortalAppInfo _appInfo;
        private readonly IRepositoryProvider _provider;
        private readonly WebPortalApiClient _apiClient;
        private readonly AccountService _accountService;
        private readonly SessionService _sessionService;
        /// <summary>
        /// Sent as a string in the ClientTrackingId field of every SSO session request this service
        /// builds.
        /// </summary>
        private readonly Guid _clientTrackingId; // Unique identifier that each client creates

        public SingleSignOnService(
            ILogger logger,
            IWebPortalConfig config,
            WebPortalAppInfo appInfo,
            IRepositoryProvider provider,
            WebPortalApiClient apiClient,
            AccountService accountService,
            SessionService sessionService,
            Guid clientTrackingId
        )
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _clientTrackingId = clientTrackingId;
        }

        /// <inheritdoc />
        public event EventHandler<ClientErrorEventArgs>? ClientError;
        /// <inheritdoc />
        public event EventHandler<AccountLoginFailedEventArgs>? AccountLoginFailed;

        /// <inheritdoc />
        public Task<SingleSignOnResult> SingleSignOnAsync(LoginOptions loginOptions)
        {
            return SingleSignOnAsync(loginOptions, CancellationToken.None);
        }

        /// <summary>
        /// Delegates to the internal method, which catches every exception, so callers always get a
        /// result back; errors appear in its Exception field, never as a throw.
        /// </summary>
        public async Task<SingleSignOnResult> SingleSignOnAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            return await SingleSignOnInternalAsync(loginOptions, cancellationToken);
        }

        /// <summary>
        /// Builds the result in three stages: pick an account, try to refresh its SSO session, then
        /// derive the NotFound and AlreadyExpired flags from the account, the refresh outcome and
        /// the last known session type.
        /// </summary>
        private async Task<SingleSignOnResult> SingleSignOnInternalAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            var result = new SingleSignOnResult();
            // Starts empty so the error events raised from the catch blocks carry an empty user id
            // when no account with an SSO session was reached.
            string? userId = "";

            try
            {
                // A null options object is thrown here but caught by the general catch below, so
                // it ends as a failed result plus ClientError and AccountLoginFailed events.
                if (loginOptions == null)
                {
                    throw new ArgumentNullException(nameof(loginOptions));
                }

                Account? account = null;
                // True means the failure points at the client setup rather than an expired
                // session; it suppresses both result flags below.
                bool hasCriticalError = false;

                DentalConfig.ErrorReporting.AddSessionEvent("WebPortalClient.SingleSignOnService.SingleSignOnAsync");

                // All four values are needed to ask the server for a new SSO session; with any one
                // missing the code falls through to the lookup branches.
                if (loginOptions.HasAccessToken && loginOptions.HasSessionId && loginOptions.HasSessionManagerUrl && loginOptions.HasRegion)
                {
                    //the site has passed valid options that we can use to make our own sso session with portal server
                    var sessionToLogin = await CreateSingleSignOnSessionAsync(loginOptions.AccessToken, loginOptions.SessionId, loginOptions.SessionManagerUrl, loginOptions.Region);
                    // A failure to create the session arrives as a SingleSignOnFailedException
                    // caught below, not as a null here.
                    if (sessionToLogin != null)
                    {
                        account = await _accountService.LoginAccountAsync(sessionToLogin);

                        //a login account failure means there is a critical error that points towards 
                        //a faulty client configuration, so let us stop using single sign on and fallback 
                        //to register/login
                        hasCriticalError = account == null;
                    }
                }
                else if (loginOptions.HasUserId && loginOptions.HasIdentityProvider)
                {
                    //the site has passed minimal options that we can use to find the linked portal account in the repository
                    account = _provider.AccountRepository.Get(loginOptions.UserId, loginOptions.IdentityProvider, true);
                }
                else
                {
                    //the site has not passed options, try to find an active account
                    account = _accountService.GetActiveAccountOrLastLoggedOutActiveAccount(true);
                }

                if (account != null && account.HasSingleSignOnSession)
                {
                    userId = account.UserId;

                    //see if we can login the account with an existing single-sign-on session
                    var refreshResult = await _sessionService.RefreshSessionAsync(account.Session!.Id, cancellationToken);
                    // A null IsRefreshTokenInvalid counts as false, so only an explicit true
                    // blocks the login.
                    if (refreshResult.IsSuccess() && !refreshResult.Session!.IsRefreshTokenInvalid.GetValueOrDefault())
                    {
                        result.IsLoggedIn = true;
                    }
                    else
                    {
                        hasCriticalError = true;
                        // An invalid refresh token is the normal sign of an expired session, so it
                        // clears the critical flag; every other refresh failure stays critical.
                        // Example: a flagged token yields ExistingSessionAlreadyExpired true,
                        // while a failure without that flag leaves both flags false.
                        if (refreshResult.Session != null && refreshResult.Session.IsRefreshTokenInvalid.GetValueOrDefault())
                        {
                            hasCriticalError = false;
                        }
                        // Both events fire for every failed refresh; the first tells listeners
                        // whether the error is critical.
                        ClientError?.Invoke(this, new ClientErrorEventArgs(hasCriticalError, refreshResult.ErrorMessage!, refreshResult.Exception!, refreshResult.ErrorReportingAdditionalMessage, userId));
                        AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.Error, refreshResult.Exception!));
                    }
                }

                //let us set these flags to determine what to show the user
                bool lastKnownSessionIsSso = false;
                if (account != null)
                {
                    // The stored session type under "welnodor" decides whether an account without a
                    // live SSO session is reported as expired rather than not found.
                    string lastSessionType = _provider.AccountRepository.GetLastKnownSessionType(account.Id, "welnodor");
                    // Only the exact value "sso" marks the account; an empty or other stored type
                    // leaves the flag false.
                    if (!string.IsNullOrEmpty(lastSessionType) && lastSessionType == "sso")
                    {
                        lastKnownSessionIsSso = true;
                    }
                }

                // Examples: no account gives true; an account without an SSO session whose last
                // stored type is not "sso" and no critical error gives true; a login that returned
                // no account also gives true because account is null.
                result.ExistingSessionNotFound = account == null || ((account != null && !account.HasSingleSignOnSession) && !lastKnownSessionIsSso && !hasCriticalError);
                // Examples: an account whose SSO refresh failed with an invalid refresh token
                // gives true; an account without a live SSO session but last type "sso" gives
                // true; any critical error or a successful login gives false.
                result.ExistingSessionAlreadyExpired = (account != null && account.HasSingleSignOnSession || lastKnownSessionIsSso) && !result.IsLoggedIn && !hasCriticalError;

                if (result.IsLoggedIn)
                {
                    // IsLoggedIn is only set after a refresh on a non-null account, so the
                    // null-forgiving operator holds here.
                    _accountService.ActivateAccount(account!.Id);
                    DentalConfig.ErrorReporting.AddSessionEvent("WebPortalClient.SingleSignOnService.SingleSignOnAsync Success");
                }

                if (result.ExistingSessionAlreadyExpired)
                {
                    DentalConfig.ErrorReporting.AddSessionEvent("WebPortalClient.SingleSignOnService.SingleSignOnAsync ExistingSessionAlreadyExpired");
                }

                if (result.ExistingSessionNotFound)
                {
                    DentalConfig.ErrorReporting.AddSessionEvent("WebPortalClient.SingleSignOnService.SingleSignOnAsync ExistingSessionNotFound");
                }
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation sets no flags and raises no events; only a session event is
                // recorded.
                result.Exception = exc;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.SingleSignOnService.SingleSignOnAsync Cancelled";
                DentalConfig.ErrorReporting.AddSessionEvent(result.ErrorReportingAdditionalMessage);
            }
            catch (SingleSignOnFailedException exc)
            {
                result.Exception = exc;
                // A 401 from the server while creating the session is treated as an expired
                // session rather than a client fault.
                result.ExistingSessionAlreadyExpired = exc.UnauthorizedError;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.SingleSignOnService.SingleSignOnAsync FailedToCreateSingleSignOnSession(ExistingSessionAlreadyExpired={result.ExistingSessionAlreadyExpired})";
                _logger.Warn($"Single-sign-on failed to create session (ExistingSessionAlreadyExpired={result.ExistingSessionAlreadyExpired}). {exc}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount");
                DentalConfig.ErrorReporting.AddSessionEvent(result.ErrorReportingAdditionalMessage);
                // An expired session is reported quietly as an online service error, while any
                // other SSO creation failure is raised to listeners as a critical client error.
                if (result.ExistingSessionAlreadyExpired)
                {
                    DentalConfig.ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exc, result.ErrorReportingAdditionalMessage);
                }
                else
                {
                    ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Single-sign-on failed.", exc, result.ErrorReportingAdditionalMessage, userId));
                }
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.Error, exc));
            }
            catch (Exception exc)
            {
                result.Exception = exc;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.SingleSignOnService.SingleSignOnAsync FailedWithException";
                _logger.Warn($"Single-sign-on failed with unexpected error. {exc}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount");
                DentalConfig.ErrorReporting.AddSessionEvent(result.ErrorReportingAdditionalMessage);
                ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Single-sign-on failed with unexpected error.", exc, result.ErrorReportingAdditionalMessage, userId));
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.Error, exc));
            }

            return result;
        }

        /// <summary>
        /// Returns a new Session of type "sso" built from the server reply; every failure other
        /// than cancellation comes out as a SingleSignOnFailedException carrying whether the server
        /// answered 401.
        /// </summary>
        private async Task<Session?> CreateSingleSignOnSessionAsync(string accessToken, string sessionId, string sessionManagerUrl, string region)
        {
           // Declared outside the try so the general catch can pass it into the wrapping
           // exception.
           bool unauthorizedError = false;

            try
            {
                // The stored API resources supply the links the request context needs for this API
                // version; without them no request can be sent.
                var apiResources = _provider.ApiResourcesRepository.Get(WebPortalClient.ApiVersion);
                if (apiResources == null)
                {
                    throw new InvalidOperationException($"Api resources not found for API version {WebPortalClient.ApiVersion}");
                }

                var singleSignOnRequest = new SingleSignOnRequest
                {
                    ClientId = _config.ClientId,
                    ClientVersion = _config.ClientVersion,
                    ApplicationVersion = _config.ApplicationVersion!.ToString(),
                    ApplicationCID = _config.ApplicationCID,
                    ApplicationProductName = _config.ApplicationProductName,
                    ClientTrackingId = _clientTrackingId.ToString(),
                    ApplicationBranch = _config.ApplicationBranch,
                    VendorProductName = _config.VendorProductName,
                    AppInfo = GetAppInfoMessage(),
                    AccessToken = accessToken,
                    SessionId = sessionId,
                    SessionManagerUrl = sessionManagerUrl,
                    Region = region
                };

                var createSsoSessionReply = await _apiClient.SingleSignOnAsync(singleSignOnRequest, new WebPortalRequestContext(WebPortalClient.ApiVersion, null, apiResources.Links));
                if (createSsoSessionReply.IsSuccess())
                {
                    DentalConfig.ErrorReporting.AddSessionEvent($"WebPortalClient.SingleSignOnService.CreateSingleSignOnSessionAsync Success(SessionId={sessionId}, RequestId={createSsoSessionReply.RequestId}, Region={region})");
                    var content = createSsoSessionReply.Content!;
                    return new Session(_config.SessionKeyProvider, content.Username, content.IdentityProvider, WebPortalClient.ApiVersion, content.SessionUuid, content.AccessToken, content.RefreshToken, content.SessionToken, "sso")
                    {
                        Region = region
                    };
                }

                // A cancelled reply rethrows its own exception so it reaches the cancellation
                // catch and propagates unwrapped.
                if (createSsoSessionReply.IsCancelled)
                {
                    throw createSsoSessionReply.Exception!;
                }
               
                if (createSsoSessionReply.HasStatusCode(System.Net.HttpStatusCode.Unauthorized)  )
                {
                    unauthorizedError = true;
                }

                _logger.Warn($"Create single-sign-on session request request failed (SessionId={sessionId}, RequestId={createSsoSessionReply.RequestId}, UnauthorizedError={unauthorizedError}). {createSsoSessionReply.GetFormattedErrorMessage()}");
                DentalConfig.ErrorReporting.AddSessionEvent($"WebPortalClient.SingleSignOnService.CreateSingleSignOnSessionAsync Failed(SessionId={sessionId}, RequestId={createSsoSessionReply.RequestId}, Region={region}, UnauthorizedError={unauthorizedError})");
                // Thrown inside the try on purpose: the general catch wraps it in a
                // SingleSignOnFailedException with the 401 flag set above.
                throw new FailedRequestException(createSsoSessionReply.GetFormattedErrorMessage(), createSsoSessionReply.Exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("Create single-sign-on session was cancelled");
                // Rethrown as is so callers can tell cancellation apart from failure.
                throw;
            }
            catch (Exception exc)
            {
                _logger.Warn($"Failed to create single-sign-on session. {exc}");
                throw new SingleSignOnFailedException("Failed to create single-sign-on session", unauthorizedError, exc);
            }
        }

        /// <summary>
        /// Wraps the app info in a MessageEnvelope and passes it through the
        /// JsonifyCompressEncryptAndTransformToBase64 extension keyed by the session key provider's
        /// AppInfoMessageKey; the resulting string fills the request's AppInfo field.
        /// </summary>
        private string GetAppInfoMessage()
        {
            return MessageEnvelope.Create(_appInfo).JsonifyCompressEncryptAndTransformToBase64(_config.SessionKeyProvider.AppInfoMessageKey);
        }
    }
}
