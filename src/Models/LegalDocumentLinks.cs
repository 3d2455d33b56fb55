/*
 * Holds links to the terms and privacy documents for each feature. Two older per-feature links
 * remain, marked obsolete. Every link is optional and may be null.
 */
using System;

#pragma warning disable 1591

namespace Welnodor.WebPortalClient.Models
{
    public class LegalDocumentLinks : ILegalDocumentLinks
    {
        [Obsolete] public Uri TruSmilePhoto { get; set; }
        [Obsolete] public Uri TruSmileVideo { get; set; }
        public Uri TruSmilePhotoTermsAndConditions { get; set; }
        public Uri TruSmilePhotoPrivacyNotice { get; set; }
        public Uri TruSmileVideoTermsAndConditions { get; set; }
        public Uri TruSmileVideoPrivacyNotice { get; set; }

        public Uri CrownGenerationTermsAndConditions { get; set; }
        public Uri CrownGenerationPrivacyNotice { get; set; }
    }
}
