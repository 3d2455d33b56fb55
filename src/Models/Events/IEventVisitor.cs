/*
 * Visitor over the event classes, with one Visit overload per kind, including UnknownEvent. TState
 * is contravariant and TResult is covariant, so a visitor that accepts a base state type or
 * returns a derived result type can be used where a more specific visitor type is expected.
 */
namespace Welnodor.WebPortalClient.Models.Events
{
    internal interface IEventVisitor<in TState, out TResult>
    {
        TResult Visit(ActiveAccountChangedEvent e, TState state);
        TResult Visit(AccountAddedEvent e, TState state);
        TResult Visit(AccountRemovedEvent e, TState state);
        TResult Visit(AccountLoggedInEvent e, TState state);
        TResult Visit(AccountLoggedOutEvent e, TState state);
        TResult Visit(SoftwareLicenseTokenCreatedEvent e, TState state);
        TResult Visit(SoftwareLicenseTokenDownloadedEvent e, TState state);
        TResult Visit(SoftwareLicenseTokenRefreshedEvent e, TState state);
        TResult Visit(SoftwareLicenseTokenUpgradedEvent e, TState state);
        TResult Visit(SoftwareLicenseCheckRequiredEvent e, TState state);
        TResult Visit(ActiveSoftwareLicenseKeyChangedEvent e, TState state);
        TResult Visit(UnknownEvent e, TState state);
    }
}
