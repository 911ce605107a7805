// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncHandler of the
// mobile-apps client library (not served by NuGet for net10.0).
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// Hooks of a push: each queued operation is sent through ExecuteTableOperationAsync, and
    /// OnPushCompleteAsync gets the errors left when the push ends.
    /// </summary>
    public interface IMobileServiceSyncHandler
    {
        /// <summary>
        /// Sends one operation (usually by calling its ExecuteAsync) and returns the server's row,
        /// which replaces the local one; null leaves the local row as it is.
        /// </summary>
        Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation);

        Task OnPushCompleteAsync(MobileServicePushCompletionResult result);
    }
}
