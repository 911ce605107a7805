// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServicePushCompletionResult of the
// mobile-apps client library (not served by NuGet for net10.0).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// How a push ended and the operations the service refused.
    /// </summary>
    public class MobileServicePushCompletionResult
    {
        public MobileServicePushCompletionResult(IList<MobileServiceTableOperationError> errors, MobileServicePushStatus status)
        {
            Errors = new ReadOnlyCollection<MobileServiceTableOperationError>(errors ?? new List<MobileServiceTableOperationError>());
            Status = status;
        }

        public ReadOnlyCollection<MobileServiceTableOperationError> Errors { get; private set; }

        public MobileServicePushStatus Status { get; private set; }

        public override string ToString()
        {
            return string.Format("Push {0} with {1} error(s)", Status, Errors.Count);
        }
    }
}
