/*
 * Fetches the server's API discovery links, wraps them with the legacy signature header into
 * ApiResources, and stores them through the repository provider. UpdateApiResourcesInternalAsync
 * drives the flow: it calls GetApiResourcesAsync, repeats the fetch once if the server names a
 * different discovery endpoint than the config, then persists the result. GetApiResourcesAsync
 * turns every failure except cancellation into a GetApiResourcesFailedException. The update step
 * turns that into a false result and a ClientError event, unless stored V1 resources already
 * exist. Cancellation is always rethrown to the caller, and the config's discovery endpoint is
 * shared state that this service can overwrite.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using DentalConfig;

namespace Welnodor.WebPortalClient.Services
{
    internal class ApiDiscoveryService
    {
        /// <summary>
        /// Raised when an error has occured.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        private readonly ILogger             _logger;
        private readonly IWebPortalConfig    _config;
        private readonly IRepositoryProvider _provider;
        private readonly WebPortalApiClient  _apiClient;

        /// <summary>
        /// The first value of this response header becomes the signature stored with the resources;
        /// a reply without it counts as failed.
        /// </summary>
        private static readonly string LEGACY_SIGNATURE_HEADER_NAME = "x-legacy-signature";

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiDiscoveryService"/> class.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        /// <param name="config">WebPortal client config.</param>
        /// <param name="provider">The data store provider.</param>
        /// <param name="apiClient">Instance of the <see cref="WebPortalApiClient"/> class that the service will use.</param>
        public ApiDiscoveryService(
            ILogger logger, 
            IWebPortalConfig config, 
            IRepositoryProvider provider,
            WebPortalApiClient apiClient)
        {
            _logger     = logger    ?? throw new ArgumentNullException(nameof(logger));
            _config     = config    ?? throw new ArgumentNullException(nameof(config));
            _provider   = provider  ?? throw new ArgumentNullException(nameof(provider));
            _apiClient  = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <summary>
        /// Performs an api links update and stores the result within the data store.
        /// It returns true on success.
        /// </summary>
        /// <returns></returns>
        public Task<bool> UpdateApiResourcesAsync()
        {
            // Passing CancellationToken.None means this overload can never be cancelled by the
            // caller.
            return UpdateApiResourcesAsync(CancellationToken.None);
        }

        /// <summary>
        /// Performs an api links update and stores the result within the data store.
        /// It returns true on success.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> UpdateApiResourcesAsync(CancellationToken cancellationToken)
        {
            return await UpdateApiResourcesInternalAsync(cancellationToken);
        }

        private async Task<bool> UpdateApiResourcesInternalAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Marks the start of the attempt in the error-reporting session trail, so that
                // later Success or Failed events can be matched to it.
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)}");
                var apiResources = await GetApiResourcesAsync(cancellationToken);

                // Example: if the config holds endpoint A and the server reports B, the config is
                // set to B and the links are requested again from B. The second result is stored
                // without another comparison, so at most two requests are made per update.
                if (apiResources.Links != null && 
                    apiResources.Links.ApiDiscovery != null && 
                    apiResources.Links.ApiDiscovery != _config.WebPortalApiClientConfig.ApiDiscoveryEndpoint)
                {
                    _logger.Info($"Repeating api discovery, because the configured api discovery endpoint {_config.WebPortalApiClientConfig.ApiDiscoveryEndpoint} doesn't match the endpoint from the server {apiResources.Links.ApiDiscovery}");
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} RepeatBecauseConfiguredEndpointMismatch");

                    //if api discovery endpoint is outdated, request the API again with the correct endpoint
                    _config.WebPortalApiClientConfig.ApiDiscoveryEndpoint = apiResources.Links.ApiDiscovery;
                    apiResources = await GetApiResourcesAsync(cancellationToken);
                }

                // Stores the resources only after any repeat, so the stored links always come from
                // the last request made.
                _provider.ApiResourcesRepository.AddOrUpdate(apiResources);
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} Success");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on without a ClientError event or a false result, so
                // callers must handle OperationCanceledException themselves.
                _logger.Debug($"Update api resources operation was cancelled");
                throw;
            }
            catch (ValidationException ex)
            {
                _logger.Error($"Failed to update api resources because signature validation failed. {ex}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedSignatureValidation");
                ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Get api links operation failed because signature validation failed.", ex, $"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedSignatureValidation", ""));
                return false;
            }
            catch (GetApiResourcesFailedException ex)
            {
                try
                {
                    _logger.Error($"Failed to update api resources. {ex}");

                    // Reading the stored V1 resources may itself throw a ValidationException; the
                    // inner catch below handles that case as a failure.
                    if (_provider.ApiResourcesRepository.Get(ApiVersion.V1) != null)
                    {
                        //Use the existing resources, don't interupt the client workflow by raising the ClientError event.
                        ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedRequestButContinueWithExistingResources");
                        // Returning true here lets the client keep working with the previously
                        // stored links even though the refresh request failed.
                        return true;
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedRequest");
                        ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Failed to update api resources.", ex, $"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedRequest", ""));
                        // With no stored resources there is nothing to fall back on, so the error
                        // is reported and false returned.
                        return false;
                    }
                }
                catch (ValidationException)
                {
                    _logger.Error($"Failed to update api resources because signature validation failed. {ex}");
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedSignatureValidationForExistingResources");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Get api links operation failed because signature validation failed.", ex, $"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedSignatureValidationForExistingResources", ""));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any other exception is logged and rethrown unchanged, so the caller sees it
                // instead of a false result.
                _logger.Error($"Update api resources failed with unexpected error. {ex}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(UpdateApiResourcesAsync)} FailedWithException");
                throw;
            }
        }

        private async Task<ApiResources> GetApiResourcesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The request identifies the SDK client, its version, the API version and the host
                // application, all taken from the config.
                var parameters = new ApiLinksRequest(
                    _config.ClientId,
                    _config.ClientVersion,
                    WebPortalClient.ApiVersion,
                    _config.ApplicationName,
                    _config.ApplicationVersion,
                    _config.VendorProductName,
                    _config.ApplicationCID,
                    _config.ApplicationBranch,
                    _config.EngineBuild
                );

                var reply = await _apiClient.GetApiLinksAsync(parameters, cancellationToken);
                if (reply.IsSuccess())
                {
                    var legacySignature = string.Empty;
                    // Headers may be null, and TryGetValues returns false when the header is
                    // absent; in both cases the signature stays empty.
                    if(reply.Headers != null && reply.Headers.TryGetValues(LEGACY_SIGNATURE_HEADER_NAME, out IEnumerable<string> values))
                    {
                        // FirstOrDefault yields null when the header has no values, which the
                        // emptiness check below treats the same as a missing header.
                        legacySignature = values.FirstOrDefault();
                    }

                    if (string.IsNullOrEmpty(legacySignature))
                    {
                        // This exception is caught by the general catch at the end of this method
                        // and rethrown as GetApiResourcesFailedException.
                        throw new FailedRequestException(reply.GetFormattedErrorMessage(), new System.Exception($"Missing legacy signature header"));
                    }

                    // The resources are keyed by the SDK's current ApiVersion, and
                    // ApiLinks.CreateFromLinks builds the links from the reply content.
                    return new ApiResources(WebPortalClient.ApiVersion, ApiLinks.CreateFromLinks(reply.Content), legacySignature);
                }
                
                if (reply.IsCancelled)
                {
                    // Rethrowing the reply's own exception lets the cancellation catch below pass
                    // it on unwrapped when it is an OperationCanceledException; any other type is
                    // wrapped by the general catch.
                    throw reply.Exception;
                }

                _logger.Warn($"Get api links request failed (RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(true)}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(GetApiResourcesAsync)} Failed(RequestId={reply.RequestId})");
                // A failed, non-cancelled reply becomes a FailedRequestException carrying the
                // reply's error text and inner exception; the catch below then wraps it.
                throw new FailedRequestException(reply.GetFormattedErrorMessage(), reply.Exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Get api links operation was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to get api links. {ex}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(ApiDiscoveryService)}.{nameof(GetApiResourcesAsync)} FailedWithException");
                // Wrapping every other failure in one exception type lets the update step choose
                // between falling back to stored resources and reporting a ClientError.
                throw new GetApiResourcesFailedException("Failed to get api resources", ex);
            }
        }
    }
}
