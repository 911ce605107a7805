/*
 * Sends usage events to App Center Analytics and handled errors to App Center Crashes, tagged with
 * where each was raised. The caller-info attributes fill memberName and sourceFilePath, and the
 * helpers turn the source path into a short "File.cs/Member" location and a product name taken
 * from a folder in that path. TrackEvent and TrackWrcEvent both end in TrackCustomEvent, while
 * TrackError wraps its text in an Exception and goes through TrackException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace ZalviRen.Redbox.Application
{
    public static class AppAnalytics
    {
        /// <summary>
        /// Product folder names that ProductFromPath searches in this order; the first one found
        /// wins.
        /// </summary>
        static List<string> ValidProductNames = new List<string>() { "nLightAir", "CLS" };

        /// <summary>
        /// Reduces a source path to its last segment, e.g. "C:\src\App\Foo.cs" gives "Foo.cs"; if
        /// Path.GetFileName throws ArgumentException, it splits on both kinds of separator instead.
        /// </summary>
        static string FilenameFromPath(string path)
        {
            var filename = "?";
            try
            {
                filename = Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                var parts = path.Split('\\', '/');
                if (parts.Length > 0)
                    filename = parts[parts.Length - 1];
            }
            return filename;
        }

        /// <summary>
        /// Needs the product folder between two forward slashes, so ".../nLightAir/Views/Foo.cs"
        /// gives "nLightAir" while a path using only backslashes gives an empty string.
        /// </summary>
        static string ProductFromPath(string path)
        {
            foreach (string validProduct in ValidProductNames)
            {
                if (path.Contains("/" + validProduct + "/"))
                    return validProduct;
            }

            return string.Empty;
        }

        /// <summary>
        /// The Product entry overwrites any Product key the caller put in args, and a null args
        /// dictionary is created only when a product was found. Callers may name the dictionary
        /// properties instead of args.
        /// </summary>
        public static void TrackEvent(Dictionary<string, string> args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", Dictionary<string, string> properties = null)
        {
            args = args ?? properties;
            var product = ProductFromPath(sourceFilePath);

            if (!string.IsNullOrEmpty(product))
            {
                if (args == null)
                    args = new Dictionary<string, string>();
                // When the caller passed a dictionary, this writes into that same dictionary, so
                // the caller sees the Product key afterwards.
                args["Product"] = product;
            }

            // Event names take the form "Foo.cs/OnSave".
            TrackCustomEvent(FilenameFromPath(sourceFilePath) + "/" + memberName, args);
        }

        public static void TrackCustomEvent(string eventName, Dictionary<string, string> args = null)
        {
            Analytics.TrackEvent(eventName, args);
        }

        public static void TrackWrcEvent(Dictionary<string, string> args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "")
        {
            if (args == null)
                args = new Dictionary<string, string>();

            // Unlike TrackEvent, the location goes into a wrcFilename property on the caller's
            // dictionary, and every one of these events shares the same name.
            args["wrcFilename"] = FilenameFromPath(sourceFilePath) + "/" + memberName;
            TrackCustomEvent("JOT event", args);
        }

        /// <summary>
        /// Callers may give the issue as message, and extra properties as additionalProperties; a
        /// category goes out as the Category property.
        /// </summary>
        public static void TrackException(Exception ex, string issue = null, Dictionary<string, string> args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", string message = null, string category = null, Dictionary<string, string> additionalProperties = null)
        {
            issue = issue ?? message;
            args = args ?? additionalProperties;
            var analyticArgs = new Dictionary<string, string>
            {
                {"Where", FilenameFromPath(sourceFilePath) + "/" + memberName },
                {"Product", ProductFromPath(sourceFilePath) },
                {"Issue", issue },
                {"Message", ex.Message }
            };

            // If App.GetInstance, Models or the id is null, this property is left out and the
            // error is still sent.
            try { analyticArgs["UserMobileDeviceId"] = App.GetInstance.Models.CurrentUserMobileDeviceId.ToString(); }
            catch (NullReferenceException) { }

            if (args != null)
            {
                // Add throws ArgumentException when args repeats a key set above, such as Where or
                // Product.
                foreach (var entry in args)
                    analyticArgs.Add(entry.Key, entry.Value);
            }

            // Category is set by indexer after the merge, so it replaces any Category key that
            // came in through args.
            if (category != null)
                analyticArgs["Category"] = category;

            Crashes.TrackError(ex, analyticArgs);
        }

        public static void TrackError(string error, string issue, Dictionary<string, string> args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", Dictionary<string, string> additionalProperties = null)
        {
            // memberName and sourceFilePath are passed on so that Where names the caller of
            // TrackError rather than TrackError itself.
            TrackException(new Exception(error), issue, args ?? additionalProperties, memberName, sourceFilePath);
        }
    }
}
