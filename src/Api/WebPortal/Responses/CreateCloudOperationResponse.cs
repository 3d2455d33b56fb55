/*
 * Maps the reply to creating a cloud operation, which carries only its uuid, left null when
 * absent.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    sealed class CreateCloudOperationResponse
    {
        [JsonProperty("uuid")]
        public string? Uuid
        {
            get;
            set;
        }
    }
}
