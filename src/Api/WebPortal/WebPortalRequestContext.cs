/*
 * Bundles what a portal request needs: the API version, the access token kept by RequestContext,
 * and the endpoint links. A null version or null links throws at construction; the token is passed
 * on unchecked.
 */
using System;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Api.WebPortal;

class WebPortalRequestContext : RequestContext
{
    public WebPortalRequestContext(ApiVersion apiVersion, string accessToken, ApiLinks links) : base(accessToken)
    {
        this.ApiVersion = apiVersion ?? throw new ArgumentNullException(nameof(apiVersion));
        Links = links ?? throw new ArgumentNullException(nameof(links));
    }

    public ApiVersion ApiVersion { get; }

    public ApiLinks Links { get; }
}
