/*
 * Holds the migrator's timing settings; the defaults give six attempts, a 50 ms base backoff
 * capped at 2 seconds, and a 5 second busy timeout.
 */
namespace Welnodor.WebPortalClient.ClientDataStore;

internal class DatabaseMigratorConfiguration
{
    public int BusyTimeoutMs { get; set; } = 5_000;
    public int MaxRetryAttempts { get; set; } = 6;
    public int BaseRetryDelayMs { get; set; } = 50;
    public int MaxRetryDelayMs { get; set; } = 2_000;
}
