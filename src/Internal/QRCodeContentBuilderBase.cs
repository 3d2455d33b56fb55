/*
 * Builds the text for a diagnostic QR code as a prefix followed by &key=value fields, with values
 * escaped and blank values dropped. Callers set optional details through chained With methods and
 * then call Build. Build appends environment, error and start diagnostics, executable, login
 * state, product and branch, and last the subclass's own fields, in that fixed order. Content over
 * the length limit is cut back to a whole field where possible. Build returns null when QR codes
 * are disabled or any step throws.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using System;
    using System.Globalization;
    using System.Text;

    using DentalConfig;

    using Welnodor.WebPortalClient;

    internal abstract class QRCodeContentBuilderBase
    {
        private string _executableShort;
        private string _vendorProductName;
        private string _branchName;
        private WebPortalEnvironment? _environment;
        private string _baseUrl;

        /// <summary>
        /// Starts at the shared error reporting limit until WithMaxLetters overrides it.
        /// </summary>
        private int _qrCodeMaxLetters = ErrorReporting.QRCodeMaxLetters;

        /// <summary>
        /// Leading text of the content, placed before every field.
        /// </summary>
        protected abstract string Prefix { get; }

        /// <summary>
        /// Runs last, so subclass fields are the first to be lost when content is truncated.
        /// </summary>
        protected abstract void AppendSpecific(StringBuilder sb);

        public QRCodeContentBuilderBase WithExecutableShort(string executableShort)
        {
            _executableShort = executableShort;
            return this;
        }

        public QRCodeContentBuilderBase WithVendorProductName(string vendorProductName)
        {
            _vendorProductName = vendorProductName;
            return this;
        }

        public QRCodeContentBuilderBase WithBranchName(string branchName)
        {
            _branchName = branchName;
            return this;
        }

        public QRCodeContentBuilderBase WithEnvironment(WebPortalEnvironment environment)
        {
            _environment = environment;
            return this;
        }

        public QRCodeContentBuilderBase WithBaseUrl(System.Uri baseUrl)
        {
            _baseUrl = baseUrl?.ToString();
            return this;
        }

        public QRCodeContentBuilderBase WithMaxLetters(int qrCodeMaxLetters)
        {
            // Clamped to at least 1 so the truncation in Build always has a valid index to search
            // back from.
            _qrCodeMaxLetters = Math.Max(1, qrCodeMaxLetters);
            return this;
        }

        public string Build()
        {
            if (!ErrorReporting.QRCodeEnabled)
            {
                return null;
            }

            try
            {
                var sb = new StringBuilder(Prefix);

                AppendEnvironment(sb);
                AppendCoreDiagnostics(sb);
                AppendExecutable(sb);
                AppendLogin(sb);
                AppendProductAndBranch(sb);
                AppendSpecific(sb);

                var content = sb.ToString();
                // Searches back from the last allowed character for an '&' and cuts just before
                // it, dropping the partial field. Example: with a limit of 10, "P&A=1&BB=22" (11
                // characters) finds '&' at index 5 and becomes "P&A=1". If no '&' lies past index
                // 0, the content is cut to the limit.
                if (content.Length > _qrCodeMaxLetters)
                {
                    var lastSeparatorIndex = content.LastIndexOf('&', _qrCodeMaxLetters - 1);
                    content = lastSeparatorIndex > 0 ? content[..lastSeparatorIndex] : content[.._qrCodeMaxLetters];
                }

                return content;
            }
            catch (Exception exception)
            {
                // The failure is reported with silent set, and the caller gets null, just as when
                // QR codes are disabled.
                ErrorReporting.HandleException(new Exception("BuildQRCodeContentFailed", exception), silent: true);
                return null;
            }
        }

        protected static void AppendField(StringBuilder sb, string key, string value)
        {
            // A blank value adds nothing, not even its key.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Values are escaped so that an '&' or '=' inside them cannot break the field
            // structure.
            sb.Append('&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }

        private void AppendEnvironment(StringBuilder sb)
        {
            if (_environment is not null)
            {
                AppendField(sb, "ENV", _environment.Value.ToString());
            }

            AppendField(sb, "URL", _baseUrl);
        }

        private void AppendCoreDiagnostics(StringBuilder sb)
        {
            var errorReportGuid = ErrorReporting.GetMetaData("ErrorReportGuid");
            AppendField(sb, "ER", errorReportGuid);
            // ERT is the build time and ST the ErrorReporting start time converted to UTC. Both
            // use the invariant culture as year-month-day-hour-minute-second joined by dashes.
            AppendField(sb, "ERT", DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));

            AppendField(sb, "S", ErrorReporting.StartGuid);
            AppendField(sb, "ST", ErrorReporting.StartTime.ToUniversalTime().ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));
        }

        private void AppendExecutable(StringBuilder sb)
        {
            AppendField(sb, "EX", _executableShort);
        }

        private void AppendLogin(StringBuilder sb)
        {
            var loginStatus = ErrorReporting.GetMetaData("WebPortalClient.LoginStatus");
            var userHash = ErrorReporting.GetMetaData("WebPortalClient.LoginUserHash");
            // When no current user hash is recorded, the last known one is used and the status is
            // forced to false.
            if (string.IsNullOrWhiteSpace(userHash))
            {
                userHash = ErrorReporting.GetMetaData("WebPortalClient.LoginUserHashLast");
                if (!string.IsNullOrWhiteSpace(userHash))
                {
                    loginStatus = "false";
                }
            }

            if (!string.IsNullOrWhiteSpace(userHash))
            {
                // The status becomes "1" only for a case-insensitive "true", otherwise "0". Both
                // fields are written only when some user hash exists.
                loginStatus = loginStatus != null && loginStatus.ToLowerInvariant() == "true" ? "1" : "0";
                AppendField(sb, "LH", userHash);
                AppendField(sb, "LS", loginStatus);
            }
        }

        private void AppendProductAndBranch(StringBuilder sb)
        {
            AppendField(sb, "PN", _vendorProductName);
            if (!string.IsNullOrWhiteSpace(_branchName))
            {
                // The branch is left out when the executable name already contains it; the check
                // is case-sensitive.
                if (_executableShort == null || !_executableShort.Contains(_branchName))
                {
                    AppendField(sb, "BR", _branchName);
                }
            }
        }
    }
}
