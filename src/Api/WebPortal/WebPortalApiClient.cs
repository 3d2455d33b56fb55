/*
 * Exposes the portal's HTTP endpoints as typed methods that send through one HttpRequestHandler
 * with a shared retry setup. Most endpoints take their URI from the ApiLinks of a
 * WebPortalRequestContext, which also supplies the bearer token; some fetch the active context
 * from the provider themselves. Optional endpoints are checked first: a missing link throws
 * EndpointNotDefinedException or, for app info, yields a success without a request. The discovery
 * call uses the configured endpoint instead, and it, refresh and single sign-on send no bearer
 * token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Api.WebPortal;

/// <summary>
/// WebPortal API client
/// </summary>
sealed class WebPortalApiClient
{
    private readonly ILogger _logger;
    private readonly WebPortalApiClientConfig _config;
    private readonly HttpRequestHandler _requestHandler;

    /// <summary>
    /// Request context provider
    /// </summary>
    public IWebPortalRequestContextProvider ContextProvider { get; private set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <remarks>
    /// The client tracking id reaches the portal as the X-Client-ID default header.
    /// </remarks>
    public WebPortalApiClient(ILogger logger, WebPortalApiClientConfig config, IWebPortalRequestContextProvider contextProvider, Guid clientTrackingId, Dictionary<string, string> defaultRequestHeaders, IResponseSignaturValidator responseSignaturValidator)
    {
        Verify.EnsureArgumentNotNull(contextProvider, nameof(contextProvider));
        Verify.EnsureArgumentNotNull(config, nameof(config));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));

        ContextProvider = contextProvider;
        _config = config;
        _logger = logger;

        // Retried by default for every call that passes no list of its own. With 404 included, a
        // not-found answer is retried as well, and a 429 also gets the extra first-retry delay in
        // HttpRequestHandler.
        var defaultRetryStatusCodes = new HttpStatusCode[]
        {
            HttpStatusCode.NotFound,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.TooManyRequests,
        };
        // One handler, and so one retry delay table, serves every endpoint of this client; its
        // timeout and retry count come from the config.
        _requestHandler = new HttpRequestHandler(_logger, _config.RequestTimeout, _config.MaxRetries, defaultRequestHeaders, defaultRetryStatusCodes, responseSignaturValidator);
    }

    /// <summary>
    /// Overloads without a token pass CancellationToken.None, so such calls end only by response,
    /// failure or timeout.
    /// </summary>
    public Task<Reply<RefreshTokenResponse>> RefreshToken(RefreshTokenRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return RefreshToken(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<RefreshTokenResponse>> RefreshToken(RefreshTokenRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // Sent without a bearer token.
        return _requestHandler.SendAsync<RefreshTokenRequest, RefreshTokenResponse>(HttpMethod.Post, context.Links.RefreshToken, request, cancellationToken, requestTimeout);
    }

    public Task<Reply<LogoutResponse>> LogoutAsync(LogoutRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return LogoutAsync(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<LogoutResponse>> LogoutAsync(LogoutRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        return _requestHandler.SendAsync<LogoutRequest, LogoutResponse>(HttpMethod.Post, context.Links.Logout, request, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    public Task<Reply<UserDetailsResponse>> GetCurrentUserAsync(WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return GetCurrentUserAsync(context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<UserDetailsResponse>> GetCurrentUserAsync(WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // GET with no body: object is the request type and the content is null, so BuildRequest
        // attaches no content.
        return _requestHandler.SendAsync<object, UserDetailsResponse>(HttpMethod.Get, context.Links.UserDetails, null, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    /// <summary>
    /// Uses the active context, which holds the active account's token when that account has a
    /// session.
    /// </summary>
    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, TimeSpan? requestTimeout = null)
    {
        return UpdateAppInfo(request, ContextProvider.GetActiveContext(), requestTimeout);
    }

    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return UpdateAppInfo(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // With no app info link, no request is made: the returned reply has status OK, no error
        // and null Content, so IsSuccess is true, and callers must accept a successful reply
        // without a body.
        if (context.Links.AppInfo == null)
            return Task.FromResult(new Reply<AppInfoResponse>("AppInfo", Guid.NewGuid()) { StatusCode = HttpStatusCode.OK, Content = null });

        return _requestHandler.SendAsync<AppInfoRequest, AppInfoResponse>(HttpMethod.Post, context.Links.AppInfo, request, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    public Task<Reply<CreateCloudOperationResponse>> CreateCloudOperationAsync(CreateCloudOperationRequest request, WebPortalRequestContext context, string userCaseId, string requestReason, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // The method is not async, so this exception reaches the caller directly, not through the
        // returned task.
        if (context?.Links?.CloudOperations == null)
        {
            _logger.Warn("Create cloud operation is not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Create cloud operation endpoint is not defined");
        }

        // Narrower than the defaults: 404 and 429 are not retried for this call, only 500 and 503.
        var retryStatusCodes = new HttpStatusCode[]
        {
            HttpStatusCode.InternalServerError,
            HttpStatusCode.ServiceUnavailable
        };

        // Headers are added only for non-empty values; an empty dictionary adds nothing in
        // BuildRequest.
        var customHeaders = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(userCaseId))
        {
            customHeaders.Add("WelnodorRpcHost-UseCaseId", userCaseId);
        }
        if (!string.IsNullOrEmpty(requestReason))
        {
            customHeaders.Add("WelnodorRpcHost-RequestReason", requestReason);
        }

        return _requestHandler.SendAsync<CreateCloudOperationRequest, CreateCloudOperationResponse>(HttpMethod.Post,
            context.Links.CloudOperations,
            request,
            cancellationToken,
            requestTimeout,
            jwtAccessToken: context?.AccessToken,
            retryStatusCodes: retryStatusCodes,
            customHeaders: customHeaders
            );
    }

    public Task<Reply<CloudOperationStatusResponse>> GetCloudOperationStatusAsync(string application, string applicationVersion, int applicationCID, string applicationBranch, string vendorProductName, string vendorProductVersion, string productMode, string license, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // An empty string raises ArgumentNullException as well.
        if (string.IsNullOrEmpty(application))
            throw new ArgumentNullException(nameof(application));

        if (string.IsNullOrEmpty(applicationVersion))
            throw new ArgumentNullException(nameof(applicationVersion));

        if (context?.Links?.CloudOperationStatus == null)
        {
            _logger.Warn("Get cloud operation status not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Get cloud operation status endpoint is not defined");
        }

        // Each value is escaped and the parts are joined with &: required ones first, then
        // version=2, then each non-empty optional one. Example: application "A B", version "1.0"
        // and CID 7 give application=A%20B&applicationVersion=1.0&applicationCID=7&version=2.
        var queryParameters = new System.Collections.Generic.List<string>();
        queryParameters.Add($"application={Uri.EscapeDataString(application)}");
        queryParameters.Add($"applicationVersion={Uri.EscapeDataString(applicationVersion)}");
        // Invariant culture keeps locale formatting out of the number.
        queryParameters.Add($"applicationCID={Uri.EscapeDataString(applicationCID.ToString(CultureInfo.InvariantCulture))}");
        queryParameters.Add($"version=2");
        if (!string.IsNullOrEmpty(applicationBranch))
        {
            queryParameters.Add($"applicationBranch={Uri.EscapeDataString(applicationBranch)}");
        }

        if (!string.IsNullOrEmpty(vendorProductName))
        {
            queryParameters.Add($"vendorProductName={Uri.EscapeDataString(vendorProductName)}");
        }

        if (!string.IsNullOrEmpty(vendorProductVersion))
        {
            queryParameters.Add($"vendorProductVersion={Uri.EscapeDataString(vendorProductVersion)}");
        }

        if (!string.IsNullOrEmpty(productMode))
        {
            queryParameters.Add($"productMode={Uri.EscapeDataString(productMode)}");
        }

        if (!string.IsNullOrEmpty(license))
        {
            queryParameters.Add($"license={Uri.EscapeDataString(license)}");
        }

        // The Uri constructor throws if the joined text is not a well-formed absolute URI.
        var uri = new Uri(context.Links.CloudOperationStatus + "?" + string.Join("&", queryParameters));

        return _requestHandler.SendAsync<object, CloudOperationStatusResponse>(HttpMethod.Get, uri, null, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }
    /// <summary>
    /// Asks the discovery endpoint for the API links; the reply headers carry their signature.
    /// </summary>
    public Task<Reply<Dictionary<string, string>>> GetApiLinksAsync(ApiLinksRequest request, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // Uri.EscapeDataString throws ArgumentNullException for null, so each required text field
        // of the request must be set; the two numbers use invariant culture and are not escaped.
        var queryParameters = new List<string>
        {
            $"clientId={Uri.EscapeDataString(request.ClientId)}",
            $"clientVersion={Uri.EscapeDataString(request.ClientVersion)}",
            $"clientApiVersion={Uri.EscapeDataString(request.ClientApiVersion.ToString())}",
            $"applicationName={Uri.EscapeDataString(request.ApplicationName)}",
            $"applicationVersion={Uri.EscapeDataString(request.ApplicationVersion.ToString())}",
            $"vendorProductName={Uri.EscapeDataString(request.VendorProductName)}",
            $"applicationCID={request.ApplicationCID.ToString(CultureInfo.InvariantCulture)}",
            $"engineBuild={request.EngineBuild.ToString(CultureInfo.InvariantCulture)}"
        };
        if (!string.IsNullOrEmpty(request.ApplicationBranch))
        {
            queryParameters.Add($"applicationBranch={Uri.EscapeDataString(request.ApplicationBranch)}");
        }

        var uri = new Uri(_config.ApiDiscoveryEndpoint + "?" + string.Join("&", queryParameters));
        // Sent without a bearer token; the reply body is read as a plain string-to-string
        // dictionary.
        return _requestHandler.SendAsync<object, Dictionary<string, string>>(HttpMethod.Get, uri, null, cancellationToken, requestTimeout);
    }

    /// <summary>
    /// Creates a session from the access token and session id that another application handed
    /// over. No bearer token is sent.
    /// </summary>
    public Task<Reply<SingleSignOnResponse>> SingleSignOnAsync(SingleSignOnRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        if (context?.Links?.SingleSignOn == null)
        {
            _logger.Warn("Single sign-on is not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Single sign-on endpoint is not defined");
        }

        // Always uses CancellationToken.None, so this call ends only by response, failure or
        // timeout.
        return _requestHandler.SendAsync<SingleSignOnRequest, SingleSignOnResponse>(HttpMethod.Post, context.Links.SingleSignOn, request, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<TotalCreditsResponse>> GetTotalCreditsAsync(TotalCreditsRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        if (context?.Links?.TotalCredits == null)
        {
            _logger.Warn("Get total credits is not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Get total credits endpoint is not defined");
        }

        return _requestHandler.SendAsync<TotalCreditsRequest, TotalCreditsResponse>(HttpMethod.Post, context.Links.TotalCredits, request, cancellationToken, requestTimeout, jwtAccessToken: context.AccessToken);
    }

    /// <summary>
    /// Reads and so consumes the secret stored under the uuid, with the active context.
    /// </summary>
    public Task<Reply<OneTimeSecretResponse<TSecretObject>>> ConsumeOneTimeSecretAsync<TSecretObject>(string uuid, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // Always the active context with its token; without an active session the request goes out
        // with no Authorization header.
        var context = ContextProvider.GetActiveContext();
        if (context.Links.Secrets == null)
        {
            _logger.Warn("Consume one-time secret is not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Secrets endpoint is not defined");
        }

        // Trailing slashes of the link are removed before one slash and the escaped uuid are
        // added: a link ending in secrets/ with uuid "a b" gives secrets/a%20b.
        var uri = new Uri(context.Links.Secrets.ToString().TrimEnd('/') + "/" + Uri.EscapeDataString(uuid));
        return _requestHandler.SendAsync<object, OneTimeSecretResponse<TSecretObject>>(HttpMethod.Get, uri, null, cancellationToken, requestTimeout, jwtAccessToken: context.AccessToken);
    }
}

/// <summary>
/// Adds the OAuth timeout and the discovery endpoint to the base API client settings.
/// </summary>
public class WebPortalApiClientConfig : ApiClientBaseConfig
{
    /// <summary>
    /// Request timeout when trying to authenticate
    /// </summary>
    public TimeSpan InitialOAuthRequestTimeout { get; set; }

    /// <summary>
    /// The endpoint that answers the signed API links. Discovery replaces it when the server names
    /// another one.
    /// </summary>
    public Uri ApiDiscoveryEndpoint { get; set; }

    public override void Validate()
    {
        // Base checks run first, so their failures are reported before a missing discovery
        // endpoint.
        base.Validate();
        if (ApiDiscoveryEndpoint == null)
        {
            throw new WebPortalClientConfigurationException($"{nameof(ApiDiscoveryEndpoint)} cannot be null.", null);
        }
    }
}
