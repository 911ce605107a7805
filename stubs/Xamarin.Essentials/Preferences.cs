// Stand-in for Xamarin.Essentials.Preferences (the served package's .NET build only throws outside
// a phone): values are kept in a file in the app's local folder.
namespace Xamarin.Essentials
{
    /// <summary>
    /// Simple typed settings that persist across runs. Reading a key as another type than it was
    /// written with throws InvalidCastException.
    /// </summary>
    public static class Preferences
    {
        private static readonly LocalValueStore Store = new LocalValueStore("preferences.json", false);

        public static string Get(string key, string defaultValue)
        {
            return Store.Get(key, defaultValue);
        }

        public static int Get(string key, int defaultValue)
        {
            return Store.Get(key, defaultValue);
        }

        public static bool Get(string key, bool defaultValue)
        {
            return Store.Get(key, defaultValue);
        }

        /// <summary>
        /// Writes the value; a null string removes the key.
        /// </summary>
        public static void Set(string key, string value)
        {
            if (value == null)
            {
                Store.Remove(key);
                return;
            }
            Store.Set(key, value);
        }

        public static void Set(string key, int value)
        {
            Store.Set(key, value);
        }

        public static void Set(string key, bool value)
        {
            Store.Set(key, value);
        }
    }
}
