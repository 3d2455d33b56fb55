/*
 * Turns rows in a shared local event log into .NET events for this process. A file watcher on the
 * data store file arms a one-shot timer. Each timer tick reads the events logged after the last
 * seen id and passes those from other clients to the visitor overloads, which load any needed
 * account or license data and raise the public events. The timer tick and Dispose share a lock and
 * a three-state disposal flag, so no tick reads the store once Dispose has begun. Handlers run on
 * thread pool threads.
 */
#nullable enable
using DentalConfig;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Events;
using System;
using System.IO;
using System.Threading;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Wrapper class that passes events across process boundaries and guarantees (ordered) delivery of events
    /// regardless of whether the sender and the receiver run on the same machine or not. I.e. these events are
    /// everything but synchronous.
    /// </summary>
    internal sealed class EventListener : IEventVisitor<EventEntity, int>, IDisposable
    {
        /// <summary>
        /// Id of this client; logged events carrying the same client id are skipped in
        /// ProcessLatestEvents.
        /// </summary>
        private readonly long _clientId;
        private readonly IWebPortalConfig _config;
        private readonly EventLogRepository _eventLogRepository;
        private readonly AccountRepository _accountRepository;
        private readonly LicenseKeyRepository _licenseKeyRepository;
        /// <summary>
        /// Watches only the data store file, for last-write changes; each change re-arms _timer
        /// instead of reading the store directly.
        /// </summary>
        private readonly FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Created stopped; it only fires once, 500 ms after the latest file change.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Held by a running tick and by Dispose, so the store is not read once the client goes on
        /// to close it.
        /// </summary>
        private readonly object _tickGate = new();

        /// <summary>
        /// Highest local event id already dispatched; GetUnreadEvents receives it as the read
        /// cursor, and it only moves forward.
        /// </summary>
        private long _lastReadEventId;
        /// <summary>
        /// null while live, false while Dispose is running, true once it has finished; every check
        /// treats any non-null value as disposed.
        /// </summary>
        private bool? _disposedOrDisposing;

        public EventListener(long clientId, IWebPortalConfig config, IRepositoryProvider repositoryProvider)
        {
            _clientId = clientId;

            _config = config ?? throw new ArgumentNullException(nameof(config));

            var databaseFileInfo = new FileInfo(_config.DataStorePath);

            _eventLogRepository = repositoryProvider.EventLogRepository;
            _accountRepository = repositoryProvider.AccountRepository;
            _licenseKeyRepository = repositoryProvider.LicenseKeyRepository;

            // Starts the cursor at the id the repository reports as current, so GetUnreadEvents is
            // asked only for events after it.
            _lastReadEventId = _eventLogRepository.GetCurrentEventId();

            // Infinite due time and period: the timer does nothing until OnDatabaseFileChanged
            // arms it.
            _timer = new Timer(OnTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            // The directory comes from the data store path and the filter is the file name, so
            // writes to other files in that directory raise nothing.
            _fileWatcher = new FileSystemWatcher(databaseFileInfo.DirectoryName!, databaseFileInfo.Name!)
            {
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.LastWrite
            };

            _fileWatcher.Changed += OnDatabaseFileChanged;
        }

        public event EventHandler<ActiveAccountChangedEventArgs>? ActiveAccountChanged;
        public event EventHandler<AccountAddedEventArgs>? AccountAdded;
        public event EventHandler<AccountRemovedEventArgs>? AccountRemoved;
        public event EventHandler<AccountLoggedInEventArgs>? AccountLoggedIn;
        public event EventHandler<AccountLoggedOutEventArgs>? AccountLoggedOut;
        public event EventHandler<ActiveSoftwareLicenseKeyChangedEventArgs>? ActiveLicenseKeyChanged;
        public event EventHandler<SoftwareLicenseCheckRequiredEventArgs>? LicenseCheckRequired;
        public event EventHandler<SoftwareLicenseTokenUpdatedEventArgs>? LicenseTokenUpdated;

        public void Dispose()
        {
            // Once the flag is set, later calls return here at once.
            if (_disposedOrDisposing != null)
            {
                return;
            }

            // Taking the lock waits for a running tick to finish; setting the flag inside it makes
            // any later tick skip the store.
            lock (_tickGate)
                _disposedOrDisposing = false;

            _fileWatcher.Dispose();
            _timer.Dispose();

            _disposedOrDisposing = true;
        }

        private void ProcessLatestEvents()
        {
            // Events are dispatched in the order GetUnreadEvents returns them, all on the current
            // timer thread.
            foreach (var e in _eventLogRepository.GetUnreadEvents(_lastReadEventId))
            {
                // Events written by this same client are not raised back to it.
                if (e.Event.ClientId != _clientId)
                {
                    // Math.Max keeps the cursor from moving back: with cursor 10 and events 12
                    // then 11, it ends at 12. The cursor moves before dispatch, so an event whose
                    // handler throws still counts as read.
                    _lastReadEventId = Math.Max(_lastReadEventId, e.LocalId);

                    // Dispatches to the matching Visit overload below. Handlers run on a thread
                    // pool thread from the timer, not on the UI thread. An exception there would
                    // end the process, so it is reported and the later events are still
                    // dispatched.
                    try
                    {
                        e.Accept(this);
                    }
                    catch (Exception ex)
                    {
                        // Only the event id and the exception type name are recorded, not the
                        // message.
                        ErrorReporting.AddSessionEvent($"WebPortalClient.EventListener.ProcessLatestEvents Failed(EventId={e.LocalId}, Error={ex.GetType().Name})");
                    }
                }
            }
        }

        private void OnTimerTick(object state)
        {
            // A tick queued before Dispose may still fire after it: it reads nothing then.
            lock (_tickGate)
            {
                if (_disposedOrDisposing == null)
                    ProcessLatestEvents();
            }
        }

        private void OnDatabaseFileChanged(object sender, FileSystemEventArgs e)
        {
            // Once Dispose has started, file changes no longer arm the timer.
            if (_disposedOrDisposing != null)
            {
                return;
            }

            // Each change restarts the 500 ms wait, so a burst of writes yields one tick: writes
            // at 0, 100 and 300 ms give a single tick near 800 ms.
            _timer.Change(500, Timeout.Infinite);
        }

        private Account? GetAccount(long userAccountId)
        {
            // The result is nullable, so callers get null for any id the repository does not
            // return an account for.
            return _accountRepository.Get(userAccountId, eagerLoading: true);
        }

        int IEventVisitor<EventEntity, int>.Visit(ActiveAccountChangedEvent e, EventEntity state)
        {
            // Either side may be null: an absent id yields a null account with no store lookup.
            var previousAccount = e.OldActiveUserAccountId != null ? GetAccount(e.OldActiveUserAccountId.Value) : null;
            var newAccount = e.NewActiveUserAccountId != null ? GetAccount(e.NewActiveUserAccountId.Value) : null;

            ActiveAccountChanged?.Invoke(this, new ActiveAccountChangedEventArgs(e.ClientId, previousAccount, newAccount));

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountAddedEvent e, EventEntity state)
        {
            // The account is read from the store at dispatch time, so it reflects the store as it
            // is now, not as it was when the event was logged.
            AccountAdded?.Invoke(this, new AccountAddedEventArgs(e.ClientId, GetAccount(e.UserAccountId)!));

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountRemovedEvent e, EventEntity state)
        {
            // Only identifiers carried by the event are passed on, with no store lookup.
            AccountRemoved?.Invoke(this, new AccountRemovedEventArgs(e.ClientId, e.UserAccountId, e.UserId, e.IdentityProvider, e.HasRealIdentity));

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountLoggedInEvent e, EventEntity state)
        {
            // A missing session id or session type is passed as an empty string.
            AccountLoggedIn?.Invoke(this, new AccountLoggedInEventArgs(e.ClientId, e.UserAccountId, e.UserId, e.IdentityProvider, e.SessionUuid ?? "", e.SessionType ?? "", e.HasRealIdentity));

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountLoggedOutEvent e, EventEntity state)
        {
            //
            // Support mixed startup scenarios by inferring correct logout trigger.
            //

            var trigger = e.Trigger == LogoutTrigger.UserLogout
                ? LogoutTrigger.UserLogoutFromExternalApp
                : e.Trigger;

            // Only UserLogout is remapped; every other trigger passes through as logged, and null
            // session fields become empty strings.
            AccountLoggedOut?.Invoke
            (
                this, 
                new AccountLoggedOutEventArgs
                (
                    e.ClientId, 
                    e.UserAccountId, 
                    e.UserId, 
                    e.IdentityProvider, 
                    e.SessionUuid ?? "", 
                    e.SessionType ?? "",
                    e.HasRealIdentity,
                    e.WasActiveAccount,
                    trigger,
                    e.ServerMessage
                )
            );

            return 0;
        }

        /// <summary>
        /// These visits raise nothing; such events are read and counted past like any other.
        /// </summary>
        int IEventVisitor<EventEntity, int>.Visit(SoftwareLicenseTokenCreatedEvent e, EventEntity state)
        {
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(SoftwareLicenseTokenDownloadedEvent e, EventEntity state)
        {
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(SoftwareLicenseTokenUpgradedEvent e, EventEntity state)
        {
            // With the license module off, license events are dropped; the cursor has already
            // moved past them, so they are not raised later if the setting changes.
            if (_config.IsSoftwareLicenseModuleEnabled == false)
            {
                return 0;
            }

            // The token carried in the event is passed on, unlike the refreshed case below.
            LicenseTokenUpdated?.Invoke
            (
                this, 
                new SoftwareLicenseTokenUpdatedEventArgs
                (
                    e.ClientId, 
                    e.UserAccountId, 
                    e.LicenseKey, 
                    e.LicenseToken, 
                    UpdateSoftwareLicenseTokenTrigger.TokenUpgraded
                )
            );

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(SoftwareLicenseTokenRefreshedEvent e, EventEntity state)
        {
            if (_config.IsSoftwareLicenseModuleEnabled == false)
            {
                return 0;
            }

            // The refreshed token comes from the local license key store, not from the event; if
            // the key is unknown or has no token, nothing is raised.
            var currentLicenseKey = _licenseKeyRepository.Get(e.LicenseKey);

            if (currentLicenseKey != null)
            {
                if (currentLicenseKey.HasToken)
                {
                    LicenseTokenUpdated?.Invoke
                    (
                        this,
                        new SoftwareLicenseTokenUpdatedEventArgs
                        (
                            e.ClientId,
                            e.UserAccountId,
                            e.LicenseKey,
                            currentLicenseKey.Token!.Jwt,
                            UpdateSoftwareLicenseTokenTrigger.TokenRefreshed
                        )
                     );
                }
            }

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(SoftwareLicenseCheckRequiredEvent e, EventEntity state)
        {
            if (_config.IsSoftwareLicenseModuleEnabled == false)
            {
                return 0;
            }

            // Every field of the logged event passes through unchanged.
            LicenseCheckRequired?.Invoke
            (
                this, 
                new SoftwareLicenseCheckRequiredEventArgs
                (
                    e.ClientId, 
                    e.UserAccountId, 
                    e.LicenseKey, 
                    e.LicenseToken, 
                    e.HasDynamicLicense,
                    e.ValidationResult,
                    e.TriggeredBy
                )
            );

            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(ActiveSoftwareLicenseKeyChangedEvent e, EventEntity state)
        {
            if (_config.IsSoftwareLicenseModuleEnabled == false)
            {
                return 0;
            }

            ActiveLicenseKeyChanged?.Invoke
            (
                this,
                new ActiveSoftwareLicenseKeyChangedEventArgs
                (
                    e.ClientId, 
                    e.UserAccountId, 
                    e.OldLicenseKeyId, 
                    e.OldLicenseKey, 
                    e.NewLicenseKeyId, 
                    e.NewLicenseKey, 
                    e.NewLicenseToken
                )
            );

            return 0;
        }

        /// <summary>
        /// Events of a type this visitor does not know are read and ignored.
        /// </summary>
        int IEventVisitor<EventEntity, int>.Visit(UnknownEvent e, EventEntity state)
        {
            return 0;
        }
    }
}
