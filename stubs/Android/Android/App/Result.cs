// Stand-in for the Android API (Android.App.Result), not Android: an activity's result code.
namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }
}
