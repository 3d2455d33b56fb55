/*
 * Identifies a case by three optional GUIDs and two order-id strings, with value equality over all
 * five. Two instances are equal only when every GUID matches (two nulls count as equal) and both
 * strings match ordinally, so the comparison is case-sensitive.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public sealed class CaseInfo : IEquatable<CaseInfo>
    {
        public Guid? ProjectGuid { get; set; }
        public Guid? DatabaseGuid { get; set; }
        public Guid? PatientGuid { get; set; }
        public string ImportedOrderId { get; set; }
        public string OrderId { get; set; }

        public bool Equals(CaseInfo other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            return ProjectGuid == other.ProjectGuid &&
                   DatabaseGuid == other.DatabaseGuid &&
                   PatientGuid == other.PatientGuid &&
                   string.Equals(ImportedOrderId, other.ImportedOrderId, StringComparison.Ordinal) &&
                   string.Equals(OrderId, other.OrderId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CaseInfo);
        }

        public override int GetHashCode()
        {
            // Combines the same five members that Equals compares, so equal instances always
            // produce the same hash.
            return HashCode.Combine(ProjectGuid, DatabaseGuid, PatientGuid, ImportedOrderId, OrderId);
        }
    }
}
