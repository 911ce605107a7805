// Stand-in for Xamarin.Essentials.SecureStorage (the served package's .NET build only throws
// outside a phone): values are kept in a file in the app's local folder that only the user may
// read, instead of the phone's key store.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Secret strings that persist across runs.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly LocalValueStore Store = new LocalValueStore("securestorage.json", true);

        /// <summary>
        /// The value stored under the key, or null when there is none.
        /// </summary>
        public static Task<string> GetAsync(string key)
        {
            return Task.FromResult(Store.Get<string>(key, null));
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new System.ArgumentNullException(nameof(value));
            }
            Store.Set(key, value);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the key; false when it was not there.
        /// </summary>
        public static bool Remove(string key)
        {
            return Store.Remove(key);
        }
    }
}
