// Stand-in for the Android API (Android.Provider.Settings), not Android: the system settings, with location
// services on.
using System.Collections.Generic;
using Android.Content;

namespace Android.Provider
{
    public class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

        public class Secure
        {
            public const string LocationMode = "location_mode";

            /// <summary>
            /// 3 is LOCATION_MODE_HIGH_ACCURACY; 0 would be off.
            /// </summary>
            private static readonly Dictionary<string, int> _values = new Dictionary<string, int> { { LocationMode, 3 } };

            public static int GetInt(ContentResolver cr, string name, int def)
            {
                return _values.TryGetValue(name, out var value) ? value : def;
            }
        }

        public class SettingNotFoundException : global::Android.Util.AndroidException
        {
            public SettingNotFoundException(string message) : base(message)
            {
            }
        }
    }
}
