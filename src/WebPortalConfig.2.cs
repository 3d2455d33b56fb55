using System;
using System.Collections.Generic;
using System.IO;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.KeyProviders;

namespace Welnodor.WebPortalClient
{
	/// <summary>   The web portal configuration. </summary>
	public sealed class WebPortalConfig : IWebPortalConfig
	{
		/// <inheritdoc />
		public WebPortalEnvironment WebPortalEnvironment { get; set; }

		/// <inheritdoc />
		public WebPortalClientFlags WebPortalClientFlags { get; set; }

		/// <summary>   Gets or sets the base URI of the web portal. </summary>
		public Uri WebPortalBaseUri { get; set; }

		/// <summary>   Gets or sets the identifier of the client. </summary>
		public string ClientId { get; set; }

		/// <summary>   Gets or sets the version of the client. </summary>
		public string ClientVersion { get; set; }

		/// <summary>   Gets or sets the path to the protected data store. </summary>
		public string DataStorePath { get; set; }

		/// <summary>   Gets or sets a value indicating whether a fresh database should be created at startup. </summary>
		public bool ResetDatabase { get; set; }

		/// <summary>   Gets or sets the application title to show on the web portal client window. </summary>
		public string ApplicationTitle { get; set; }

		/// <summary>   Gets or sets the application's product name. </summary>
		public string ApplicationProductName { get; set; }

		/// <summary> Gets or sets the branch name of the application. </summary>
		public string ApplicationBranch { get; set; }

		/// <summary>   Gets or sets the application's codename/product id. </summary>
		public int ApplicationCID { get; set; }

		/// <summary>   Gets or sets the application's version. </summary>
		public string ApplicationVersion { get; set; }

		/// <summary>   Gets or sets the vendor's product name. </summary>
		public string VendorProductName { get; set; }

		/// <summary>   Gets or sets the build of the engine. </summary>
		public int EngineBuild { get; set; }

		/// <summary>   Gets or sets the settings provider name. </summary>
		public string ApplicationSettingsProviderName { get; set; }

		/// <summary>
		/// Gets or sets the full path of the file where user settings should be stored.
		/// </summary>
		public string ApplicationUserSettingsFilePath { get; set; }

