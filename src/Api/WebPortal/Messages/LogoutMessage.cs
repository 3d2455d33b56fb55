/*
 * Target for logout messages, which JsonParser detects by a logout key; logoutRedirectionLink
 * stays null when absent.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Messages

{

	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

	[SuppressMessage("ReSharper", "InconsistentNaming")]

	internal sealed class LogoutMessage

	{

		[JsonProperty("logoutRedirectionLink")]

		public string? LogoutRedirectionLink { get; set; }

	}

}
