/*
 * One script entry of the client configuration message: script text, signature and page, each
 * nullable and mapped from its JSON key.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Models

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    public class JavaScriptInjection

    {

        [JsonProperty("script")]

        public string? Script { get; set; }



        [JsonProperty("signature")]

        public string? Signature { get; set; }



        [JsonProperty("page")]

        public string? Page { get; set; }

    }

}
