// Stand-in for Microsoft.AppCenter.Crashes.Crashes of the App Center SDK (not served by NuGet for
// net10.0).
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Handled-error reports. Once AppCenter.Start has started this service, each error is written
    /// to the Serilog log with its properties; before that, errors are dropped as App Center does.
    /// </summary>
    public static class Crashes
    {
        /// <summary>
        /// Asked whether a crash report found at start-up is to be processed.
        /// </summary>
        public static ShouldProcessErrorReportCallback ShouldProcessErrorReport { get; set; }

        /// <summary>
        /// Asked whether crash reports wait for the user's confirmation before they are sent.
        /// </summary>
        public static ShouldAwaitUserConfirmationCallback ShouldAwaitUserConfirmation { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (exception == null || !AppCenter.IsStarted(typeof(Crashes)))
            {
                return;
            }
            Serilog.Log.Error(exception, "AppCenter error report {@Properties}", properties ?? new Dictionary<string, string>());
        }
    }
}
