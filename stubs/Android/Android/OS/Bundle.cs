// Stand-in for the Android API (Android.OS.Bundle), not Android: the saved state handed to Activity.OnCreate.
namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }
}
