// Stand-in for the Android API (Android.Content.PM.PackageInfo), not Android: an installed package's name and
// version.
namespace Android.Content.PM
{
    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }

        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }
}
