// Stand-in for Refractored.Xam.Settings.Abstractions.ISettings of the settings plug-in
// (Xam.Plugins.Settings, not served for net10.0).
namespace Refractored.Xam.Settings.Abstractions
{
    /// <summary>
    /// Typed app settings that persist across runs.
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// The value saved under the key, or defaultValue when none was saved.
        /// </summary>
        T GetValueOrDefault<T>(string key, T defaultValue = default(T));

        /// <summary>
        /// Saves the value; true when it was new or changed.
        /// </summary>
        bool AddOrUpdateValue<T>(string key, T value);
    }
}
