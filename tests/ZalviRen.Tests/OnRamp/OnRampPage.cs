using System.Collections.Concurrent;
using Android.Webkit;
using ZalviRen.OnRamp.Application.Android;

namespace ZalviRen.Tests.OnRamp
{
    /// <summary>
    /// The page of the OnRamp program as it starts on a phone: the real MainActivity on the Android stand-in, whose
    /// web view hands the page's requests to the program and keeps each script the program runs.
    /// </summary>
    public class OnRampPage
    {
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();

        public OnRampPage()
        {
            var activity = new MainActivity();
            activity.PerformCreate(null);
            WebView = activity.FindViewById<WebView>(Resource.Id.webView);
            WebView.JavascriptHost = script =>
            {
                if (script.StartsWith("comm.flush("))
                {
                    return _requests.TryDequeue(out var requests) ? requests : "[]";
                }
                Received.Enqueue(script);
                return null;
            };
        }

        public WebView WebView { get; }

        /// <summary>
        /// The scripts the program has run on the page.
        /// </summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// What the page's comm.flush returns next, then the hybrid navigation that has the program fetch it.
        /// </summary>
        public void Sends(string requests)
        {
            _requests.Enqueue(requests);
            WebView.Navigate("hybrid:1");
        }
    }
}
