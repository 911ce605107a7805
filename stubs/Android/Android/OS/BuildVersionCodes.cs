// Stand-in for the Android API (Android.OS.BuildVersionCodes), not Android: API levels.
namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        P = 28,
        Q = 29
    }
}
