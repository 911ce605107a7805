// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncContext of the
// mobile-apps client library (not served by NuGet for net10.0).
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// Keeps the queue of local changes made to offline tables and pushes it to the service.
    /// </summary>
    public interface IMobileServiceSyncContext
    {
        /// <summary>
        /// Number of local changes not yet pushed.
        /// </summary>
        long PendingOperations { get; }

        /// <summary>
        /// Opens the local store and reloads the queue of changes kept in it. Offline tables can be
        /// used only after this.
        /// </summary>
        Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler);

        /// <summary>
        /// Sends the queued changes to the service in the order they were made.
        /// </summary>
        Task PushAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
