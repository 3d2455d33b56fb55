/*
 * Deserialization target for the login message, which JsonParser detects by its username,
 * accessToken and refreshToken keys. The setters are internal, so code outside the assembly can
 * only read the values. Newtonsoft.Json still fills them because each property carries
 * JsonProperty.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Messages

{

	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

	[SuppressMessage("ReSharper", "InconsistentNaming")]

	internal sealed class LoginMessage

	{

		[JsonProperty("username")]

		public string? Username { get; internal set; }



		/// <summary>
		/// identityProvider is not among the keys JsonParser checks, so it can be absent and read
		/// as null.
		/// </summary>
		[JsonProperty("identityProvider")]

		public string? IdentityProvider { get; internal set; }



		[JsonProperty("accessToken")]

		public string? AccessToken { get; internal set; }



		[JsonProperty("refreshToken")]

		public string? RefreshToken { get; internal set; }



		/// <summary>

		/// 	The GUID that identifies the current welnodor user session.

		/// </summary>

		[JsonProperty("sessionId")]

		public string? SessionUuid { get; internal set; }



		/// <summary>

		/// 	Welnodor's own JWT, containing further information about the session.

		/// </summary>

		[JsonProperty("sessionJwt", Required = Required.Default)]

		public string? SessionToken { get; internal set; }



		/// <summary>
		/// Messages is read from a JSON array of strings and stays null when the key is missing.
		/// </summary>
		[JsonProperty("messages")]

		public IReadOnlyList<string>? Messages { get; internal set; }



		/// <summary>
		/// When userHasRealIdentity is absent, the property keeps its default of false.
		/// </summary>
		[JsonProperty("userHasRealIdentity", Required = Required.Default )]

		public bool UserHasRealIdentity { get; internal set; }

	}

}
