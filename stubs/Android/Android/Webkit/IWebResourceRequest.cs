// Stand-in for the Android API (Android.Webkit.IWebResourceRequest), not Android: a request the page makes.
namespace Android.Webkit
{
    public interface IWebResourceRequest
    {
        global::Android.Net.Uri Url { get; }
    }
}
