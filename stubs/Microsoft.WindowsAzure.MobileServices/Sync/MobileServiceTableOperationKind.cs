// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServiceTableOperationKind of the
// mobile-apps client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// What a queued local change does to its row.
    /// </summary>
    public enum MobileServiceTableOperationKind
    {
        Insert,
        Update,
        Delete
    }
}
