/*
 * Gives access to one repository per stored data kind: API resources, clients, sessions, accounts,
 * user details, the event log, license keys and license contexts.
 */
using Welnodor.WebPortalClient.ClientDataStore.Repositories;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal interface IRepositoryProvider
    {
        ApiResourcesRepository ApiResourcesRepository { get; }
        ClientRepository ClientRepository { get; }
        SessionRepository SessionRepository { get; }
        AccountRepository AccountRepository { get; }
        UserDetailsRepository UserDetailsRepository { get; }
        EventLogRepository EventLogRepository { get; }
        LicenseKeyRepository LicenseKeyRepository { get; }
        LicenseContextRepository LicenseContextRepository { get; }
    }
}
