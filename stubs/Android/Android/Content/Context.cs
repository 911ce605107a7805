// Stand-in for the Android API (Android.Content.Context), not Android: the application's environment on Linux.
// Its folders lie under a temporary data folder, Bluetooth LE is present, and every permission is granted unless
// the host lists it in DeniedPermissions.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Bluetooth;
using Android.Content.PM;
using Android.Locations;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";

        private readonly string _dataDirectory;
        private readonly PackageManager _packageManager;
        private readonly ContentResolver _contentResolver;
        private readonly HashSet<string> _deniedPermissions;

        /// <summary>
        /// Host side: a context whose folders lie under <paramref name="dataDirectory"/>; by default under
        /// the temporary folder, in android-stand-in/&lt;package name&gt;.
        /// </summary>
        public Context(string dataDirectory = null)
        {
            _packageManager = new PackageManager();
            _contentResolver = new ContentResolver();
            _deniedPermissions = new HashSet<string>();
            _dataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "android-stand-in", _packageManager.OwnPackage.PackageName);
            Directory.CreateDirectory(_dataDirectory);
        }

        /// <summary>
        /// A context of the same application as <paramref name="baseContext"/>: same folders, package and
        /// permissions.
        /// </summary>
        protected Context(Context baseContext)
        {
            _dataDirectory = baseContext._dataDirectory;
            _packageManager = baseContext._packageManager;
            _contentResolver = baseContext._contentResolver;
            _deniedPermissions = baseContext._deniedPermissions;
        }

        /// <summary>
        /// Host side: permissions the user denies (names as in Manifest.Permission); any other is granted.
        /// </summary>
        public ISet<string> DeniedPermissions
        {
            get { return _deniedPermissions; }
        }

        /// <summary>
        /// The application's own data folder.
        /// </summary>
        public Java.IO.File DataDir
        {
            get { return new Java.IO.File(CreatedFolder(_dataDirectory)); }
        }

        internal string ExternalStoragePath
        {
            get { return CreatedFolder(Path.Combine(_dataDirectory, "external")); }
        }

        public PackageManager PackageManager
        {
            get { return _packageManager; }
        }

        public string PackageName
        {
            get { return _packageManager.OwnPackage.PackageName; }
        }

        public ContentResolver ContentResolver
        {
            get { return _contentResolver; }
        }

        /// <summary>
        /// The application's folder on shared storage (Android/data/&lt;package&gt;/files), or its
        /// <paramref name="type"/> subfolder; created when missing.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var folder = Path.Combine(ExternalStoragePath, "Android", "data", PackageName, "files");
            if (type != null)
            {
                folder = Path.Combine(folder, type);
            }
            return new Java.IO.File(CreatedFolder(folder));
        }

        /// <summary>
        /// The Bluetooth manager for BluetoothService, the location manager for LocationService, else null.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case BluetoothService:
                    return BluetoothManager.Instance;
                case LocationService:
                    return LocationManager.Instance;
                default:
                    return null;
            }
        }

        public Permission CheckSelfPermission(string permission)
        {
            return _deniedPermissions.Contains(permission) ? Permission.Denied : Permission.Granted;
        }

        /// <summary>
        /// No other application runs here, so the intent is only written to the console error stream.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            Console.Error.WriteLine($"[Context] StartActivity {intent}");
        }

        private static string CreatedFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
