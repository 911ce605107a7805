using System;

namespace ZalviRen.BluetoothLE.Zone.ScanResponse.Enums
{
    /// <summary>
    /// Operational flags byte (byte 7) of a Redbox scan response from format 6 on.
    /// </summary>
    [Flags]
    public enum RedboxDeviceOperationalFlags : byte
    {
        None = 0x00,
        IsLinePowered = 0x01,
        IsGroupMaster = 0x02
    }
}
