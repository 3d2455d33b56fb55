/*
 * Result that also carries a total credit count as a double.
 */
namespace Welnodor.WebPortalClient.Models
{
    public class TotalCreditsResult: Result
    {
        public double TotalCredits { get; set; }
    }
}
