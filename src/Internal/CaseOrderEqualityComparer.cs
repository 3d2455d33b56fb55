/*
 * Gives case orders value equality. Two orders match when they have the same runtime type and
 * every field agrees, and their product mode dictionaries are compared entry by entry.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Welnodor.WebPortalClient.Models;

    internal sealed class CaseOrderEqualityComparer : IEqualityComparer<CaseOrder>
    {
        public bool Equals(CaseOrder x, CaseOrder y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null || x.GetType() != y.GetType())
            {
                return false;
            }

            return Equals(x.CaseInfo, y.CaseInfo) && x.ProjectName == y.ProjectName && x.DesignGuid.Equals(y.DesignGuid) && x.ScanFilesHash == y.ScanFilesHash && x.DicomDataHash == y.DicomDataHash && x.ProductModeName == y.ProductModeName && IsEqualProductModeData(x.ProductModeData, y.ProductModeData);
        }

        public int GetHashCode([DisallowNull] CaseOrder obj)
        {
            // Only the dictionary's entry count goes into the hash, so equal dictionaries hash
            // alike whatever their order. A null dictionary adds -1, which keeps it apart from an
            // empty one's 0.
            return System.HashCode.Combine(obj.CaseInfo, obj.ProjectName, obj.DesignGuid, obj.ScanFilesHash, obj.DicomDataHash, obj.ProductModeName, obj.ProductModeData?.Count ?? -1);
        }

        private static bool IsEqualProductModeData(IDictionary<string, string> x, IDictionary<string, string> y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // Null never equals a non-null dictionary, even an empty one; differing counts return
            // early.
            if (x is null || y is null || x.Count != y.Count)
            {
                return false;
            }

            foreach (var pair in x)
            {
                // Keys are looked up with y's own comparer and values are compared ordinally, so
                // entry order does not matter.
                if (!y.TryGetValue(pair.Key, out var value) || !string.Equals(pair.Value, value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
