/*
 * Holds the diagnostic details reported for one device in the air network: its identity, labels,
 * hop layer, daughter count, repeater role and failure flag.
 */
using ZalviRen.nLight.Ids;


namespace ZalviRen.nLight.SensorNet.Devices
{
    public class AirRepeaterDiagnostics
    {
        public DeviceId DeviceId { get; set; }
        public string DeviceLabel { get; set; }
        public string GroupLabel { get; set; }
        public int HopLayer { get; set; }
        public int DaughterCount { get; set; }
        public bool IsRepeater { get; set; }
        public bool Failed { get; set; }


    }
}
