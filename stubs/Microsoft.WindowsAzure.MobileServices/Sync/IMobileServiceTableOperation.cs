// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceTableOperation of the
// mobile-apps client library (not served by NuGet for net10.0).
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// One queued local change, as a push hands it to the sync handler.
    /// </summary>
    public interface IMobileServiceTableOperation
    {
        MobileServiceTableOperationKind Kind { get; }

        /// <summary>
        /// The service table the change goes to.
        /// </summary>
        IMobileServiceTable Table { get; }

        /// <summary>
        /// The row as it is to be sent.
        /// </summary>
        JObject Item { get; set; }

        /// <summary>
        /// Sends the change to the service and returns the row it answered with.
        /// </summary>
        Task<JObject> ExecuteAsync();

        /// <summary>
        /// Stops the push after this operation; the operation stays queued.
        /// </summary>
        void AbortPush();
    }
}
