/*
 * Request to refresh a session by id, optionally asking for a minimum lifetime of the
 * authentication token and forcing the refresh. Equality and hashing cover the session id, desired
 * lifetime and force flag, but not the request timeout.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class RefreshSessionCommand : Command<RefreshSessionResult>, IEquatable<RefreshSessionCommand>
    {
        /// <summary>
        /// The last two arguments default to no desired lifetime and no forced refresh.
        /// </summary>
        public RefreshSessionCommand(long sessionId, TimeSpan? requestTimeout, TimeSpan? desiredValidTimeOfAuthenticatonToken = null, bool forceRefresh = false)
            : base(CommandTypeId.RefreshSession)
        {
            SessionId = sessionId;
            RequestTimeout = requestTimeout;
            DesiredValidTimeOfAuthenticationToken = desiredValidTimeOfAuthenticatonToken;
            ForceRefresh = forceRefresh;
        }

        #region Properties

        public long SessionId { get; private set; }

        public TimeSpan? RequestTimeout { get; private set; }

        public TimeSpan? DesiredValidTimeOfAuthenticationToken { get; private set; }

        public bool ForceRefresh { get; private set; }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return Equals(obj as RefreshSessionCommand);
        }

        #endregion

        #region IEquatable<RefreshSessionCommand>

        public bool Equals(RefreshSessionCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            // The nullable lifetimes match when both are unset or both hold equal values; 5
            // minutes against unset is unequal.
            return TypeId == other.TypeId &&
                   SessionId == other.SessionId &&
                   DesiredValidTimeOfAuthenticationToken.HasValue == other.DesiredValidTimeOfAuthenticationToken.HasValue &&
                   (DesiredValidTimeOfAuthenticationToken.HasValue ? DesiredValidTimeOfAuthenticationToken.Value.Equals(other.DesiredValidTimeOfAuthenticationToken.Value) : true) &&
                   ForceRefresh == other.ForceRefresh;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// Starts at 17 and, for each field, multiplies by 23 plus its hash. An unset lifetime
        /// skips its step, which still gives equal commands equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;

                hash *= 23 + TypeId.GetHashCode();
                hash *= 23 + SessionId.GetHashCode();

                if (DesiredValidTimeOfAuthenticationToken.HasValue)
                {
                    hash *= 23 + DesiredValidTimeOfAuthenticationToken.Value.GetHashCode();
                }

                hash *= 23 + ForceRefresh.GetHashCode();

                return hash;
            }
        }

        #endregion
    }
}
