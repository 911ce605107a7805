using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Xunit;
using ZalviRen.Redbox.Application.Android;

namespace ZalviRen.Tests.RedboxAndroid
{
    /// <summary>
    /// The Redbox program's start (MainActivity) on the Android stand-in, with the test playing the
    /// web page.
    /// </summary>
    public class MainActivityTests
    {
        private static MainActivity CreateActivity(params string[] deniedPermissions)
        {
            var context = new Context(Path.Combine(Path.GetTempPath(), "redbox-android-tests", Guid.NewGuid().ToString("N")));
            foreach (var permission in deniedPermissions)
            {
                context.DeniedPermissions.Add(permission);
            }
            global::Android.App.Application.Context = context;
            return new MainActivity();
        }

        [Fact]
        public void OnCreate_LoadsThePage_AndARequestFromThePageIsAnsweredThroughTheWebView()
        {
            var activity = CreateActivity();
            activity.PerformCreate(null);
            Looper.MainLooper.WaitForIdle();

            var webView = activity.FindViewById<WebView>(Resource.Id.webView1);
            Assert.Equal("file:///android_asset/index.html", webView.Url);

            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            webView.JavascriptHost = script =>
            {
                if (script.StartsWith("comm.flush(", StringComparison.Ordinal))
                {
                    return "[[\"WRC.Session\",\"Start\",{}]]";
                }
                if (script.StartsWith("comm.receive(\"wrc.session:", StringComparison.Ordinal))
                {
                    answer.TrySetResult(script);
                }
                return null;
            };

            Assert.True(webView.Navigate("hybrid:1"));

            Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal("comm.receive(\"wrc.session:started\", null)", answer.Task.Result);
        }

        [Fact]
        public void OnCreate_WithLocationDenied_ShowsTheAlertInsteadOfInit_AndOkClosesTheActivity()
        {
            AlertDialog shown = null;
            Action<AlertDialog> onShown = dialog =>
            {
                if (dialog.Title == "BLE Permission Denied")
                {
                    shown = dialog;
                }
            };
            AlertDialog.Shown += onShown;
            try
            {
                var activity = CreateActivity(global::Android.Manifest.Permission.AccessFineLocation);
                activity.PerformCreate(null);
                Looper.MainLooper.WaitForIdle();

                Assert.NotNull(shown);
                Assert.Null(activity.FindViewById<WebView>(Resource.Id.webView1).Url);
                Assert.False(activity.IsFinishing);

                shown.Click(DialogButtonType.Neutral);
                Assert.True(activity.IsFinishing);
            }
            finally
            {
                AlertDialog.Shown -= onShown;
            }
        }

        [Fact]
        public void ErrorsTheWebPageReports_AreTrackedAsErrors_ItsDiagnosticsAreSavedInThePersonalFolder_AndSendLogMailsTheLogs()
        {
            var activity = CreateActivity();
            activity.PerformCreate(null);
            Looper.MainLooper.WaitForIdle();
            var webView = activity.FindViewById<WebView>(Resource.Id.webView1);
            var marker = Guid.NewGuid().ToString("N");
            var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
            requests.Enqueue("[[\"Application\",\"ReportError\",{\"errorMessage\":\"page error " + marker + "\",\"stackTrace\":\"at page\",\"extraData\":{}}]]");
            requests.Enqueue("[[\"Application\",\"SaveDiagnosticsToFile\",{\"frontendMessages\":\"page log " + marker + "\"}]]");
            webView.JavascriptHost = script => script.StartsWith("comm.flush(", StringComparison.Ordinal) && requests.TryDequeue(out var batch) ? batch : "[]";

            Assert.True(webView.Navigate("hybrid:1"));
            Assert.True(webView.Navigate("hybrid:2"));

            var diagnostics = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), $"ApplicationDiagnosticsLog{DateTime.Now:yy-MM-dd}.txt");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The two requests run side by side, so either may end first.
            while (!(File.Exists(diagnostics) && File.ReadAllText(diagnostics).Contains("page log " + marker)))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the diagnostics were not saved");
                System.Threading.Thread.Sleep(100);
            }
            while (!activity.logQueue.Any(line => line.Contains("page error " + marker) && line.Contains("AppCenter error report")))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the page's error was not tracked");
                System.Threading.Thread.Sleep(100);
            }

            // As a phone does, the host gives the program a home with its personal folder, here with one event log.
            var home = System.Environment.GetEnvironmentVariable("HOME");
            var error = Console.Error;
            var started = new StringWriter();
            try
            {
                System.Environment.SetEnvironmentVariable("HOME", Path.Combine(global::Android.App.Application.Context.DataDir.AbsolutePath, "home"));
                var personal = Directory.CreateDirectory(Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), "Documents")).FullName;
                File.WriteAllText(Path.Combine(personal, "ApplicationEventLog" + marker + ".txt"), "event");
                // The stand-in writes each activity it is asked to start on the error stream; the log
                // goes as a content uri, which Android 7 and later let an app share.
                Console.SetError(TextWriter.Synchronized(started));
                requests.Enqueue("[[\"NCONFIG.Devices\",\"SendLog\",{}]]");
                Assert.True(webView.Navigate("hybrid:3"));
                while (!started.ToString().Split('\n').Any(line => line.Contains("StartActivityForResult 22") && line.Contains("content://") && line.Contains("ApplicationEventLog" + marker + ".txt")))
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "the log was not mailed");
                    System.Threading.Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetError(error);
                System.Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    }
}
