/*
 * Lists user states. The EnumMember values give each member's lowercase serialized string, and the
 * numeric values run from 0 to 4 in declaration order.
 */
using System.Runtime.Serialization;

namespace Welnodor.WebPortalClient.Api.WebPortal.Models
{
    public enum UserStatus
    {
        [EnumMember(Value = "unconfirmed")]
        Unfonfirmed = 0,
        [EnumMember(Value = "confirmed")]
        Confirmed,
        [EnumMember(Value = "active")]
        Active,
        [EnumMember(Value = "external")]
        External,
        [EnumMember(Value = "empty")]
        Empty
    }
}
