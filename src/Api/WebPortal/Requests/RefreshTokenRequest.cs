/*
 * Request body whose snake_case keys grant_type, refresh_token and client_id use the OAuth 2.0
 * refresh-token grant names; unlike LogoutRequest, the token goes under refresh_token.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Requests

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    [SuppressMessage("ReSharper", "InconsistentNaming")]

    internal sealed class RefreshTokenRequest

    {

        [JsonProperty("grant_type")]

        public string? GrantType { get; set; }



        [JsonProperty("refresh_token")]

        public string? RefreshToken { get; set; }



        [JsonProperty("client_id")]

        public string? ClientId { get; set; }

    }

}
