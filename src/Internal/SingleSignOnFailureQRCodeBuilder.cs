/*
 * Gathers single sign-on failure details through chained setters. The base class then turns them
 * into QR code content under its own prefix, with the four fields added here.
 */
using System;
using System.Text;

namespace Welnodor.WebPortalClient.Internal
{
    internal sealed class SingleSignOnFailureQRCodeBuilder : QRCodeContentBuilderBase
    {
        private readonly SingleSignOnFailureReason _reason;

        private String _sessionId;

        private String _sessionManagerUrl;

        private String _region;

        public SingleSignOnFailureQRCodeBuilder(SingleSignOnFailureReason reason)
        {
            _reason = reason;
        }

        /// <summary>
        /// Each setter returns the builder for chaining. A field that is never set stays null and
        /// is still handed to AppendField.
        /// </summary>
        public SingleSignOnFailureQRCodeBuilder WithSessionId(String sessionId)
        {
            _sessionId = sessionId;
            return this;
        }

        public SingleSignOnFailureQRCodeBuilder WithSessionManagerUrl(String sessionManagerUrl)
        {
            _sessionManagerUrl = sessionManagerUrl;
            return this;
        }

        public SingleSignOnFailureQRCodeBuilder WithRegion(String region)
        {
            _region = region;
            return this;
        }

        protected override String Prefix => "welnodorSingleSignOnError";

        protected override void AppendSpecific(StringBuilder sb)
        {
            // The fields are written in the fixed order SSOF, SID, SMU, RGN. The reason is written
            // through the enum's ToString, which gives its name.
            AppendField(sb, "SSOF", _reason.ToString());
            AppendField(sb, "SID", _sessionId);
            AppendField(sb, "SMU", _sessionManagerUrl);
            AppendField(sb, "RGN", _region);
        }
    }
}
