/*
 * Adds no members to CaseOrder, so it differs from it only by type.
 */
namespace Welnodor.WebPortalClient.Models
{
    public sealed class OpenCaseOrder : CaseOrder
    {
    }
}
