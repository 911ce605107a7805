/*
 * Trim level data for one device, identified by an optional DeviceId, with its max, min, voltage
 * type and phase-cut values all held as nullable strings.
 */
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class TrimLevelDevices
    {
        public DeviceId? serialID { get; set; }
        public string? maxValue { get; set; }
        public string? minValue { get; set; }
        public string? voltageType { get; set; }
        public string? phaseCutValue { get; set; }
    }
}
