// Stand-in for Refractored.Xam.Settings.CrossSettings of the settings plug-in (Xam.Plugins.Settings,
// not served for net10.0).
using Refractored.Xam.Settings.Abstractions;

namespace Refractored.Xam.Settings
{
    /// <summary>
    /// The settings of this app.
    /// </summary>
    public static class CrossSettings
    {
        public static ISettings Current
        {
            get { return SettingsImplementation.Instance; }
        }
    }
}
