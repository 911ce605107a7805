// Part of the stand-in for the settings plug-in (Xam.Plugins.Settings, not served for net10.0): the
// store behind both namespaces' CrossSettings.Current.
using Xamarin.Essentials;

namespace Refractored.Xam.Settings
{
    /// <summary>
    /// Settings kept in one JSON file in the app's folder under the user's local application data
    /// (the store of the Xamarin.Essentials stand-in). Each value remembers its type; reading it as
    /// another type throws InvalidCastException, as the phone's preference store does.
    /// </summary>
    internal class SettingsImplementation : Abstractions.ISettings, Plugin.Settings.Abstractions.ISettings
    {
        public static readonly SettingsImplementation Instance = new SettingsImplementation();

        private readonly LocalValueStore _store = new LocalValueStore("settings.json", false);

        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            return _store.Get(key, defaultValue);
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            return _store.Set(key, value);
        }
    }
}
