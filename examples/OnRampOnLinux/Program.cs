// The host's part of the OnRamp program on Linux, and no more: it creates the real MainActivity on the Android
// stand-in, runs its OnCreate (which builds App as on a phone) and plays the web page. Each line on standard input
// is what the page's comm.flush returns (a JSON array of [controller, action, {parameters}] requests); the page
// then navigates to hybrid:<n>. Each comm.receive(route, value) the program sends the page is written as one line
// on standard output; everything else goes to standard error. Optional argument: the folder for the application's
// data (default: under the temporary folder).
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Android.OS;
using Android.Webkit;
using ZalviRen.OnRamp.Application.Android;

namespace OnRampOnLinux
{
    public static class Program
    {
        /// <summary>
        /// After the input ends, the program exits once nothing has been sent to the page for this long.
        /// </summary>
        private const int QuietMilliseconds = 1500;

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static TextWriter _output;
        private static long _lastActivity;
        private static string _pendingRequests;

        public static int Main(string[] args)
        {
            _output = Console.Out;
            Console.SetOut(Console.Error);

            Android.App.Application.Context = new Android.Content.Context(args.Length > 0 ? args[0] : null);
            Examples.Phone.GiveHome(Android.App.Application.Context.DataDir.AbsolutePath);
            Examples.Phone.LogToStandardError();
            var activity = new MainActivity();
            activity.PerformCreate(null);

            var webView = activity.FindViewById<WebView>(Resource.Id.webView);
            if (webView.Url == null)
            {
                Console.Error.WriteLine("The program did not load its page.");
                return 1;
            }
            webView.JavascriptHost = Page;
            Console.Error.WriteLine($"[OnRampOnLinux] page {webView.Url} loaded; type one JSON array of requests per line");

            var serial = 0;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                if (!IsJsonArray(line))
                {
                    Console.Error.WriteLine("Not a JSON array of [controller, action, {parameters}]: " + line);
                    continue;
                }

                Volatile.Write(ref _pendingRequests, line);
                Interlocked.Exchange(ref _lastActivity, _clock.ElapsedMilliseconds);
                webView.Navigate("hybrid:" + (++serial));
            }

            // Answers still on their way are written until the program has been quiet for a while.
            do
            {
                Looper.MainLooper.WaitForIdle();
                Thread.Sleep(100);
            }
            while (_clock.ElapsedMilliseconds - Interlocked.Read(ref _lastActivity) < QuietMilliseconds);
            return 0;
        }

        /// <summary>
        /// The page: comm.flush hands over the requests of the last input line (once); comm.receive is written out.
        /// </summary>
        private static string Page(string script)
        {
            if (script.StartsWith("comm.flush(", StringComparison.Ordinal))
            {
                return Interlocked.Exchange(ref _pendingRequests, null) ?? "[]";
            }

            if (script.StartsWith("comm.receive(", StringComparison.Ordinal))
            {
                lock (_output)
                {
                    _output.WriteLine(script);
                    _output.Flush();
                }
                Interlocked.Exchange(ref _lastActivity, _clock.ElapsedMilliseconds);
                return null;
            }

            Console.Error.WriteLine("[page] no answer for " + script);
            return null;
        }

        private static bool IsJsonArray(string line)
        {
            try
            {
                return JsonNode.Parse(line) is JsonArray;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
