/*
 * Holds presets and scenes as two strings, both null until assigned.
 */
using ZalviRen.BluetoothLE.Zone.Comm;

using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.OnRamp.Application
{
    public class PresetsModel
    {
        public string Presets { get; set; }

        public string Scenes { get; set; }
    }
}
