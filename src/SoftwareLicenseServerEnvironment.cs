/*
 * License server environments, numbered 1 to 6 like WebPortalEnvironment.
 */
namespace Welnodor.WebPortalClient
{
    public enum SoftwareLicenseServerEnvironment
    {
        Production = 1,
        Staging = 2,
        StagingPPR = 3,
        QAS = 4,
        Development = 5,
        Local = 6
    }
}
