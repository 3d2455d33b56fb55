using Welnodor.WebPortalClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welnodor.WebPortalClient.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents an account.
    /// </summary>
    public class Account : IAccount
    {
        /// <summary>
        /// Legacy sessions are kept apart from the current Session, and their ids are unique within
        /// the list, as AddLegacySession enforces.
        /// </summary>
        private readonly List<Session> _legacySessions;
        private string _userIdHash; // cached


        /// <summary>
        /// Initializes a new instance of the <see cref="Account"/> class.
        /// </summary>
        /// <param name="id">The account identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="identityProvider">The identity provider type.</param>
        /// <param name="hasRealIdentity"><c>true</c> when account is a real identity; otherwise <c>false</c>.</param>
        public Account(long id, string userId, string identityProvider, bool hasRealIdentity)
            : this(userId, identityProvider, hasRealIdentity)
        {
            // The three-argument constructor leaves Id at 0 until it is assigned here or through
            // the setter.
            Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Account"/> class.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="identityProvider">The identity provider type.</param>
        /// <param name="hasRealIdentity"><c>true</c> when account is a real identity; otherwise <c>false</c>.</param>
        public Account(string userId, string identityProvider, bool hasRealIdentity)
        {
            // An empty string is rejected as well as null, and both raise ArgumentNullException.
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException(nameof(userId));
            }

            if (string.IsNullOrEmpty(identityProvider))
            {
                throw new ArgumentNullException(nameof(identityProvider));
            }

            UserId = userId;
            IdentityProvider = identityProvider;
            HasRealIdentity = hasRealIdentity;

            _legacySessions = new List<Session>();
        }


        /// <summary>
        /// Gets the account identifier.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets the user identifier.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// Hash of UserId for use in logging and statistics.
        /// </summary>
        public string UserIdHash
        {
            get
            {
                // The hash is computed on first use. UserId has a private setter and is only
                // assigned in the constructor, so the cached value cannot go stale.
                if (string.IsNullOrEmpty(_userIdHash))
                {
                    _userIdHash = WebPortalStatistics.HashUserIdForStatistics(UserId);
                }
                return _userIdHash;
            }
        }

        /// <summary>
        /// Gets the identity provider type.
        /// </summary>
        public string IdentityProvider { get; private set; }

        /// <summary>
        /// Gets the account session.
        /// </summary>
        public Session Session { get; set; }

        /// <summary>
        /// Gets the account legacy sessions.
        /// </summary>
        public IEnumerable<Session> LegacySessions => _legacySessions;

        /// <summary>
        /// Gets the session UUID or empty string when no session.
        /// </summary>
        public string SessionUuid => HasSession ? Session.SessionUuid : "";

        /// <summary>
        /// Gets the session type or empty string when no session.
        /// </summary>
        public string SessionType => HasSession ? Session.SessionType : "";

        /// <summary>
        /// Gets a value indicating whether the account has a session.
        /// </summary>
        public bool HasSession => Session != null && !string.IsNullOrEmpty(Session.SessionUuid);

        /// <summary>
        /// Gets a value indicating whether the account has legacy sessions.
        /// </summary>
        public bool HasLegacySessions => _legacySessions.Count > 0;

        /// <summary>
        /// Gets a value indicating whether the account has a single sign on session.
        /// </summary>
        public bool HasSingleSignOnSession => Session != null && Session.SessionType == "sso";

        /// <summary>
        /// Gets the account display name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // For example, a full name "A B" with user id "u1" gives "A B (u1)". A missing or
                // empty full name falls back to the bare user id.
                if (HasUserDetails)
                {
                    // generate display name
                    var fullName = Details.GetFullName();
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        return $"{fullName} ({UserId})";
                    }
                }

                // fallback to user identifier
                return UserId;
            }
        }

        /// <summary>
        /// Gets the user details.
        /// </summary>
        public UserDetails Details { get; set; }

        /// <summary>
        /// Gets a value indicating whether the account has user details.
        /// </summary>
        public bool HasUserDetails => Details != null;

        /// <summary>
        /// Gets a value indicating whether the account has real identity.
        /// </summary>
        public bool HasRealIdentity { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the account is active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the last login date/time.
        /// </summary>
        public DateTimeOffset? LastLogin { get; set; }

        /// <summary>
        /// Gets or sets the last login error date/time.
        /// </summary>
        public DateTimeOffset? LastLoginError { get; set; }

        /// <summary>
        /// Gets or sets the last logout date/time.
        /// </summary>
        public DateTimeOffset? LastLogout { get; set; }

        /// <summary>
        /// Gets or sets the last modified date/time.
        /// </summary>
        public DateTimeOffset? LastModified { get; set; }


        /// <summary>
        /// Determines whether the user is logged in.
        /// </summary>
        /// <returns><c>true</c> when the user is logged in; otherwise <c>false</c>.</returns>
        public bool IsLoggedIn()
        {
            // A missing timestamp counts as MinValue and so never wins. The login must be strictly
            // later than both the logout and the last login error. Equal times count as logged
            // out, and a login at 10:00 followed by a login error at 10:05 counts as logged out.
            // The session must also have a UUID, be valid and not be expired.
            var loginTime = LastLogin ?? DateTimeOffset.MinValue;
            var logoutTime = LastLogout ?? DateTimeOffset.MinValue;
            var loginErrorTime = LastLoginError ?? DateTimeOffset.MinValue;
            if (loginTime > logoutTime && loginTime > loginErrorTime && HasSession && this.Session.IsValid() && !this.Session.IsSessionExpired())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a legacy session.
        /// </summary>
        /// <param name="session">The legacy session.</param>
        public void AddLegacySession(Session session)
        {
            // ensure
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Duplicates are detected by session id, not by reference. Adding the same id twice
            // throws.
            if (_legacySessions.Any((i) => i.Id == session.Id))
            {
                throw new InvalidOperationException($"The legacy session already exists (SessionID={session.Id})");
            }

            _legacySessions.Add(session);
        }

        /// <summary>
        /// Removes the session.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        public void RemoveSession(long sessionId)
        {
            // is it our session
            if (Session != null && Session.Id == sessionId)
            {
                // The current session is checked first. If it matches, a legacy session with the
                // same id is left in place. An unknown id is a no-op.
                Session = null;
                return;
            }

            // find legacy session
            var legacySession = _legacySessions.FirstOrDefault((i) => i.Id == sessionId);
            if (legacySession != null)
            {
                _legacySessions.Remove(legacySession);
            }
        }

        /// <summary>
        /// Removes all sessions.
        /// </summary>
        internal void RemoveAllSessions()
        {
            // Both the current session and the legacy list are cleared.
            Session = null;
            _legacySessions.Clear();
        }

        /// <summary>
        /// Determines whether the specified account is for the same user.
        /// </summary>
        /// <param name="acc">The account,</param>
        /// <returns><c>true</c> when the specified account is for the same user; otherwise <c>false</c>.</returns>
        public bool IsSameUser(Account acc)
        {
            // ensure
            if (acc == null)
            {
                return false;
            }

            // check if same object
            if (acc == this)
            {
                return true;
            }

            // NOTE We can't base this on the object hash or reference equality,
            // because Account objects (and the encapsulated Session objects) are
            // cached in different repositories per operation (and destroyed after operation).

            // check if same account
            return Id == acc.Id && UserId == acc.UserId && IdentityProvider == acc.IdentityProvider;
        }
    }
}
