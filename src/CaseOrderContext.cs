namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Model for input params to create a case and a case order
    /// </summary>
    /// <remarks>
    /// <paramref name="CaseOrderBehavior"/>
    /// Behavior to be exercised when creating or abandoning a case or a case order
    /// </remarks>
    public class CaseOrderContext
    {
        /// <summary>
        /// Behavior to be exercised when creating or abandoning a case or a case order
        /// </summary>
        public CaseOrderBehavior? CaseOrderBehavior { get; set; }
    }
}
