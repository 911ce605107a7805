using System;

namespace ZalviRen.nLight.SensorNet.Health
{
    /// <summary>
    /// Bit flags; Standard and Gfx can both be set at once.
    /// </summary>
    [Flags]
    public enum HealthFieldFlags
    {
        None = 0,
        Standard = 1,
        Gfx = 1 << 1,
        /// <summary>
        /// Fields of a production device's report, the standard fields.
        /// </summary>
        Production = Standard,
        /// <summary>
        /// Fields of a pilot device's report (under 2 bytes, so none of the standard fields).
        /// </summary>
        Pilot = 1 << 2
    }
}
