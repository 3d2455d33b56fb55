/*
 * Refreshes the tokens of a stored session. RefreshSessionAsync reads the session from the session
 * repository and returns early when it is missing, already marked as terminating, or not due for
 * refresh; otherwise it sends a refresh_token grant through the API client. A 410 Gone reply is
 * parsed to tell an expired session from one the server terminated, and a terminated session is
 * stored as terminating so later calls stop before contacting the server. On success the new
 * tokens are copied onto the session, which is validated and written back. Read, request and write
 * failures are caught and reported through the returned RefreshSessionResult.
 */
using DentalConfig;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services.Handlers
{
    // Intentionally internal - provides session refresh using CancellationToken.
    internal class RefreshSessionHelper
    {
        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly WebPortalApiClient _apiClient;
        /// <summary>
        /// Only the provider's session repository is kept; it is both the source of the session and
        /// the target that refreshed or flagged sessions are written back to.
        /// </summary>
        private readonly SessionRepository _sessionRepository;


        /// <summary>
        /// All four arguments are required; provider is checked separately because only its
        /// SessionRepository is stored.
        /// </summary>
        public RefreshSessionHelper(ILogger logger, IRepositoryProvider provider,
            IWebPortalConfig config, WebPortalApiClient apiClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));

            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            _sessionRepository = provider.SessionRepository;
        }


        /// <summary>
        /// Three stages share one result: read and decide, send the request, then validate and
        /// store. forceRefresh bypasses the ShouldRefreshToken check,
        /// desiredValidTimeOfAuthenticationToken is passed to that check, and requestTimeout and
        /// cancellationToken go to the API call.
        /// </summary>
        public async Task<RefreshSessionResult> RefreshSessionAsync(long sessionId,
            TimeSpan? requestTimeout, TimeSpan? desiredValidTimeOfAuthenticationToken,
            bool forceRefresh, CancellationToken cancellationToken)
        {
            // Later stages read flags set by earlier ones, for example the store stage copies
            // tokens only when TokenRefreshRequestSucceeded is true.
            var result = new RefreshSessionResult();
            // Only this hash, never the raw user id, is written into log messages and session
            // events.
            string userIdHash = "";

            // Declared outside the try so the later stages can use it; every catch in the first
            // stage returns, so it is assigned before the second stage starts.
            Session session;
            try
            {
                session = _sessionRepository.Get(sessionId);
                if (session == null)
                {
                    // An unknown session id returns a result with no error message and no
                    // exception, so callers have to check the result's contents to tell this case
                    // apart.
                    return new RefreshSessionResult(null, false, false, false);
                }

                userIdHash = WebPortalStatistics.HashUserIdForStatistics(session.UserId);

                // Check if the server-side has already terminated the session
                if (session.IsSessionTerminating == true)
                {
                    var terminationMessage = session.SessionTerminationMessage ?? "";

                    _logger.Warn($"Session is in the process of being terminated (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, TerminationMessage={terminationMessage})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.RefreshSessionHelper.RefreshSessionAsync SessionTerminationInProgress(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, TerminationMessage={terminationMessage})");

                    // Returns without calling the server. The flag was stored by an earlier
                    // refresh that received a "Session terminated" 410, so the user must log in
                    // again.
                    return new RefreshSessionResult(session, false, false, false)
                    {
                        UserLoginRequired = true,
                        SessionTerminationInProgress = true,
                        SessionTerminationMessage = session.SessionTerminationMessage,
                        ErrorMessage = "Session is in the process of being terminated.",
                        Exception = new SessionTerminatedException("Session is in the process of being terminated.", session.Id, session.SessionTerminationMessage, true),
                        ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.SessionTerminationInProgress"
                    };
                }

                // Unless forced, the session itself decides whether its token is close enough to
                // expiry for the desired valid time; if not, nothing is sent or written.
                if (!forceRefresh && !session.ShouldRefreshToken(desiredValidTimeOfAuthenticationToken))
                {
                    return new RefreshSessionResult(session, false, false, false);
                }

                // RefreshRequired is set only after all early exits, so true means a request was
                // attempted or is about to be.
                result.Session = session;
                result.RefreshRequired = true;
            }
            catch (Exception ex)
            {
                // Covers both the repository read and the hashing. IsCriticalError marks storage
                // failures, while request failures later leave it unset.
                _logger.Error($"Error reading session from client storage (SessionId={sessionId}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_DBReadException");

                result.IsCriticalError = true;
                result.ErrorMessage = "Error reading session from client storage.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.DBReadException";
                return result;
            }

            RefreshTokenResponse response = null;
            try
            {
                // If cancellation is already requested, this throws into the
                // OperationCanceledException catch below, leaving RefreshRequired true and no
                // error message.
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("Session refresh required");
                _logger.Debug($"Sending refresh session request (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                // A standard refresh_token grant that uses the stored refresh token and the
                // configured client id.
                var request = new RefreshTokenRequest
                {
                    ClientId = _config.ClientId,
                    GrantType = "refresh_token",
                    RefreshToken = session.RefreshToken,
                };
                var ctx = _apiClient.ContextProvider.GetContext(session.Id, true);
                var refreshResponse = await _apiClient.RefreshToken(request, ctx, cancellationToken, requestTimeout);

                // On success only LastRefresh and the invalid-token flag change here;
                // IsRefreshTokenInvalid is reset to null, not false. The new tokens are kept in
                // response and copied onto the session in the store stage.
                if (refreshResponse.IsSuccess())
                {
                    _logger.Debug($"Refresh session request succeeded (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, RequestId={refreshResponse.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RefreshSucceeded(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={session.SessionUuid}, RequestId={refreshResponse.RequestId})");
                    result.TokenRefreshRequestSucceeded = true;
                    session.LastRefresh = DateTimeOffset.UtcNow;
                    session.IsRefreshTokenInvalid = null;
                    response = refreshResponse.Content;
                }
                else
                {
                    // Handle HTTP 410 Gone: differentiate "Session terminated" from "Session expired"
                    // The server returns {"error":"...","message":"..."} with a specific error type for HTTP 410.
                    if (refreshResponse.StatusCode == HttpStatusCode.Gone && !string.IsNullOrEmpty(refreshResponse.ErrorMessage))
                    {
                        ErrorResponse errorResponse = null;
                        try
                        {
                            // A body such as {"error":"Session expired","message":"..."} is
                            // expected. If parsing fails, errorResponse stays null and the
                            // unrecognized-410 branch below handles it.
                            errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(refreshResponse.ErrorMessage);
                        }
                        catch (Exception deserializeEx)
                        {
                            _logger.Warn($"Failed to parse error message for response HTTP 410 Gone (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}). {deserializeEx}");
                            ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RefreshSessionAsync FailedToParseErrorResponseHTTP410(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(deserializeEx)})");
                        }

                        // Error names are compared case-insensitively. The expired branch returns
                        // at once, so the session is not written and its refresh token is not
                        // flagged invalid.
                        if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.Error) &&
                            errorResponse.Error.Equals("Session expired", StringComparison.OrdinalIgnoreCase))
                        {
                            // Session has expired
                            _logger.Warn($"Session has expired (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, StatusCode=410)");
                            ErrorReporting.AddSessionEvent($"WebPortalClient.RefreshSessionHelper.RefreshSessionAsync SessionExpired(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, StatusCode=410)");
                            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.SessionHandler_SessionExpired");

                            result.UserLoginRequired = true;
                            result.SessionExpired = true;
                            result.TokenRefreshRequestSucceeded = false;
                            result.ErrorMessage = "Session has expired and cannot be refreshed.";
                            result.Exception = new SessionExpiredException("Session has expired and cannot be refreshed.", session.Id, new FailedRequestException(refreshResponse.GetFormattedErrorMessage(true)));
                            result.ErrorReportingAdditionalMessage = refreshResponse.ErrorReportingAdditionalMessage;
                            return result;
                        }
                        else if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.Error) &&
                                 errorResponse.Error.Equals("Session terminated", StringComparison.OrdinalIgnoreCase))
                        {
                            // Server explicitly terminated the session
                            var terminationMessage = errorResponse.Message ?? "";
                            _logger.Warn($"Session was terminated by the server (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, StatusCode=410, TerminationMessage={terminationMessage})");
                            ErrorReporting.AddSessionEvent($"WebPortalClient.RefreshSessionHelper.RefreshSessionAsync SessionTerminatedByServer(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, StatusCode=410, TerminationMessage={terminationMessage})");
                            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.SessionHandler_SessionTerminatedByServer");

                            // A termination differs from an expiry: it also carries the server's
                            // message and is persisted below.
                            result.UserLoginRequired = true;
                            result.SessionTerminationRequested = true;
                            result.SessionTerminationMessage = terminationMessage;
                            result.TokenRefreshRequestSucceeded = false;
                            result.ErrorMessage = "Session was explicitly terminated by the server";
                            result.Exception = new SessionTerminatedException("Session was explicitly terminated by the server", session.Id, terminationMessage, false, new FailedRequestException(refreshResponse.GetFormattedErrorMessage(true)));
                            result.ErrorReportingAdditionalMessage = refreshResponse.ErrorReportingAdditionalMessage;

                            // Persist termination state so that future refresh attempts 
                            // short-circuit without calling the server again.
                            try
                            {
                                // If this write fails, the failure is only logged and the
                                // terminated result is still returned, so the next refresh will
                                // contact the server again.
                                session.IsSessionTerminating = true;
                                session.SessionTerminationMessage = terminationMessage;
                                _sessionRepository.AddOrUpdate(session);
                            }
                            catch (Exception persistEx)
                            {
                                _logger.Warn($"Failed to mark session as terminating (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {persistEx}");
                                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync FailedToMarkSessionAsTerminating(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(persistEx)})");
                            }
                            return result;
                        }
                        else
                        {
                            // Unknown 410 Gone error type - fall through to generic error handling
                            var errorType = errorResponse?.Error ?? "(unknown)";
                            // An unrecognized 410 falls through to the generic handling below.
                            // Because 410 lies in the 4xx range, it marks the refresh token
                            // invalid.
                            _logger.Warn($"Received HTTP 410 Gone with unrecognized error '{errorType}' (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). Falling through to default error handling.");
                            ErrorReporting.AddSessionEvent($"WebPortalClient.RefreshSessionHelper.RefreshSessionAsync UnrecognizedHTTP410(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, Error={errorType})");
                        }
                    }

                    // Covers 400–499 except 429. A 401 flags the token, while 429 and any 5xx
                    // leave the flag as it was, since those do not show a bad token. The flag is
                    // only ever raised here, never cleared.
                    if (refreshResponse.StatusCode >= HttpStatusCode.BadRequest && refreshResponse.StatusCode < HttpStatusCode.InternalServerError
                        && refreshResponse.StatusCode != HttpStatusCode.TooManyRequests)
                    {
                        // On any client error indicating that something is wrong with the refresh_token, 
                        // mark it as invalid.
                        session.IsRefreshTokenInvalid = true;
                    }

                    _logger.Warn($"Refresh session request failed (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, RequestId={refreshResponse.RequestId}). {refreshResponse.GetFormattedErrorMessage(true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_Request");
                    // RefreshTokenValid is reported as true unless the flag is exactly true, so a
                    // null flag counts as valid.
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RefreshFailed(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={session.SessionUuid}, RefreshTokenValid={session.IsRefreshTokenInvalid != true})");

                    // This branch does not return: the store stage still runs, validating the old
                    // tokens and persisting IsRefreshTokenInvalid.
                    result.TokenRefreshRequestSucceeded = false;
                    result.ErrorMessage = "Failed to refresh session.";
                    result.Exception = new FailedRequestException(refreshResponse.GetFormattedErrorMessage(true));
                    result.ErrorReportingAdditionalMessage = refreshResponse.ErrorReportingAdditionalMessage;
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation records no error message and no statistics, and returns before the
                // store stage, so nothing is written.
                _logger.Debug($"Refresh session request cancelled (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.Cancelled";
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception during the request returns before the store stage, so the
                // session in storage is left untouched.
                _logger.Warn($"Refresh session request failed (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_RequestException");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RequestFailedWithException(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");

                result.ErrorMessage = "Refresh session request failed with exception.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.RequestFailedWithException";
                return result;
            }

            // This stage runs after a successful request and also after a failed HTTP response
            // that did not return early.
            try
            {
                if (result.TokenRefreshRequestSucceeded)
                {
                    session.AccessToken = response.AccessToken;
                    session.RefreshToken = response.RefreshToken;
                    // The access and refresh tokens are always replaced, while the session token
                    // keeps its old value when the response carries none.
                    session.SessionToken = response.SessionToken ?? session.SessionToken;
                }

                // Validation runs before the write, so a session that fails EnsureValid is not
                // stored. After a failed request this validates the old tokens, so
                // TokenValidationSucceeded can be true even when the refresh failed.
                session.EnsureValid();
                result.TokenValidationSucceeded = true;

                // This write persists the new tokens, LastRefresh and any change to
                // IsRefreshTokenInvalid together.
                _sessionRepository.AddOrUpdate(session);

                if (result.TokenRefreshRequestSucceeded)
                {
                    _logger.Debug($"Session refresh succeeded");
                }
            }
            catch (ValidationException ex)
            {
                // A validation failure is not treated as critical, and the session is not written.
                _logger.Error($"Received an invalid session (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync TokenValidationFailed(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_TokenValidation");

                result.TokenValidationSucceeded = false;
                result.ErrorMessage = "Received invalid session.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.Validation";
            }
            catch (Exception ex)
            {
                // Any other exception here, including a failed repository write, is marked as a
                // critical storage error.
                _logger.Error($"Error writing session to client storage (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync DatabaseWriteFailed(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_DBWriteException");

                result.IsCriticalError = true;
                result.ErrorMessage = "Error writing session to client storage.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.DBWriteException";
            }

            // This point is reached only through the store stage; the result reports both the
            // request outcome and the validation outcome.
            return result;
        }
    }
}
