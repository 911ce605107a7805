/*
 * A data holder whose values, including the minimum and maximum, are all strings that stay null
 * until set; nothing here checks or converts them.
 */
using ZalviRen.BluetoothLE.Zone.Comm;

using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.OnRamp.Application
{
    public class TrimLevelDevices
    {
        public TrimLevelDevices() {

        }

        public string serialID { get; set; }

        public string maxValue { get; set; }

        public string minValue { get; set; }

        public string voltageType { get; set; }

        public string screenID { get; set; }
    }
}
