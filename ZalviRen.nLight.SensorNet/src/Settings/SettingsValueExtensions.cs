using System.Linq;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Logging;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Logging helpers for setting values.
    /// </summary>
    public static class SettingsValueExtensions
    {
        private static readonly ILog Logger = LogProvider.GetLogger(typeof(SettingsValueExtensions));

        /// <summary>
        /// Writes the title and then every value of the payload as encoding, pole and raw value
        /// to the debug log, one value a line.
        /// </summary>
        public static void Log(string title, SettingsPayload payload)
        {
            if (payload == null)
            {
                Logger.Debug(title + " (no payload)");
                return;
            }

            var lines = payload.GetValues().Select(v => $"  {v.Encoding} pole {v.PoleNumber}: {v.RawSettingValue}");
            Logger.Debug(title + " " + payload.SettingFormatKey + System.Environment.NewLine + string.Join(System.Environment.NewLine, lines));
        }
    }
}
