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
    public WebPortalApiClient(ILogger logger, WebPortalApiClientConfig config, IWebPortalRequestContextProvider contextProvider, Guid clientTrackingId)
    {
        Verify.EnsureArgumentNotNull(contextProvider, nameof(contextProvider));
        Verify.EnsureArgumentNotNull(config, nameof(config));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));

        ContextProvider = contextProvider;
        _config = config;
        _logger = logger;

        // These statuses are retried for every endpoint unless a call passes its own list.
        var defaultRetryStatusCodes = new HttpStatusCode[]
        {
            HttpStatusCode.NotFound,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.TooManyRequests,
        };
        _requestHandler = new HttpRequestHandler(_logger, _config.RequestTimeout, _config.MaxRetries, clientTrackingId, defaultRetryStatusCodes);
    }

    public Task<Reply<RefreshTokenResponse>> RefreshToken(RefreshTokenRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return RefreshToken(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<RefreshTokenResponse>> RefreshToken(RefreshTokenRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        return _requestHandler.SendAsync<RefreshTokenRequest, RefreshTokenResponse>("RefreshToken", HttpMethod.Post, context.Links.RefreshToken, request, cancellationToken, requestTimeout);
    }

    public Task<Reply<LogoutResponse>> LogoutAsync(LogoutRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return LogoutAsync(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<LogoutResponse>> LogoutAsync(LogoutRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // The token is sent as a bearer header; an empty token sends none.
        return _requestHandler.SendAsync<LogoutRequest, LogoutResponse>("Logout", HttpMethod.Post, context.Links.Logout, request, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    public Task<Reply<UserDetailsResponse>> GetCurrentUserAsync(WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return GetCurrentUserAsync(context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<UserDetailsResponse>> GetCurrentUserAsync(WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        return _requestHandler.SendAsync<object, UserDetailsResponse>("GetUserDetails", HttpMethod.Get, context.Links.UserDetails, null, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, TimeSpan? requestTimeout = null)
    {
        // Reads the active context from the store on every call.
        return UpdateAppInfo(request, ContextProvider.GetActiveContext(), requestTimeout);
    }

    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, WebPortalRequestContext context, TimeSpan? requestTimeout = null)
    {
        return UpdateAppInfo(request, context, CancellationToken.None, requestTimeout);
    }

    public Task<Reply<AppInfoResponse>> UpdateAppInfo(AppInfoRequest request, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // Without an AppInfo link, a made-up 200 reply with null content is returned and nothing
        // is sent.
        if (context.Links.AppInfo == null)
            return Task.FromResult(new Reply<AppInfoResponse>("AppInfo", Guid.NewGuid()) { StatusCode = HttpStatusCode.OK, Content = null });

        return _requestHandler.SendAsync<AppInfoRequest, AppInfoResponse>("AppInfo", HttpMethod.Post, context.Links.AppInfo, request, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }

    public Task<Reply<CreateCloudOperationResponse>> CreateCloudOperationAsync(CreateCloudOperationRequest request, WebPortalRequestContext context, string userCaseId, string requestReason, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        // Unlike other calls, a missing endpoint here throws instead of returning a failed reply.
        if (context?.Links?.CloudOperations == null)
        {
            _logger.Warn("Create cloud operation is not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Create cloud operation endpoint is not defined");
        }

        // This call does not retry on 404 or 429, only on server errors.
        var defaultRetryStatusCodes = new HttpStatusCode[]
        {
            HttpStatusCode.InternalServerError,
            HttpStatusCode.ServiceUnavailable
        };

        var customHeaders = new Dictionary<string, string>();
        // Empty values are left out so that no empty headers are sent.
        if (!string.IsNullOrEmpty(userCaseId))
        {
            customHeaders.Add("WelnodorRpcHost-UseCaseId", userCaseId);
        }
        if (!string.IsNullOrEmpty(requestReason))
        {
            customHeaders.Add("WelnodorRpcHost-RequestReason", requestReason);
        }

        return _requestHandler.SendAsync<CreateCloudOperationRequest, CreateCloudOperationResponse>("CreateCloudOperation",
            HttpMethod.Post,
            context.Links.CloudOperations,
            request,
            cancellationToken,
            requestTimeout,
            jwtAccessToken: context?.AccessToken,
            retryStatusCodes: defaultRetryStatusCodes,
            customHeaders: customHeaders
            );
    }

    /// <summary>
    /// Throws for an empty application or applicationVersion; optional branch and vendor parameters
    /// are only added when non-empty.
    /// </summary>
    public Task<Reply<CloudOperationStatusResponse>> GetCloudOperationStatusAsync(string application, string applicationVersion, int applicationCID, string applicationBranch, string vendorProductName, WebPortalRequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
    {
        if (string.IsNullOrEmpty(application))
            throw new ArgumentNullException(nameof(application));

        if (string.IsNullOrEmpty(applicationVersion))
            throw new ArgumentNullException(nameof(applicationVersion));

        if (context?.Links?.CloudOperationStatus == null)
        {
            _logger.Warn("Get cloud operation status not possible because the endpoint is not defined");
            throw new EndpointNotDefinedException("Get cloud operation status endpoint is not defined");
        }

        var queryParameters = new System.Collections.Generic.List<string>();
        queryParameters.Add($"application={Uri.EscapeDataString(application)}");
        queryParameters.Add($"applicationVersion={Uri.EscapeDataString(applicationVersion)}");
        // Invariant culture keeps the number free of locale-dependent formatting.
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

        // Built by plain concatenation, so the stored link must not already carry a query string.
        var uri = new Uri(context.Links.CloudOperationStatus + "?" + string.Join("&", queryParameters));

        return _requestHandler.SendAsync<object, CloudOperationStatusResponse>("CloudOperationStatus", HttpMethod.Get, uri, null, cancellationToken, requestTimeout, jwtAccessToken: context?.AccessToken);
    }
}

public class WebPortalApiClientConfig : ApiClientBaseConfig
{
    /// <summary>
    /// Request timeout when trying to authenticate
    /// </summary>
    public TimeSpan InitialOAuthRequestTimeout { get; set; }
}
