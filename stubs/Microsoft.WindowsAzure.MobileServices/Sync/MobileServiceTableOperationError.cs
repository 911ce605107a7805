// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServiceTableOperationError of the
// mobile-apps client library (not served by NuGet for net10.0).
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// A queued operation the service refused during a push: its status code, the server's row
    /// (Result) and the local row (Item). The sync handler resolves it with one of the three
    /// methods, which marks it Handled.
    /// </summary>
    public class MobileServiceTableOperationError
    {
        private readonly MobileServiceSyncContext _context;
        private readonly MobileServiceTableOperation _operation;

        internal MobileServiceTableOperationError(MobileServiceSyncContext context, MobileServiceTableOperation operation, HttpStatusCode? status, string rawResult, JObject result)
        {
            _context = context;
            _operation = operation;
            Status = status;
            RawResult = rawResult;
            Result = result;
            OperationKind = operation.Kind;
            TableName = operation.TableName;
            Item = (JObject)operation.Item?.DeepClone();
        }

        public HttpStatusCode? Status { get; private set; }

        public MobileServiceTableOperationKind OperationKind { get; private set; }

        public string TableName { get; private set; }

        public JObject Item { get; private set; }

        public string RawResult { get; private set; }

        public JObject Result { get; private set; }

        public bool Handled { get; private set; }

        /// <summary>
        /// Keeps the operation queued with the given row, which also replaces the local row.
        /// </summary>
        public async Task UpdateOperationAsync(JObject item)
        {
            await _context.UpdateOperationAsync(_operation, item).ConfigureAwait(false);
            Handled = true;
        }

        /// <summary>
        /// Drops the operation and keeps the given row locally.
        /// </summary>
        public async Task CancelAndUpdateItemAsync(JObject item)
        {
            await _context.CancelOperationAsync(_operation, item).ConfigureAwait(false);
            Handled = true;
        }

        /// <summary>
        /// Drops the operation and removes the row from the local store.
        /// </summary>
        public async Task CancelAndDiscardItemAsync()
        {
            await _context.CancelOperationAsync(_operation, null).ConfigureAwait(false);
            Handled = true;
        }
    }
}
