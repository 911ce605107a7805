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
        Gfx = 1 << 1
    }
}
