// Stand-in for Microsoft.AppCenter.AppCenter of the App Center SDK (not served by NuGet for
// net10.0).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    /// <summary>
    /// Starts the App Center services. A service records nothing until it has been started here;
    /// started services write to the Serilog log instead of sending to the App Center cloud.
    /// </summary>
    public static class AppCenter
    {
        private static readonly HashSet<Type> StartedServices = new HashSet<Type>();

        /// <summary>
        /// Starts the given services (typeof(Analytics), typeof(Crashes)) for the app secret.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            if (string.IsNullOrEmpty(appSecret))
            {
                Serilog.Log.Error("AppCenter: an app secret is required to start services.");
                return;
            }
            lock (StartedServices)
            {
                foreach (var service in services ?? Enumerable.Empty<Type>())
                {
                    StartedServices.Add(service);
                }
            }
        }

        /// <summary>
        /// Whether the service was started by Start.
        /// </summary>
        internal static bool IsStarted(Type service)
        {
            lock (StartedServices)
            {
                return StartedServices.Contains(service);
            }
        }
    }
}