		/// <summary>   Gets or sets the directory where user settings should be stored. </summary>
		public string ApplicationUserSettingsDirectory { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the web portal client should suggest login after
		/// the token refresh failed.
		/// </summary>
		public bool SuggestLoginAfterRefreshFails { get; set; }

		/// <summary>
		/// Gets or sets the number of days, the web portal client has to wait, before suggesting
		/// login.
		/// </summary>
		public int SuggestLoginAfterNumberOfDays { get; set; }

		/// <summary>
		/// <para> Timeout in milliseconds when waiting for the access synchronizer follower handle to close. </para>
		/// </summary>
		public int AccessSynchronizerLegacyWaitHandleTimeout { get; set; }

		/// <summary>   Gets or sets the command queue disposal timeout. </summary>
		public int CommandQueueDisposalTimeout { get; set; }

		/// <summary>
		/// <para>
		/// Ensures that <see cref="WebPortalClientFlags.Cloud" /> is only set if the user has a
		/// valid refresh token.
		/// </para>
		/// <para>
		/// After getting logged off (which occurs when the refresh token got invalid), setting the
		/// <see cref="WebPortalClientFlags.Cloud" /> flag will result in an
		/// <see cref="InvalidOperationException" />.
		/// </para>
		/// </summary>
		/// <value> <c>true</c> if you should enforce valid refresh token for cloud connection mode; otherwise, <c>false</c>. </value>
		public bool EnforceValidRefreshTokenForCloudConnectionMode { get; set; }

		/// <summary>   Gets or sets the initial due time in seconds for session timer. </summary>
		public int SessionTimerInitialDueTime { get; set; }

		/// <summary>   Gets or sets the default due time in seconds for session timer. </summary>
		public int SessionTimerDefaultDueTime { get; set; }

		/// <summary>
		/// <para> Gets or sets the due time of the <see cref="SessionTimer"/> after <see cref="IAccount.LoginState"/> changed. </para>
		/// <para> This value has to be in seconds and greater or equal to zero. </para>
		/// </summary>
		public int SessionTimerDueTimeAfterAccountLoginStateChanged { get; set; }

		/// <summary>
		/// <para> Gets or sets a value indicating whether the <see cref="SessionTimer"/> should refresh <see cref="IAccount"/>s with the <see cref="AccountLoginState.Passive"/>. </para>
		/// <para> The default value is <c>false</c>. </para>
		/// </summary>
		public bool SessionTimerRefreshesPassiveAccounts { get; set; }

		/// <summary>
		/// Gets or sets the login query parameters. Optional. Only parameters which are supported by
		/// Auth0 and also by the login form are used.
		/// </summary>
		/// <value> The login query parameters. </value>
		public IReadOnlyDictionary<string, string> LoginQueryParameters { get; set; }

		/// <summary>   Gets or sets the browser configuration. </summary>
		public BrowserConfig BrowserConfig { get; set; }

		/// <summary>
		/// Gets or sets the configuration used for web portal api client. Options are read-only after
		/// the <see cref="WebPortalClient" /> has be initialized.
		/// </summary>
		/// <value> The web portal client configuration. </value>
		public WebPortalApiClientConfig WebPortalApiClientConfig { get; set; }

		/// <summary>   Gets or sets the key provider. </summary>
		public IKeyProvider KeyProvider { get; set; }

		/// <summary>
		/// <para> Verifies that (most of) the configuration properties are not null or empty. </para>
		/// <para> If everything is set, fills in default values for missing properties. </para>
		/// </summary>
		/// <exception cref="WebPortalClientConfigurationException"> Thrown when <see cref="WebPortalClientConfigurationException" />.</exception>
		public void Validate()
		{
			// Checks run in a fixed order and stop at the first failure, so the exception names
			// only one missing setting even when several are unset.
			if (WebPortalBaseUri == null)
			{
				throw new WebPortalClientConfigurationException($"{nameof(WebPortalBaseUri)} cannot be empty or null.", null);
			}

			// Whitespace-only values fail here as well as null or empty ones.
			if (string.IsNullOrWhiteSpace(ClientId))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ClientId)} cannot be empty or null.", null);
			}


