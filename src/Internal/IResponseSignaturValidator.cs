/*
 * Checks response signatures for a given SignatureVersion. One Verify overload also takes response
 * body bytes that were already read.
 */
using Welnodor.WebPortalClient.Api;
using System.Net.Http;

namespace Welnodor.WebPortalClient.Internal
{
    internal interface IResponseSignaturValidator
    {
        int SignatureVersion { get; }
        void Verify(Request request, HttpResponseMessage response);
        void Verify(Request request, HttpResponseMessage response, byte[] responseBody);
    }
}
