/*
 * Request body holding the refresh token under refreshToken; a null token is still written as null
 * under default serializer settings.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Requests

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    [SuppressMessage("ReSharper", "InconsistentNaming")]

    internal sealed class LogoutRequest

    {

        [JsonProperty("refreshToken")]

        public string? RefreshToken { get; set; }

    }

}
