// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.MobileServicePushFailedException of the
// mobile-apps client library (not served by NuGet for net10.0).
using System;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// Thrown when a push was cut short or left errors the sync handler did not resolve.
    /// </summary>
    public class MobileServicePushFailedException : Exception
    {
        public MobileServicePushFailedException(MobileServicePushCompletionResult pushResult, Exception innerException)
            : base("Push operation has failed. See the PushResult for details.", innerException)
        {
            PushResult = pushResult;
        }

        public MobileServicePushCompletionResult PushResult { get; private set; }
    }
}
