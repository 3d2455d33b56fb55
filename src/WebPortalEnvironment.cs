/*
 * Web portal environments, numbered 1 to 6, so 0 matches no member.
 */
namespace Welnodor.WebPortalClient
{
    public enum WebPortalEnvironment
    {
        Production = 1,
        Staging = 2,
        StagingPPR = 3,
        QAS = 4,
        Development = 5,
        Local = 6
    }
}
