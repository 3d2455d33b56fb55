/*
 * Describes a request to refresh a session: the session id, an optional request timeout, an
 * optional desired validity time for the authentication token, and a force flag. Equality and
 * hashing use the type id, session id, desired token time and force flag but not the request
 * timeout, so two commands that differ only in timeout compare equal.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands;

public class RefreshSessionCommand : Command<RefreshSessionResult>, IEquatable<RefreshSessionCommand>
{
    public RefreshSessionCommand(long sessionId, TimeSpan? requestTimeout,
                                 TimeSpan? desiredValidTimeOfAuthenticatonToken = null,
                                 bool forceRefresh = false) : base(CommandTypeId.RefreshSession)
    {
        SessionId = sessionId;
        RequestTimeout = requestTimeout;
        DesiredValidTimeOfAuthenticationToken = desiredValidTimeOfAuthenticatonToken;
        ForceRefresh = forceRefresh;
    }

    public long SessionId { get; private set; }
    public TimeSpan? RequestTimeout { get; private set; }
    public TimeSpan? DesiredValidTimeOfAuthenticationToken { get; private set; }
    public bool ForceRefresh { get; private set; }

    public override bool Equals(object? obj)
    {
        return Equals(obj as RefreshSessionCommand);
    }
    public bool Equals(RefreshSessionCommand? other)
    {
        return ReferenceEquals(this, other) ||
               other is not null &&
                TypeId == other.TypeId &&
                SessionId == other.SessionId &&
               DesiredValidTimeOfAuthenticationToken.HasValue == other.DesiredValidTimeOfAuthenticationToken.HasValue &&
               (DesiredValidTimeOfAuthenticationToken.HasValue
                    ? DesiredValidTimeOfAuthenticationToken.Value.Equals(other.DesiredValidTimeOfAuthenticationToken.Value)
                    : true) &&
               ForceRefresh == other.ForceRefresh;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        hash *= 23 + TypeId.GetHashCode();
        hash *= 23 + SessionId.GetHashCode();
        // A null token time skips this step, which keeps the hash in line with Equals treating two
        // nulls as equal; the products can overflow and wrap under default unchecked arithmetic.
        if (DesiredValidTimeOfAuthenticationToken.HasValue)
        {
            hash *= 23 + DesiredValidTimeOfAuthenticationToken.Value.GetHashCode();
        }
        hash *= 23 + ForceRefresh.GetHashCode();
        return hash;
    }
}
