using System;

namespace ZalviRen.BluetoothLE.Zone.ScanResponse.Enums
{
    /// <summary>
    /// Functional flags byte (byte 6) of a Redbox scan response from format 6 on. The OTA states
    /// are exclusive; <see cref="IsRmodit3"/> may be set with any of them.
    /// </summary>
    [Flags]
    public enum RedboxDeviceFunctionalFlags : byte
    {
        None = 0x00,
        OtaCheckin = 0x01,
        OtaFileDistribution = 0x02,
        OtaVerification = 0x04,
        OtaCompletedSuccessful = 0x08,
        OtaCompletedFailed = 0x10,
        IsRmodit3 = 0x20
    }
}
