/*
 * Public request body holding one serial string under the serial key; a null value is still
 * written.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Requests

{

    [SuppressMessage("ReSharper", "InconsistentNaming")]

    public class TotalCreditsRequest

    {

        [JsonProperty("serial")]

        public string? Serial { get; set; }

    }

}
