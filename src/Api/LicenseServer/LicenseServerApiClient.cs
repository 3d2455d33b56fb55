using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Welnodor.WebPortalClient;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Welnodor.WebPortalClient.Api.LicenseServer.Requests;
using Welnodor.WebPortalClient.Api.LicenseServer.Responses;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.Api.LicenseServer
{
	/// <summary>
	/// Client for communicating with the license server API.
	/// </summary>
	internal sealed class LicenseServerApiClient
	{
		#region --- Members ---

		private readonly ILogger _logger;
		private readonly LicenseServerApiClientConfig _config;
		private readonly HttpRequestHandler _requestHandler;

		#endregion

		#region --- Constructors ---

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseServerApiClient"/> class using the specified configuration.
		/// </summary>
		/// <param name="logger">The logger to use for logging request information.</param>
		/// <param name="config">The API configuration.</param>
		public LicenseServerApiClient(ILogger logger, LicenseServerApiClientConfig config, ILicenseServerRequestContextProvider contextProvider, Dictionary<string, string> defaultRequestHeaders, IResponseSignaturValidator responseSignaturValidator)
		{
			_logger = logger;
			// Endpoints is read on every call, so a later change to the config's Endpoints or
			// BaseEndpoint affects the requests that follow.
			_config = config ?? throw new ArgumentNullException(nameof(config));
			// Exposed so callers can build a RequestContext. No method in this class calls it.
			ContextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));

			// These three statuses are handed to the request handler as the retryable set,
			// together with MaxRetries from the config. Other failure statuses are not in that
			// set.
			var retryAbleStatusCodes = new[]{
				HttpStatusCode.InternalServerError,
				HttpStatusCode.ServiceUnavailable,
				HttpStatusCode.TooManyRequests
			};

			// The handler is built once per client, so the default timeout, retry count, default
			// headers and signature validator stay fixed for the client's lifetime. Each call can
			// override only the timeout, through requestTimeout.
			_requestHandler = new HttpRequestHandler(_logger, _config.RequestTimeout, _config.MaxRetries, defaultRequestHeaders, retryAbleStatusCodes, responseSignaturValidator);
		}

		#endregion

		#region --- Properties ---

		/// <summary>
		/// Gets the license server API request context provider used for accessing
		/// the license server API.
		/// </summary>
		public ILicenseServerRequestContextProvider ContextProvider { get; private set; }

		#endregion

		#region --- Service Methods ---

		/// <summary>
		/// Server time is the only request here that sends no access token and needs no
		/// RequestContext.
		/// </summary>
		public Task<Reply<ServerTimeResponse>> GetServerTimeAsync(TimeSpan? requestTimeout = null)
			=> GetServerTimeAsync(CancellationToken.None, requestTimeout);

		public Task<Reply<ServerTimeResponse>> GetServerTimeAsync(CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
			=> _requestHandler.SendAsync<object, ServerTimeResponse>(HttpMethod.Get, new Uri(_config.Endpoints.TimeEndpoint), null, cancellationToken, requestTimeout);

		public Task<Reply<LicenseDto[]>> GetLicensesAsync(RequestContext context, TimeSpan? requestTimeout = null)
			=> GetLicensesAsync(context, CancellationToken.None, requestTimeout);

		public Task<Reply<LicenseDto[]>> GetLicensesAsync(RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
			=> _requestHandler.SendAsync<object, LicenseDto[]>(HttpMethod.Get, new Uri(_config.Endpoints.LicensesEnpoint), null, cancellationToken, requestTimeout, context.AccessToken);

		public Task<Reply<LicenseKeyDto[]>> GetLicenseKeysAsync(RequestContext context, TimeSpan? requestTimeout = null)
			=> GetLicenseKeysAsync(context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// The keys URL already includes includeLicenseDetails=true, so license details always come
		/// back with the keys.
		/// </summary>
		public Task<Reply<LicenseKeyDto[]>> GetLicenseKeysAsync(RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
			=> _requestHandler.SendAsync<object, LicenseKeyDto[]>(HttpMethod.Get, new Uri(_config.Endpoints.LicenseKeysEnpoint), null, cancellationToken, requestTimeout, context.AccessToken);

		/// <summary>
		/// Lookup and return the license token meta data for a license
		/// with the given GUID_N, GUID_L combination.
		/// If guidN is null or empty it is ignored.
		/// </summary>
		/// <param name="guidL">The guidL of the license.</param>
		/// <param name="guidN">The guidN of the license.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<LicenseTokenMetaDataDto[]>> GetLicenseTokensMetaDataAsync(string guidL, string guidN, RequestContext context, TimeSpan? requestTimeout = null)
			=> GetLicenseTokensMetaDataAsync(guidL, guidN, context, CancellationToken.None, requestTimeout);


		/// <summary>
		/// Lookup and return the license token meta data for a license
		/// with the given GUID_N, GUID_L combination.
		/// If guidN is null or empty it is ignored.
		/// </summary>
		/// <param name="guidL">The guidL.</param>
		/// <param name="guidN">The guidN.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="cancellationToken">The cancellation token for cancelling requests.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<LicenseTokenMetaDataDto[]>> GetLicenseTokensMetaDataAsync(string guidL, string guidN, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			// An empty guidL is rejected the same way as null, and both throw
			// ArgumentNullException.
			if (string.IsNullOrEmpty(guidL))
			{
				throw new ArgumentNullException(nameof(guidL), "The guidL parameter is manadatory.");
			}

			// Uri.EscapeDataString keeps reserved characters from splitting the query. For
			// example, "a&b" is sent as "a%26b".
			var endpoint = _config.Endpoints.LicenseTokenEndpoint +
				$"?guidl={Uri.EscapeDataString(guidL)}";

			// When guidN is null or empty, the parameter is left out entirely rather than sent as
			// an empty "guidn=".
			if (!string.IsNullOrEmpty(guidN))
			{
				endpoint += $"&guidn={Uri.EscapeDataString(guidN)}";
			}

			// This is the same tokens URL that CreateLicenseTokenAsync posts to. Here a GET with
			// the guidl and guidn query lists the token metadata.
			return _requestHandler.SendAsync<object, LicenseTokenMetaDataDto[]>(HttpMethod.Get, new Uri(endpoint), null, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Activate license key using the activation endpoint for extending a floating time limited license key to a specific machine.
		/// </summary>
		/// <param name="licenseKey">The license key to activate.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<LicenseKeyDto>> ActivateLicenseKeyAsync(string licenseKey, RequestContext context, TimeSpan? requestTimeout = null)
			=> ActivateLicenseKeyAsync(licenseKey, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// Activate license key using the activation endpoint for extending a floating time limited license key to a specific machine.
		/// </summary>
		/// <param name="licenseKey">The license key to activate.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="cancellation">The cancellation token for cancelling requests.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<LicenseKeyDto>> ActivateLicenseKeyAsync(string licenseKey, RequestContext context, CancellationToken cancellation, TimeSpan? requestTimeout = null)
		{
			if (string.IsNullOrEmpty(licenseKey))
			{
				throw new ArgumentNullException(nameof(licenseKey), "The licenseKey parameter is mandatory");
			}

			// The builder puts the key into the URL path. The activation is a POST with no body.
			var endpoint = _config.Endpoints.GetActivateLicenseKeyEndpoint(licenseKey);
			return _requestHandler.SendAsync<object, LicenseKeyDto>(HttpMethod.Post, new Uri(endpoint), null, cancellation, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Downloads a license token
		/// </summary>
		/// <param name="licenseKey">The license key the token belongs to.</param>
		/// <param name="guidlOrGuidn">
		///	The guidl to download a floating license token or the guidn to
		///	download a node locked token. If guidn is for a node that is not
		///	registered yet, guidl has to be given.
		///	</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<DownloadLicenseTokenResponse>> DownloadLicenseTokenAsync(string licenseKey, string guidlOrGuidn, RequestContext context, TimeSpan? requestTimeout = null)
			=> DownloadLicenseTokenAsync(licenseKey, guidlOrGuidn, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// Downloads a license token
		/// </summary>
		/// <param name="licenseKey">The license key the token belongs to.</param>
		/// <param name="guidlOrGuidn">
		///	The guidl to download a floating license token or the guidn to
		///	download a node locked token. If guidn is for a node that is not
		///	registered yet, guidl has to be given.
		///	</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="cancellationToken">The cancellation token for cancelling requests.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<DownloadLicenseTokenResponse>> DownloadLicenseTokenAsync(string licenseKey, string guidlOrGuidn, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			// Only guidlOrGuidn is checked here. The endpoint builder escapes guidlOrGuidn but
			// puts licenseKey into the path unchanged.
			if (string.IsNullOrEmpty(guidlOrGuidn))
			{
				throw new ArgumentNullException(nameof(guidlOrGuidn), "The guidlOrGuidn parameter is manadatory.");
			}

			return _requestHandler.SendAsync<object, DownloadLicenseTokenResponse>(HttpMethod.Get, new Uri(_config.Endpoints.GetLicenseTokenDownloadEndpoint(licenseKey, guidlOrGuidn)), null, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Create a new license token. When creating floating tokens the
		/// limbuser has to be given. The nodelocked token is start with
		/// the machine with the given guid_n.
		/// </summary>
		/// <param name="request">Parameter of CreateLicenseTokenRequest.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<CreateLicenseTokenResponse>> CreateLicenseTokenAsync(CreateLicenseTokenRequest request, RequestContext context, TimeSpan? requestTimeout = null)
			=> CreateLicenseTokenAsync(request, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// Create a new license token. When creating floating tokens the
		/// limbuser has to be given. The nodelocked token is start with
		/// the machine with the given guid_n.
		/// </summary>
		/// <param name="request">Parameter of CreateLicenseTokenRequest.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="cancellationToken">The cancellation token for cancelling requests.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<CreateLicenseTokenResponse>> CreateLicenseTokenAsync(CreateLicenseTokenRequest request, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			// The request object is not checked and is serialized as the POST body.
			return _requestHandler.SendAsync<CreateLicenseTokenRequest, CreateLicenseTokenResponse>(HttpMethod.Post, new Uri(_config.Endpoints.LicenseTokenEndpoint), request, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Refresh a license token. A new token with a new jti and new expiration date is returned.
		/// </summary>
		/// <param name="request">Parameter of RefreshLicenseTokenRequest.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<RefreshLicenseTokenResponse>> RefreshLicenseTokenAsync(RefreshLicenseTokenRequest request, RequestContext context, TimeSpan? requestTimeout = null)
			=> RefreshLicenseTokenAsync(request, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// Refresh a license token. A new token with a new jti and new expiration date is returned.
		/// </summary>
		/// <param name="request">Parameter of RefreshLicenseTokenRequest.</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="cancellationToken">The cancellation token for cancelling requests.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<RefreshLicenseTokenResponse>> RefreshLicenseTokenAsync(RefreshLicenseTokenRequest request, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			// The token to refresh travels in the body. The reply carries the replacement token.
			return _requestHandler.SendAsync<RefreshLicenseTokenRequest, RefreshLicenseTokenResponse>(HttpMethod.Post, new Uri(_config.Endpoints.LicenseTokenRefreshEndpoint), request, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Same as the overload below, with CancellationToken.None.
		/// </summary>
		public Task<Reply<UpgradeLicenseTokenResponse>> UpgradeLicenseTokenAsync(string licenseKey, string licenseTokenJti, string guidN, RequestContext context, TimeSpan? requestTimeout = null)
			=> UpgradeLicenseTokenAsync(licenseKey, licenseTokenJti, guidN, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// All three values are required. The key and jti become path segments, and guidN goes in
		/// the PATCH body as "guidn".
		/// </summary>
		public Task<Reply<UpgradeLicenseTokenResponse>> UpgradeLicenseTokenAsync(string licenseKey, string licenseTokenJti, string guidN, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			if (string.IsNullOrEmpty(licenseKey))
			{
				throw new ArgumentNullException(nameof(licenseKey), $"The {nameof(licenseKey)} parameter is mandatory.");
			}

			if (string.IsNullOrEmpty(licenseTokenJti))
			{
				throw new ArgumentNullException(nameof(licenseTokenJti), $"The {nameof(licenseTokenJti)} parameter is mandatory.");
			}

			if (string.IsNullOrEmpty(guidN))
			{
				throw new ArgumentNullException(nameof(guidN), $"The {nameof(guidN)} parameter is mandatory.");
			}

			var endpoint = new Uri(_config.Endpoints.GetUpgradeLicenseTokenEndpoint(licenseKey, licenseTokenJti));
			return _requestHandler.SendAsync<UpgradeLicenseTokenRequest, UpgradeLicenseTokenResponse>(HttpMethod.Patch, endpoint, new UpgradeLicenseTokenRequest { MachineGuidN = guidN }, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Creates a floating dynamic license, ready for case order based activation.
		/// No property on the returned license token's jti is saved on the server - they are not expected as input later. But they are signed by the server, meaning they mustn't be added/modified/removed by the client.
		/// The caller is responsible for calling VerifyCaseOrderAsync to activate cases with this license.
		/// On the first activation of a feature in a session, the client SHOULD refresh its dynamic license if it has exceeded half of its validity and is going to be extended anyway.
		/// </summary>
		/// <param name="productMode">productMode of returned license. Required.</param>
		/// <param name="companyId">Optional string that serves, as the name suggests, as identification of the involved company.</param>
		/// <param name="orderId">Optional string that serves as identification of the associated order. The resulting license can be used for any cases order with the given id.</param>
		/// <param name="region">Optional string that can be used to unlock a regionally restricted license (e.g. EU, or JPN).</param>
		/// <param name="context">The license server API request context.</param>
		/// <param name="requestTimeout">The request timeout to use for this request, or <see langword="null"/> to use the client's default.</param>
		public Task<Reply<CreateDynamicLicenseResponse>> CreateDynamicLicenseAsync(string productMode, string companyId, string orderId,
			string region, RequestContext context, TimeSpan? requestTimeout = null)
			=> CreateDynamicLicenseAsync(productMode, companyId, orderId, region, context, CancellationToken.None, requestTimeout);

		/// <summary>
		/// Only productMode is required. companyId, orderId and region go into the body exactly as
		/// given, including null.
		/// </summary>
		public Task<Reply<CreateDynamicLicenseResponse>> CreateDynamicLicenseAsync(string productMode, string companyId, string orderId,
			string region, RequestContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
		{
			if (string.IsNullOrEmpty(productMode))
			{
				throw new ArgumentNullException(nameof(productMode), $"The {nameof(productMode)} parameter is mandatory.");
			}

			return _requestHandler.SendAsync<CreateDynamicLicenseRequest, CreateDynamicLicenseResponse>(HttpMethod.Post, new Uri(_config.Endpoints.DynamicLicenseEndpoint),
				new CreateDynamicLicenseRequest { ProductMode = productMode, CompanyId = companyId, OrderId = orderId, Region = region }, cancellationToken, requestTimeout, context.AccessToken);
		}

		/// <summary>
		/// Checks whether the case order should be executed (and the order counted as used) or not.
		/// This method should be called for every case to be executed, whether it is a regular case order validation or a validation, whether the case order happened before.
		/// Before the call the license token, that is included in the request, has to be refreshed, so it has to be valid for at least 30 seconds.
		/// The client can either check approved of the response, or the HTTP status code.
		/// The response to the request will always contain the same correlationId as the request.
		/// </summary>
		public Task<Reply<CaseOrderResponse>> VerifyCaseOrderAsync(CaseOrderRequest request, RequestContext context, CancellationToken cancellationToken)
		{
			// This is the only method here that checks request and context for null. The other
			// methods read context.AccessToken without a check.
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// Passes null for the timeout, so this call always uses the client's default. Unlike
			// the other methods, there is no overload that takes a per-call timeout.
			return _requestHandler.SendAsync<CaseOrderRequest, CaseOrderResponse>(HttpMethod.Post, new Uri(_config.Endpoints.CaseOrdersEndpoint), request, cancellationToken, null, context.AccessToken, null, null, true);
		}
		#endregion
	}
}
