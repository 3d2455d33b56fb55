/*
 * Clears every cookie of the embedded WebView2 browser by creating a temporary environment and
 * controller from the configured browser folders. Work is moved to the WPF application dispatcher
 * when called from another thread; errors while clearing are logged and not thrown.
 */
using Welnodor.WebPortalClient.Extensions;
using Microsoft.Web.WebView2.Core;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// See <seealso cref="IEmbeddedBrowserService"/>
    /// </summary>
    public class WebView2EmbeddedBrowserService : IEmbeddedBrowserService
    {
        /// <summary>
        /// The Win32 HWND_MESSAGE value, used as the parent so the controller is created on a
        /// message-only window and nothing is shown.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new(-3);

        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;

        public WebView2EmbeddedBrowserService(ILogger logger, IWebPortalConfig config)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task ClearCookiesAsync()
        {
            if (Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // InvokeAsync returns the Task that ExecuteClearCookiesAsync started on the UI
                // thread, which is then checked and awaited here.
                var task = await Application.Current.Dispatcher.InvokeAsync(() => ExecuteClearCookiesAsync());
                if (task.IsFaulted)
                {
                    // Throws the task's AggregateException directly instead of the unwrapped inner
                    // error that awaiting would give.
                    throw task.Exception!;
                }

                await task;
            }
            else
            {
                await ExecuteClearCookiesAsync();
            }
        }

        private async Task ExecuteClearCookiesAsync()
        {
            CoreWebView2Controller? controller = null;
            try
            {
                var environment = await CoreWebView2Environment
                    .CreateAsync(_config.BrowserConfig.BrowserExecutableFolder, _config.BrowserConfig.UserDataFolder);

                controller = await environment.CreateCoreWebView2ControllerAsync(HWND_MESSAGE);
                controller.CoreWebView2.CookieManager.DeleteAllCookies();
            }
            catch (Exception exc)
            {
                // Errors are only logged, so callers cannot tell whether the cookies were cleared.
                _logger.Error($"Error occurred while clearing cookies for webview2. Error: {exc}");
            }
            finally
            {
                // Closing the controller releases the temporary browser instance even when
                // clearing failed.
                controller?.Close();
            }
        }
    }
}
