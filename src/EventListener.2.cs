using System;
using System.IO;
using System.Threading;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models.Events;

namespace Welnodor.WebPortalClient
{    
    /// <summary>
    /// Listens OS level events to determine whether database events arrived (without polling).
    /// </summary>
    /// <remarks>
    /// Since the file system is shared among the connected parts, this is a platform independent
    /// (at least for .NET Core) way to faciliate event based communication across process boundaries.
    /// </remarks>
    internal sealed class EventListener : IEventVisitor<EventEntity, int>, IDisposable
    {
        /// <summary>
        /// Events written by this same client are skipped so it does not react to its own changes.
        /// </summary>
        private readonly long _clientId;
        private long _lastReadEventId;
        private readonly EventLogRepository _eventLogRepository;
        private readonly AccountRepository _accountRepository;
        private readonly FileSystemWatcher _fileWatcher;
        private readonly Timer _timer;
        private readonly ILogger _logger;
        /// <summary>
        /// Held by a running tick and by Dispose, so the store is not read once the client goes on
        /// to close it.
        /// </summary>
        private readonly object _tickGate = new object();
        private bool? _disposedOrDisposing;
        
        public EventListener(long clientId, string dataStorePath, IRepositoryProvider repositoryProvider, ILogger logger)
        {
            var dataStoreFile = new FileInfo(dataStorePath);
            
            _logger = logger;
            _clientId = clientId;
            _eventLogRepository = repositoryProvider.EventLogRepository;
            _accountRepository = repositoryProvider.AccountRepository;
            // Starts at the current newest event, so events written before construction are never
            // raised.
            _lastReadEventId = _eventLogRepository.GetCurrentEventId();
            // The timer is only started when the database file changes.
            _timer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
            // The watcher filters on the store file name in its directory, so the path must
            // include a directory part.
            _fileWatcher = new FileSystemWatcher(dataStoreFile.DirectoryName!, dataStoreFile.Name)
            {
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.LastWrite
            };
            _fileWatcher.Changed += OnDatabaseFileChanged;
        }
        
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        public event EventHandler<AccountAddedEventArgs> AccountAdded;

        public event EventHandler<AccountRemovedEventArgs> AccountRemoved;
        
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;
        
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;
        
        public void Dispose()
        {
            // Ensure the simplest disposal case takes no time.
            if (_disposedOrDisposing.HasValue)
            {
                return;
            }

            // Set before disposing the watcher so that late change notifications and ticks return
            // at once.
            lock (_tickGate)
                _disposedOrDisposing = false;
            
            // FileWatcher are fully disposed and not re-usable.
            _fileWatcher.Dispose();
            _timer.Dispose();
            _disposedOrDisposing = true;
        }
        
        private void ProcessLatestEvents()
        {
            foreach (var entry in _eventLogRepository.GetUnreadEvents(_lastReadEventId))
            {
                // Only events from other clients advance the read position; own events are re-read
                // on the next pass.
                if (entry.Event.ClientId != _clientId)
                {
                    // Max keeps the position from going backwards if entries arrive out of order.
                    _lastReadEventId = Math.Max(_lastReadEventId, entry.LocalId);
                    // An exception on the timer thread would end the process, so it is logged and
                    // the later events are still dispatched.
                    try
                    {
                        entry.Accept(this);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to dispatch event {entry.LocalId}. ({ex.GetType().Name})");
                    }
                }
            }
        }

        private void OnTimerTick(object state)
        {
            // Runs on a thread-pool thread, so the account events are raised off the UI thread. A
            // tick queued before Dispose may still fire after it: it reads nothing then.
            lock (_tickGate)
            {
                if (!_disposedOrDisposing.HasValue)
                    ProcessLatestEvents();
            }
        }

        private void OnDatabaseFileChanged(object sender, FileSystemEventArgs e)
        {
            if (_disposedOrDisposing.HasValue)
            {
                return;
            }
            // There might be multiple events, including event types not for this client
            // (relevant when one user logs in/out in multiple clients of the same user).
            // Since this could cause exception ("attempt to read from disposed object") here, we set
            // a flag to signify when disposal is going on.
            // Also, debounce, we don't know when the last event arrives.
            _timer.Change(500, Timeout.Infinite);
        }

        private Models.Account GetAccount(long userAccountId)
        {
            // The second argument is passed through unchanged for every account lookup here.
            return _accountRepository.Get(userAccountId, true);
        }
        
        #region IEventVisitor<EventEntity, int> implementation
        
        int IEventVisitor<EventEntity, int>.Visit(ActiveAccountChangedEvent e, EventEntity state)
        {
            // Nullable ids become null accounts, matching the nullable properties of the event
            // data.
            var oldAccount = e.OldActiveUserAccountId != null ? GetAccount(e.OldActiveUserAccountId.Value) : null;
            var newAccount = e.NewActiveUserAccountId != null ? GetAccount(e.NewActiveUserAccountId.Value) : null;
            ActiveAccountChanged?.Invoke(this, new ActiveAccountChangedEventArgs(oldAccount, newAccount));
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountAddedEvent e, EventEntity state)
        {
            AccountAdded?.Invoke(this, new AccountAddedEventArgs(e.ClientId, GetAccount(e.UserAccountId)));
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountRemovedEvent e, EventEntity state)
        {
            AccountRemoved?.Invoke(this, new AccountRemovedEventArgs(e.ClientId, e.UserAccountId, e.UserId, e.IdentityProvider, e.HasRealIdentity));
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountLoggedInEvent e, EventEntity state)
        {
            AccountLoggedIn?.Invoke(this, new AccountLoggedInEventArgs(e.ClientId, e.UserAccountId, e.UserId, e.IdentityProvider, e.SessionUuid, e.HasRealIdentity));
            return 0;
        }

        int IEventVisitor<EventEntity, int>.Visit(AccountLoggedOutEvent e, EventEntity state)
        {
            // Warning: Since this event is persisted, it may have been derived from a different trigger.
            // We cannot distinguish the origin since the event was persisted in the database.
            AccountLoggedOut?.Invoke(this, new AccountLoggedOutEventArgs(e.ClientId, e.UserAccountId, e.UserId, e.IdentityProvider, e.SessionUuid ?? "", e.HasRealIdentity, e.WasActiveAccount, LogoutTrigger.UserLogoutFromExternalApp));
            return 0;
        }
        
        /// <summary>
        /// Unknown event kinds are ignored so that newer event types do not break older clients.
        /// </summary>
        int IEventVisitor<EventEntity, int>.Visit(UnknownEvent e, EventEntity state) => 0;

        #endregion
    }
}
