using System;

namespace ZalviRen.nLight.SensorNet.Status
{
    /// <summary>
    /// Single-bit flags. A combination such as Occupancy | Photocell is 0x06.
    /// </summary>
    [Flags]
    public enum GlobalControlSignalTypes
    {
        SwitchOnOff = 0x0001,
        Occupancy   = 0x0002,
        Photocell   = 0x0004,
        DimUpDown   = 0x0008,
        DimAbsolute = 0x0010,
        /// <summary>
        /// Names of other versions: the switch signal, the photocell signal (which inhibits
        /// daylighting while on) and the dim up/down signal.
        /// </summary>
        Switch = SwitchOnOff,
        InhibitDaylight = Photocell,
        DimUp = DimUpDown
    }
}
