/*
 * Newtonsoft.Json target for configuration messages; JsonParser classifies a message as
 * ClientConfiguration when its top-level object has the urlWhitelist key.
 */
using System.Diagnostics.CodeAnalysis;
using Welnodor.WebPortalClient.Api.WebPortal.Models;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Messages;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
internal sealed class ClientConfigurationMessage
{
	[JsonProperty("urlWhitelist")]
	public string?[]? UrlWhitelist { get; set; }

	[JsonProperty("scripts")]
	public JavaScriptInjection?[]? Scripts { get; set; }
}
