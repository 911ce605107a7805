// Stand-in for the Android API (Android.Webkit.WebView), not Android: no page runs here. The host plays the page:
// JavascriptHost (or DefaultJavascriptHost) answers EvaluateJavascript, and Navigate is the page going to a URL,
// which the WebViewClient may take over. As on Android, its methods must be called on the UI thread.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public class WebView : View
    {
        private readonly WebSettings _settings = new WebSettings();
        private WebViewClient _webViewClient;
        private WebChromeClient _webChromeClient;
        private string _url;

        public WebView(Context context) : base(context)
        {
        }

        /// <summary>
        /// Host side, for every WebView: receives the WebView and the script and returns what Android hands to the
        /// IValueCallback, the JSON of the script's result. Null stands for a script that gives no value ("null").
        /// </summary>
        public static Func<WebView, string, string> DefaultJavascriptHost { get; set; }

        /// <summary>
        /// Host side, for this WebView; used before DefaultJavascriptHost. Receives the script and returns the JSON
        /// of its result.
        /// </summary>
        public Func<string, string> JavascriptHost { get; set; }

        public WebSettings Settings
        {
            get
            {
                CheckThread();
                return _settings;
            }
        }

        /// <summary>
        /// The URL last loaded.
        /// </summary>
        public string Url
        {
            get { return _url; }
        }

        public WebViewClient WebViewClient
        {
            get { return _webViewClient; }
        }

        public WebChromeClient WebChromeClient
        {
            get { return _webChromeClient; }
        }

        public void ClearCache(bool includeDiskFiles)
        {
            CheckThread();
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            CheckThread();
            _webChromeClient = client;
        }

        public void SetWebViewClient(WebViewClient client)
        {
            CheckThread();
            _webViewClient = client;
        }

        public void LoadUrl(string url)
        {
            CheckThread();
            _url = url;
        }

        /// <summary>
        /// Has the host evaluate <paramref name="script"/> as the page would; the result reaches
        /// <paramref name="resultCallback"/> on the UI thread, after the current work there.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            CheckThread();

            var host = JavascriptHost;
            var defaultHost = DefaultJavascriptHost;
            var result = host != null ? host(script) : defaultHost?.Invoke(this, script);

            if (resultCallback != null)
            {
                new Handler(Looper.MainLooper).Post(() => resultCallback.OnReceiveValue(new Java.Lang.String(result ?? "null")));
            }
        }

        /// <summary>
        /// Host side: the page navigates to <paramref name="url"/>. On the UI thread the WebViewClient is asked
        /// whether it takes the URL over (the request form, as on API 24 and later); if not, the URL is loaded.
        /// Returns whether the client took it over.
        /// </summary>
        public bool Navigate(string url)
        {
            return Looper.MainLooper.Run(() =>
            {
                var handled = _webViewClient != null && _webViewClient.ShouldOverrideUrlLoading(this, new WebResourceRequest(global::Android.Net.Uri.Parse(url)));
                if (!handled)
                {
                    LoadUrl(url);
                }
                return handled;
            });
        }

        private static void CheckThread()
        {
            if (!Looper.MainLooper.IsCurrentThread)
            {
                throw new InvalidOperationException("A WebView method was called on thread '" + System.Threading.Thread.CurrentThread.Name + "'. All WebView methods must be called on the UI thread.");
            }
        }

        private sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
        {
            public WebResourceRequest(global::Android.Net.Uri url)
            {
                Url = url;
            }

            public global::Android.Net.Uri Url { get; }
        }
    }
}
