using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Android.OS;
using Android.Webkit;
using ZalviRen.Redbox.Application.Android;

namespace RedboxOnLinux
{
    /// <summary>
    /// Does what Android and the web page do around the Redbox program: gives the Android stand-in
    /// a context, creates MainActivity and runs its OnCreate and OnResume, then plays the page.
    /// Each line on standard input is one flush of the page's requests, a JSON array of
    /// [controller, action, {named parameters}]; each comm.receive(route, value) the program sends
    /// is written as one line on standard output. Everything else goes to standard error.
    /// Optional argument: the folder for the application's data (default: under the temporary
    /// folder).
    /// </summary>
    public static class Program
    {
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan QuietTime = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxLinger = TimeSpan.FromSeconds(20);

        public static int Main(string[] args)
        {
            var output = Console.Out;
            Console.SetOut(Console.Error);

            Android.App.Application.Context = new Android.Content.Context(args.Length > 0 ? args[0] : null);
            Examples.Phone.GiveHome(Android.App.Application.Context.DataDir.AbsolutePath);
            Examples.Phone.LogToStandardError();
            var page = new Page(output);
            WebView.DefaultJavascriptHost = page.Evaluate;

            var activity = new MainActivity();
            activity.PerformCreate(null);
            Examples.Phone.LogToStandardError();
            StandInAccessPoint.PutInRange();
            Looper.MainLooper.WaitForIdle();
            WrcDevicesInRange.Add();
            activity.PerformResume();

            var webView = activity.FindViewById<WebView>(Resource.Id.webView1);
            if (webView.Url == null)
            {
                Console.Error.WriteLine("The program did not load its page.");
                return 1;
            }

            var navigation = 0;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                JsonArray requests;
                try
                {
                    requests = JsonNode.Parse(line) as JsonArray;
                }
                catch (JsonException)
                {
                    requests = null;
                }
                if (requests == null)
                {
                    Console.Error.WriteLine("Not a JSON array of [controller, action, {parameters}]: " + line);
                    continue;
                }

                // The page queues the requests and navigates to hybrid:<n>; the program then flushes them.
                var flushes = page.FlushCount;
                page.Queue(requests);
                webView.Navigate("hybrid:" + navigation++);
                if (!page.WaitForFlush(flushes, FlushTimeout))
                {
                    Console.Error.WriteLine("The program has not flushed the page's requests yet.");
                }
            }

            // Answers still on their way are written until the program has been quiet for a while.
            var end = DateTime.UtcNow + MaxLinger;
            while (DateTime.UtcNow < end && DateTime.UtcNow - page.LastActivity < QuietTime)
            {
                Thread.Sleep(100);
            }

            activity.PerformPause();
            return 0;
        }
    }
}
