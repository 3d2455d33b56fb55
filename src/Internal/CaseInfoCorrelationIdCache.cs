/*
 * Maps case info to its latest correlation id in a thread-safe dictionary. A case can be looked up
 * with a fallback or overwritten at any time. Keys are matched through a private comparer that
 * requires the same runtime type before using the case's own equality.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Welnodor.WebPortalClient.Models;

    internal sealed class CaseInfoCorrelationIdCache
    {
        private readonly ConcurrentDictionary<CaseInfo, string> _cache = new ConcurrentDictionary<CaseInfo, string>(CaseInfoEqualityComparer.Default);

        public string GetCorrelationIdOrDefault(CaseInfo caseInfo, string @default = null)
        {
            // A missing key yields the caller's fallback, which is null unless given.
            return _cache.GetValueOrDefault(caseInfo, @default);
        }

        public string AddOrUpdateCorrelationId(CaseInfo caseInfo, string correlationId)
        {
            // Last write wins: a new case is inserted, an existing one has its id replaced, and
            // the stored id is returned either way.
            return _cache.AddOrUpdate(caseInfo, correlationId, (_, _) => correlationId);
        }

        private sealed class CaseInfoEqualityComparer : IEqualityComparer<CaseInfo>
        {
            public static IEqualityComparer<CaseInfo> Default { get; } = new CaseInfoEqualityComparer();

            public bool Equals(CaseInfo x, CaseInfo y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                // An instance of a derived type never matches a base instance, even where their
                // Equals would agree.
                if (x is null || y is null || x.GetType() != y.GetType())
                {
                    return false;
                }

                return x.Equals(y);
            }

            public int GetHashCode([DisallowNull] CaseInfo obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
