using System;

namespace ZalviRen.nLight.SensorNet.Status
{
    /// <summary>
    /// DisplayAsPole2 is the 0x02 bit and can be combined with Debug.
    /// </summary>
    [Flags]
    public enum StatusFieldFlags
    {
        None = 0,
        Debug = 0x0001,
        DisplayAsPole2 = 0x0002,
        DebugField = Debug,
        /// <summary>
        /// Relay (jumper input) status fields, which are shown as pole 2.
        /// </summary>
        IsRelayStatus = DisplayAsPole2
    }
}
