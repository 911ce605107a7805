// Stand-in for the Android API (Android.OS.Build), not Android: the device description. This "device" runs
// Android 10 (API 29), so runtime permissions and LocationManager.IsLocationEnabled apply; the names say unknown.
namespace Android.OS
{
    public static class Build
    {
        public const string Unknown = "unknown";

        public static string Manufacturer => Unknown;
        public static string Model => Unknown;
        public static string Product => Unknown;
        public static string Brand => Unknown;
        public static string Id => Unknown;

        public static class VERSION
        {
            public static string Release => "10";
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }
}
