// Stand-in for the Android API (Android.Webkit.WebViewClient), not Android: asked by WebView.Navigate whether it
// takes a URL over.
using System;

namespace Android.Webkit
{
    public class WebViewClient : Java.Lang.Object
    {
        /// <summary>
        /// The form used before API 24. False lets the WebView load the URL.
        /// </summary>
        [Obsolete("deprecated")]
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return false;
        }

        /// <summary>
        /// The form used from API 24 on. By default it asks the string form.
        /// </summary>
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return ShouldOverrideUrlLoading(view, request.Url.ToString());
        }
    }
}
