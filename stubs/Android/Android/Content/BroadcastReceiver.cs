// Stand-in for the Android API (Android.Content.BroadcastReceiver), not Android: a receiver the host can hand an
// intent by calling OnReceive.
namespace Android.Content
{
    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}
