namespace Welnodor.WebPortalClient.ViewModel
{
    /// <summary>
    /// The outcomes of the licence key dialog, named in its session events.
    /// </summary>
    internal enum SelectLicenseKey
    {
        LoadDialogCancelled,
        LoadDialogFailedWithException,
        Success,
        Failed,
        ClosedWithoutSelectedLicenseKey,
        Cancelled,
        FailedWithException
    }
}
