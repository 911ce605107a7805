/*
 * Launcher activity that sets up and hosts the hybrid app. OnCreate publishes itself through
 * GetInstance and starts crash reporting. It recreates the XML data log and routes Trace output to
 * the event-log listener. It then checks Bluetooth and BLE support, stopping early with an alert
 * if either is missing. Otherwise it configures the WebView, builds App from settings, the BLE
 * adapter and a WebView wrapper, and wires App's events to Insights, the XML log and SendMail.
 * Finally it loads the local index page. HybridWebViewClient sends every navigation from the page
 * to App.ProcessAsync instead of loading it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using ZalviRen.OnRamp.Application.Shared;
using ZalviRen.OnRamp.Application.Shared.Utils;
using ZalviRen.Foundation.Android;
using Android.Bluetooth;
using Refractored.Xam.Settings;
using ZalviRen.OnRamp.Application.Android.Helper;
using System.Diagnostics;
using ZalviRen.Foundation.Android.WebView;
using Xamarin;
using ZalviRen.OnRamp.Application.Exceptions;
using Activity = Android.App.Activity;

namespace ZalviRen.OnRamp.Application.Android
{
    [Activity(Label = "nConfig"
        , Theme = "@android:style/Theme.NoTitleBar"
        , MainLauncher = true
        , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Null until OnCreate reaches the App construction. It stays null if OnCreate returns
        /// early for missing Bluetooth support.
        /// </summary>
        internal App App { get; set; }

        /// <summary>
        /// Property to get acces to activity from click events of navigation buttons
        /// Gives access to MainActivity instance.
        /// </summary>
        internal static MainActivity GetInstance { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Set first so that BlueToothLEReceiver and the web view client can reach this
            // activity. The latest created instance replaces any earlier one.
            GetInstance = this;

            //Bind Xamarin Insights for mobile Crash Exception Handling
            Xamarin.Insights.Initialize("YOUR_INSIGHTS_API_KEY", this);
            // Reports are tied to the anonymous guest identifier, not to a user.
            Xamarin.Insights.Identify(Xamarin.Insights.GuestIdentifier);

            //Exception handle - Unhandled Exceptions
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // Only thrown objects that are Exception instances are reported; anything else is
                // dropped.
                var exceptionObject = e.ExceptionObject as Exception;
                if (exceptionObject != null)
                    Xamarin.Insights.Report(exceptionObject);
            };

            //Create data Log XML
            LogDataXml log = new LogDataXml(GetPath());
            // CreateIfNotExists deletes any existing file first, so every launch starts with empty
            // data sections.
            log.CreateIfNotExists();

            //Trace listner 
            Trace.Listeners.Clear();
            // Clear removes the default listeners, so Trace output now goes only to the console
            // and event-log listener. The WebView listener is added later because it needs App.
            Trace.Listeners.Add(new ApplicationEventListener());

            //Bluetooth status check
            BluetoothAdapter mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            // Both early returns leave App null and add no WebView trace listener. The Bluetooth
            // receiver then ignores every state change.
            if (mBluetoothAdapter == null)
            {
                var alert = new AlertDialog.Builder(this);
                alert.SetTitle("Bluetooth Not Supported");
                alert.SetMessage("This application requires a device that supports Bluetooth. The device you are using does not support Bluetooth.");
                alert.SetNeutralButton("Ok", (senderAlert, EventArgs) => { });
                alert.Show();
                return;
            }
            else if (PackageManager.HasSystemFeature(global::Android.Content.PM.PackageManager.FeatureBluetoothLe) == false)
            {
                var alert = new AlertDialog.Builder(this);
                alert.SetTitle("Bluetooth Low Energy Not Supported");
                alert.SetMessage("This application requires a device that supports Bluetooth Low Energy. The device you are using does not support Bluetooth Low Energy.");
                alert.SetNeutralButton("Ok", (senderAlert, EventArgs) => { });
                alert.Show();
                return;
            }
            else if (mBluetoothAdapter.IsEnabled == false)
            {
                //Enable bluetooth
                var enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                // Setup does not wait for the user's answer. If Bluetooth is turned on, the
                // receiver reports PoweredOn to the adapter.
                StartActivityForResult(enableBtIntent, 15);
            }

            // Created before App exists; it reads App through the activity on each navigation, so
            // it sees the later assignment.
            var webViewClient = new HybridWebViewClient(this);

            SetContentView(Resource.Layout.Main);
            var webView = FindViewById<WebView>(Resource.Id.webView);
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.AllowFileAccessFromFileURLs = true;
            webView.ClearCache(true);
            // The cache is cleared and then disabled, so assets are loaded fresh rather than from
            // a previous run.
            webView.Settings.CacheMode = CacheModes.NoCache;
            webView.Settings.SetSupportZoom(false);
            webView.Settings.BuiltInZoomControls = false;
            webView.SetWebChromeClient(new WebChromeClient());
            webView.SetWebViewClient(webViewClient);
            var applicationInfo = new Foundation.Android.ApplicationInfo();

            App = new App
            {
                Settings = new AppSettings(CrossSettings.Current),
                BleAdapter = new Foundation.Android.BluetoothLE.AndroidBleAdapter(),
                WebView = new Foundation.Android.WebView.AndroidWebView(webView, this),
                ApplicationInfo = applicationInfo
            };

            App.WebViewError += (message, stackTrace) =>
            {
                Insights.Report(new JavascriptException(message, stackTrace), Insights.Severity.Error);
            };

            // The id chooses the XML section through XMLData.GetXMLId, and the values replace that
            // section's text.
            App.LogData += (id, values) =>
            {
                log.LoadData(id, values);
            };

            App.SendMail += () =>
            {
                SendMail();
            };
            //WebView Trace listner used to send Trace.*() test on Webview(javascript) to console else to debug 
            Trace.Listeners.Add(new WebViewTraceListener(App));

            // Loaded last, so the page's first calls find App, its event handlers and both trace
            // listeners in place.
            webView.LoadUrl("file:///android_asset/index.html");
        }

        /// <summary>
        /// Uses external storage when it is mounted, and the Personal folder otherwise. SendMail
        /// calls this again and gets the same folder as OnCreate, provided the mount state has not
        /// changed.
        /// </summary>
        string GetPath()
        {
            var state = global::Android.OS.Environment.ExternalStorageState;
            if (global::Android.OS.Environment.MediaMounted.Equals(state))
                return global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }
        #region email send method
        /// <summary>
        /// Email share
        /// </summary>
        public void SendMail()
        {
            var log = new LogDataXml(GetPath());
            // The returned map must contain the keys Emailto, Subject and Body; they are read
            // below.
            var content = App.GetMailContent(Build.Manufacturer,
                                                Build.Model,
                                                Build.Product,
                                                Build.Brand,
                                                Build.VERSION.Release,
                                                Build.Id);
            var emailIntent = new Intent(Intent.ActionSend);
            emailIntent.PutExtra(Intent.ExtraEmail, new[] { content["Emailto"] });
            emailIntent.PutExtra(Intent.ExtraSubject, content["Subject"]);
            // Without mounted external storage there is nothing to attach, so the XML text goes
            // into the body instead.
            if (!global::Android.OS.Environment.MediaMounted.Equals(global::Android.OS.Environment.ExternalStorageState))
            {
                content["Body"] = content["Body"] + log.GetTextData();
            }
            emailIntent.PutExtra(Intent.ExtraText, content["Body"]);
            emailIntent.SetType("message/rfc822");
            // When storage is mounted and the log exists, it is attached as a file URI instead.
            // When storage is mounted but the file is missing, the mail carries no log at all.
            if (System.IO.File.Exists(log.LogFilePath) && global::Android.OS.Environment.MediaMounted.Equals(global::Android.OS.Environment.ExternalStorageState))
            {
                var logFile = new Java.IO.File(log.LogFilePath);
                // Readable by all apps so the mail app can open the attached file URI.
                logFile.SetReadable(true, false);
                var emailTo = global::Android.Net.Uri.FromFile(logFile);
                emailIntent.PutExtra(Intent.ExtraStream, emailTo);
            }
            try
            {
                // To grant permissions 
                emailIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                emailIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                emailIntent.SetFlags(ActivityFlags.GrantWriteUriPermission);
                emailIntent.SetFlags(ActivityFlags.GrantWriteUriPermission);
                StartActivity(emailIntent);
            }
            catch (Exception)
            {
                AlertDialog.Builder builder;
                builder = new AlertDialog.Builder(this);
                builder.SetTitle("Email send failed");
                builder.SetMessage("Unable to send email.Please check the connection");
                builder.SetNeutralButton("Ok", (senderAlert, EventArgs) => { });
                builder.Show();
            }
        }
        #endregion

        protected override void OnDestroy()
        {
            // The attachments that LogHelper.SendLogFileAttachments copied are deleted when the
            // activity ends, not when its chooser returns: the chooser returns as soon as it hands
            // the mail to the app the user picked, before that app has read them.
            LogHelper.DeleteAttachmentFiles();
            base.OnDestroy();
        }

        #region WebView Related items
        /// <summary>
        /// Hybrid web view client
        /// </summary>
        class HybridWebViewClient : WebViewClient
        {
            /// <summary>
            /// The activity is held so App is read at navigation time rather than copied at
            /// construction.
            /// </summary>
            MainActivity Context { get; set; }
            public HybridWebViewClient(MainActivity context)
            {
                Context = context;
            }

            App App
            {
                get { return Context.App; }
            }

            /// <summary>
            /// To override all the url that are loading from web view 
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // A URL containing openinbrowser anywhere, in any letter case, is handed to an
                // external viewer.
                if (url.IndexOf("openinbrowser", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var uri = global::Android.Net.Uri.Parse(url);
                    var intent = new Intent(Intent.ActionView, uri);
                    view.Context.StartActivity(intent);
                    return true;
                }

                // Every other URL becomes a request to App, and the returned task is not awaited.
                // Returning true in both branches keeps the WebView on the loaded page.
                App.ProcessAsync(url);
                return true;
            }
        }
        #endregion
    }
    /// <summary>
    /// Trace listner used to send Trace.*() test on Webview(javascript) to console else to debug 
    /// </summary>
    public class WebViewTraceListener : TraceListener
    {
        /// <summary>
        /// Each Trace write becomes a debug:log response to the page, and WriteLine adds a newline
        /// before sending.
        /// </summary>
        public App App { get; set; }
        public WebViewTraceListener(App app)
        {
            App = app;
        }
        public override void Write(string message)
        {
            App.Respond("debug:log", message);
        }

        public override void WriteLine(string message)
        {
            Write(message + System.Environment.NewLine);
        }
    }
}
