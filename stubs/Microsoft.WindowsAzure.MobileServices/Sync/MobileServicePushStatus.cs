// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServicePushStatus of the
// mobile-apps client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// How a push ended.
    /// </summary>
    public enum MobileServicePushStatus
    {
        Complete,
        CancelledByOperation,
        CancelledByNetworkError
    }
}
