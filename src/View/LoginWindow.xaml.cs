using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.ViewModel;
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;

namespace Welnodor.WebPortalClient.View
{
    /// <summary>
    /// Shows the login page in WebView2 and hands the messages the page posts to the
    /// <see cref="LoginViewModel"/>, which is the DataContext.
    /// </summary>
    public partial class LoginWindow : Window, IWebViewControl, IDisposable
    {
        public LoginWindow()
        {
            InitializeComponent();
            // The DataContext is set after construction, so the browser is set up on load.
            Loaded += OnLoaded;
        }

        private LoginViewModel ViewModel => (LoginViewModel)DataContext;

        public void NavigateTo(Uri uri)
        {
            webView.CoreWebView2.Navigate(uri.AbsoluteUri);
        }

        public void Dispose()
        {
            webView.Dispose();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            BrowserConfig config = ViewModel.BrowserConfig;
            var environment = await CoreWebView2Environment.CreateAsync(config.BrowserExecutableFolder, config.UserDataFolder);
            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = config.IsContextMenuEnabled;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = config.IsDevToolsEnabled;
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            ViewModel.SetDialogView(this);
            ViewModel.NavigateToLoginPage();
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The page posts JSON.stringify(message), so the text is the JSON object itself.
                string json = e.TryGetWebMessageAsString();
                switch (JsonParser.DetectMessageTypeFromJsonString(json))
                {
                    case JsonParser.MessageType.Login:
                        ViewModel.SetLoginResult(new LoginResult(LoginStatus.Success, JsonParser.Deserialize<LoginMessage>(json)));
                        break;
                    case JsonParser.MessageType.Maintenance:
                        ViewModel.SetLoginResult(new LoginResult(LoginStatus.Maintenance, null));
                        break;
                    case JsonParser.MessageType.Redirect:
                        ViewModel.NavigateTo(new Uri(JsonParser.Deserialize<RedirectInfoMessage>(json).RedirectURL));
                        break;
                }
            }
            catch (Exception ex)
            {
                ViewModel.SetLoginResult(new LoginResult(LoginStatus.Error, null, ex));
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation replaced by a newer one ends as OperationCanceled; that is no failure.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                ViewModel.SetNavigationError(webView.Source?.ToString(), e.WebErrorStatus.ToString());
            }
        }
    }
}
