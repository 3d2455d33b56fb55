/*
 * Event kinds with explicit values 0 to 11. Unknown is 0, so default(EventType) is Unknown, and
 * each kind has a matching event class among IEventVisitor's overloads.
 */
namespace Welnodor.WebPortalClient.Models.Events
{
    public enum EventType
    {
        Unknown = 0,
        ActiveAccountChanged = 1,
        AccountAdded = 2,
        AccountRemoved = 3,
        AccountLoggedIn = 4,
        AccountLoggedOut = 5,
        SoftwareLicenseTokenCreated = 6,
        SoftwareLicenseTokenDownloaded = 7,
        SoftwareLicenseTokenRefreshed = 8,
        SoftwareLicenseTokenUpgraded = 9,
        SoftwareLicenseCheckRequired = 10,
        ActiveSoftwareLicenseKeyChanged = 11
    }
}
