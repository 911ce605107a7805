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
        TenSecondTimeout = 0x20,
        AllowRepeat = 0x40,
        UniqueResponse = 0x80,
        AcceptAckAsFinalResponse = 0x100,
        KeepOpenOnAddressNack = 0x200,
        ScanCompletedForJotAddition = 0x400,
        WaitForValidPacket = 0x800,
        AttemptOnce = 0x1000,

        /// <summary>
        /// Names other versions use: not waiting for (or reading) the reply, and the default
        /// five-second reply timeout.
        /// </summary>
        IgnoreResponse = DontWaitForResponse,
        DontReadResponse = DontWaitForResponse,
        DefaultPacketTimeout = FiveSecondTimeout
    }
}
