using System;

namespace ZalviRen.nLight.SensorNet.Comm
{
    /// <summary>
    /// Each option is a separate bit, so they can be combined; the three timeout bits are also
    /// independent of one another.
    /// </summary>
    [Flags]
    public enum SensorNetRequestOptions
    {
        None = 0,
        DontWaitForResponse = 0x01,
        AllowNack = 0x02,
        AllowMismatchedIds = 0x04,
        FiveSecondTimeout = 0x08,
        SixtySecondTimeout = 0x10,
        TenSecondTimeout = 0x20
    }
}