			if (string.IsNullOrWhiteSpace(ClientVersion))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ClientVersion)} cannot be empty or null.", null);
			}

			if (string.IsNullOrWhiteSpace(DataStorePath))
			{
				throw new WebPortalClientConfigurationException($"{nameof(DataStorePath)} cannot be empty or null.", null);
			}

			if (string.IsNullOrWhiteSpace(ApplicationTitle))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationTitle)} cannot be empty or null.", null);
			}

			if (string.IsNullOrWhiteSpace(ApplicationProductName))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationProductName)} cannot be empty or null.", null);
			}

			if (string.IsNullOrWhiteSpace(ApplicationVersion))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationVersion)} cannot be empty or null.", null);
			}

			// Only null or empty fails from here on; a value of spaces alone passes, unlike the
			// IsNullOrWhiteSpace checks above.
			if (string.IsNullOrEmpty(VendorProductName))
			{
				throw new WebPortalClientConfigurationException($"{nameof(VendorProductName)} cannot be empty or null.", null);
			}

			// Zero is allowed; only negative day counts are rejected.
			if (SuggestLoginAfterNumberOfDays < 0)
			{
				throw new WebPortalClientConfigurationException($"{nameof(SuggestLoginAfterNumberOfDays)} must be greater or equal to zero.", null);
			}

			// These object checks must pass before the nested Validate calls at the end, which
			// would otherwise be made on null.
			if (BrowserConfig == null)
			{
				throw new WebPortalClientConfigurationException($"{nameof(BrowserConfig)} cannot be null.", null);
			}

			if (WebPortalApiClientConfig == null)
			{
				throw new WebPortalClientConfigurationException($"{nameof(WebPortalApiClientConfig)} cannot be null.", null);
			}

			if (KeyProvider == null)
			{
				throw new WebPortalClientConfigurationException($"{nameof(KeyProvider)} cannot be null.", null);
			}

			// The three session timer values are in seconds; zero passes, negatives throw.
			if (SessionTimerInitialDueTime < 0)
			{
				throw new WebPortalClientConfigurationException($"{nameof(SessionTimerInitialDueTime)} cannot be less than zero seconds.", null);
			}

			if (SessionTimerDefaultDueTime < 0)
			{
				throw new WebPortalClientConfigurationException($"{nameof(SessionTimerDefaultDueTime)} cannot be less than zero seconds.", null);
			}

			if (SessionTimerDueTimeAfterAccountLoginStateChanged < 0)
			{
				throw new WebPortalClientConfigurationException($"{nameof(SessionTimerDueTimeAfterAccountLoginStateChanged)} cannot be less than zero seconds.", null);
			}

			// The settings provider name and both user settings paths are required; nothing here
			// fills a default for them.
			if (string.IsNullOrEmpty(ApplicationSettingsProviderName))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationSettingsProviderName)} cannot be empty or null.", null);
			}

			if (string.IsNullOrEmpty(ApplicationUserSettingsFilePath))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationUserSettingsFilePath)} cannot be empty or null.", null);
			}

			if (string.IsNullOrEmpty(ApplicationUserSettingsDirectory))
			{
				throw new WebPortalClientConfigurationException($"{nameof(ApplicationUserSettingsDirectory)} cannot be empty or null.", null);
			}

			// A missing dictionary is replaced with an empty one, so code reading
			// LoginQueryParameters after Validate never sees null. This is the only default
			// Validate fills in, and it happens only after every required check has passed.
			if (LoginQueryParameters == null)
			{
				LoginQueryParameters = new Dictionary<string, string>();
			}

			// Propagate to configuration objects
			BrowserConfig.Validate();
			// Nested configs are validated last, so their own exceptions surface only after every
			// top-level setting has passed.
			WebPortalApiClientConfig.Validate();
		}

		/// <summary>
		/// Gets the default storage directory, by calling
		/// <see cref="Environment.GetFolderPath(System.Environment.SpecialFolder)" />
		/// with<see cref="System.Environment.SpecialFolder.ApplicationData" />
		/// call the result 'A'. The returning path is 'A/welnodor/my.welnodor', with a suffix
		/// depending on the <paramref name="environment" />.
		/// </summary>
		/// <param name="environment"> The environment to use to compute the path. </param>
		/// <returns>   The default storage path. </returns>
		public static string GetDefaultStoragePath(WebPortalEnvironment environment) => environment switch
		{
			WebPortalEnvironment.Staging => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-STG"),
			WebPortalEnvironment.Development => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-DEV"),
			WebPortalEnvironment.Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-LOCAL"),
			_ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor"),
		};

		/// <summary>   Gets the web portal address. </summary>
		/// <param name="environment">  The environment to use for computing the address.. </param>
		/// <returns>   A <see cref="Uri"/> pointing to the web portal. </returns>
		public static Uri GetWebPortalBaseUrl(WebPortalEnvironment environment) => environment switch
		{
			WebPortalEnvironment.Staging => new Uri("https://my-staging.webportal.example"),
			WebPortalEnvironment.Development => new Uri("https://my-dev.webportal.example"),
			WebPortalEnvironment.Local => new Uri("http://localhost:3000"),
			_ => new Uri("https://my.webportal.example"),
		};

		/// <summary>
		/// Gets the string identifying this web portal applicaction/client
		/// </summary>
		/// <param name="environment">The environment it should belong to</param>
		/// <returns>The web portal application id</returns>
		public static string GetWebPortalApplicationId(WebPortalEnvironment environment) => environment switch
		{
			WebPortalEnvironment.Staging => "<STAGING_APPLICATION_ID>",
			WebPortalEnvironment.Development => "dentalcad",
			WebPortalEnvironment.Local => "dentalcad",
			_ => "<PRODUCTION_APPLICATION_ID>",
		};
	}
}
