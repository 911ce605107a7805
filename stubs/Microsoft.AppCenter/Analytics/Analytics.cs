// Stand-in for Microsoft.AppCenter.Analytics.Analytics of the App Center SDK (not served by NuGet
// for net10.0).
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>
    /// Custom events. Once AppCenter.Start has started this service, each event is written to the
    /// Serilog log with its properties; before that, events are dropped as App Center does.
    /// </summary>
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Analytics)))
            {
                return;
            }
            Serilog.Log.Information("AppCenter event {EventName} {@Properties}", name, properties ?? new Dictionary<string, string>());
        }
    }
}
