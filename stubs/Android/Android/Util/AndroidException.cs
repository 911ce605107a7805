// Stand-in for the Android API (Android.Util.AndroidException), not Android: base of the framework's checked
// exceptions (Settings.SettingNotFoundException, PackageManager.NameNotFoundException).
using System;

namespace Android.Util
{
    public class AndroidException : Exception
    {
        public AndroidException(string message) : base(message)
        {
        }
    }
}
