// Stand-in for Xamarin.Insights, the crash and event reporting library (not served by NuGet).
using System;
using System.Collections.Generic;

namespace Xamarin
{
    /// <summary>
    /// Crash reports and tracked events. Nothing is recorded before Initialize; after it, each
    /// report and event is written to the Serilog log with the identified user, instead of being
    /// sent to the Insights service.
    /// </summary>
    public static class Insights
    {
        /// <summary>
        /// Identifier for a user who is not signed in.
        /// </summary>
        public const string GuestIdentifier = "guest";

        private static readonly object Gate = new object();
        private static bool _initialized;
        private static string _user;

        /// <summary>
        /// How serious a reported exception is.
        /// </summary>
        public enum Severity
        {
            Warning,
            Error,
            Critical
        }

        public static void Initialize(string apiKey, object appContext)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new ArgumentException("An API key is required.", nameof(apiKey));
            }
            lock (Gate)
            {
                _initialized = true;
            }
        }

        public static void Identify(string uid)
        {
            lock (Gate)
            {
                _user = uid;
            }
        }

        public static void Report(Exception exception, Severity warningLevel = Severity.Warning)
        {
            if (exception == null || !IsInitialized)
            {
                return;
            }
            var level = warningLevel == Severity.Warning ? Serilog.Events.LogEventLevel.Warning
                : warningLevel == Severity.Error ? Serilog.Events.LogEventLevel.Error
                : Serilog.Events.LogEventLevel.Fatal;
            Serilog.Log.Write(level, exception, "Insights report ({Severity}) for {User}", warningLevel, User);
        }

        public static void Track(string trackIdentifier, IDictionary<string, string> table = null)
        {
            if (!IsInitialized)
            {
                return;
            }
            Serilog.Log.Information("Insights event {Event} for {User} {@Details}", trackIdentifier, User, table ?? new Dictionary<string, string>());
        }

        private static bool IsInitialized
        {
            get
            {
                lock (Gate)
                {
                    return _initialized;
                }
            }
        }

        private static string User
        {
            get
            {
                lock (Gate)
                {
                    return _user;
                }
            }
        }
    }
}
