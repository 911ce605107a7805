// Stand-in for the Android API (Android.Content.ContentResolver), not Android: what Settings.Secure reads through.
namespace Android.Content
{
    public class ContentResolver : Java.Lang.Object
    {
    }
}
