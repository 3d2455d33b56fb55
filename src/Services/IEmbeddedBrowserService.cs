/*
 * Declares a single asynchronous call that clears an embedded browser's cookies.
 */
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public interface IEmbeddedBrowserService
    {
        Task ClearCookiesAsync();
    }
}
