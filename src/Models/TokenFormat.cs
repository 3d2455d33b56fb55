/*
 * Token formats: UUID, JWT or unknown.
 */
namespace Welnodor.WebPortalClient.Models
{
    public enum TokenFormat
    {
        Uuid,
        Jwt,
        Unknown
    }
}
