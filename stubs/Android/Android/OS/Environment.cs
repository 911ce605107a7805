// Stand-in for the Android API (Android.OS.Environment), not Android: the shared ("external") storage, which is a
// folder under the application context's temporary data folder and always mounted.
namespace Android.OS
{
    public static class Environment
    {
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState => MediaMounted;

        public static Java.IO.File ExternalStorageDirectory
        {
            get { return new Java.IO.File(global::Android.App.Application.Context.ExternalStoragePath); }
        }
    }
}
