// Stand-in for the Android API (Android.Webkit.IValueCallback), not Android: receives a script's result from
// WebView.EvaluateJavascript.
namespace Android.Webkit
{
    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }
}
