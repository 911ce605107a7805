// Stand-in for the Android API (Android.Webkit.WebSettings), not Android: a WebView's settings, kept as set.
namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }

        public bool DomStorageEnabled { get; set; }

        public bool AllowFileAccessFromFileURLs { get; set; }

        public bool LoadWithOverviewMode { get; set; }

        public bool UseWideViewPort { get; set; }

        public CacheModes CacheMode { get; set; } = CacheModes.Default;

        public bool BuiltInZoomControls { get; set; }

        public bool SupportZoom { get; private set; } = true;

        public void SetSupportZoom(bool support)
        {
            SupportZoom = support;
        }
    }
}
