using Android.Content.PM;
using ZalviRen.Foundation.Application;

namespace ZalviRen.Foundation.Android
{
    /// <summary>
    /// Version and platform of the running Android application, read from its installed package
    /// (the manifest's versionName and versionCode).
    /// </summary>
    public class ApplicationInfo : IApplicationInfo
    {
        /// <summary>
        /// Gets the package's version name, e.g. "2.1.0".
        /// </summary>
        public string ApplicationVersion
        {
            get { return PackageInfo.VersionName; }
        }

        /// <summary>
        /// Gets the package's version code, the build number.
        /// </summary>
        public string ApplicationBuildNumber
        {
            get { return PackageInfo.VersionCode.ToString(); }
        }

        public IApplicationInfoEnum.OsType OsType
        {
            get { return IApplicationInfoEnum.OsType.Android; }
        }

        private static PackageInfo PackageInfo
        {
            get
            {
                // "Application" alone would name the ZalviRen.Foundation.Application namespace.
                var context = global::Android.App.Application.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0);
            }
        }
    }
}
