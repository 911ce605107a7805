// Stand-in for Plugin.Settings.CrossSettings of the settings plug-in (Xam.Plugins.Settings, not
// served for net10.0), the newer name of Refractored.Xam.Settings.CrossSettings.
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    /// <summary>
    /// The settings of this app; the same settings as Refractored.Xam.Settings.CrossSettings.
    /// </summary>
    public static class CrossSettings
    {
        public static ISettings Current
        {
            get { return Refractored.Xam.Settings.SettingsImplementation.Instance; }
        }
    }
}
