// Stand-in for the Android API (Android.Content.PM.PackageManager), not Android: knows the device's features
// (Bluetooth and Bluetooth LE) and the application's own package, read from AndroidManifest.xml beside the program
// (package, android:versionName, android:versionCode), else named after the entry assembly, version "1.0", code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureBluetooth = "android.hardware.bluetooth";
        public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";

        private static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";

        private readonly HashSet<string> _features = new HashSet<string> { FeatureBluetooth, FeatureBluetoothLe };

        public PackageManager()
        {
            OwnPackage = ReadManifest(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
        }

        internal PackageInfo OwnPackage { get; }

        public bool HasSystemFeature(string name)
        {
            return _features.Contains(name);
        }

        /// <summary>
        /// Only the application's own package is installed here; any other name throws NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != OwnPackage.PackageName)
            {
                throw new NameNotFoundException(packageName);
            }
            return OwnPackage;
        }

        private static PackageInfo ReadManifest(string path)
        {
            var info = new PackageInfo
            {
                PackageName = (Assembly.GetEntryAssembly()?.GetName().Name ?? "app").ToLowerInvariant(),
                VersionName = "1.0",
                VersionCode = 1
            };

            if (File.Exists(path))
            {
                var manifest = XDocument.Load(path).Root;
                info.PackageName = (string)manifest.Attribute("package") ?? info.PackageName;
                info.VersionName = (string)manifest.Attribute(AndroidNamespace + "versionName") ?? info.VersionName;
                info.VersionCode = (int?)manifest.Attribute(AndroidNamespace + "versionCode") ?? info.VersionCode;
            }

            return info;
        }

        public class NameNotFoundException : global::Android.Util.AndroidException
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}
