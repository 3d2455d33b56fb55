/*
 * Legal document links. The first two links are marked Obsolete, while separate
 * terms-and-conditions and privacy-notice links exist for photo, video and crown generation.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public interface ILegalDocumentLinks
    {
        [Obsolete]
        Uri TruSmilePhoto { get; }
        [Obsolete]
        Uri TruSmileVideo { get; }
        Uri TruSmilePhotoTermsAndConditions { get; }
        Uri TruSmilePhotoPrivacyNotice { get; }
        Uri TruSmileVideoTermsAndConditions { get; }
        Uri TruSmileVideoPrivacyNotice { get; }
        Uri CrownGenerationTermsAndConditions { get; }
        Uri CrownGenerationPrivacyNotice { get; }
    }
}
