// Stand-in for the Android API (Android.Webkit.WebChromeClient), not Android: the browser-chrome callbacks of a
// WebView (none is overridden by the project).
namespace Android.Webkit
{
    public class WebChromeClient : Java.Lang.Object
    {
    }
}
