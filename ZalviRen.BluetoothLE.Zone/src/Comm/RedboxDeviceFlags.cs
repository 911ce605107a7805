using System;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Device flags of a Redbox scan response. In the legacy layout they are the 16-bit field in
    /// bytes 7 (high) and 8 (low); from format 6 on, the low byte is built from the functional flags
    /// and the high byte from the operational flags (see <see cref="RedboxZoneData"/>).
    /// Several names stand for one flag because the app's versions named them differently.
    /// </summary>
    [Flags]
    public enum RedboxDeviceFlags : ushort
    {
        None = 0x0000,

        /// <summary>
        /// The device is checking in for a firmware update.
        /// </summary>
        OtaCheckin = 0x0001,

        /// <summary>
        /// The device is distributing a firmware file.
        /// </summary>
        OtaFileDistribution = 0x0002,

        /// <summary>
        /// The device is verifying a firmware file.
        /// </summary>
        OtaVerification = 0x0004,

        /// <summary>
        /// The last firmware update completed and the device booted.
        /// </summary>
        OtaCompletedSuccessful = 0x0008,
        SliteUpgradeFailure = OtaCompletedSuccessful,

        /// <summary>
        /// The last firmware update failed to install.
        /// </summary>
        OtaCompletedFailed = 0x0010,
        FirmwareOtaError = OtaCompletedFailed,

        /// <summary>
        /// The device runs the third hardware/firmware design.
        /// </summary>
        IsRmodit3 = 0x0020,
        NewFirmwareDesign = IsRmodit3,

        /// <summary>
        /// The device is line powered.
        /// </summary>
        IsLinePowered = 0x0100,
        LinePowered = IsLinePowered,
        DeviceLinePowered = IsLinePowered,
        LinePoweredVersion = IsLinePowered,
        Presence = IsLinePowered,
        HasHour2Sensor = IsLinePowered,
        MasterNode = IsLinePowered,

        /// <summary>
        /// The device is the master (coordinator) of its group.
        /// </summary>
        IsGroupMaster = 0x0200,
        GroupMaster = IsGroupMaster,
        GroupMasterDevice = IsGroupMaster,
        Coordinator = IsGroupMaster,
        Coordinates = IsGroupMaster,
        WasAccessPointOriginal = IsGroupMaster,

        /// <summary>
        /// The device monitors its group.
        /// </summary>
        IsGroupMonitor = 0x0400,

        /// <summary>
        /// The device is in maintenance mode.
        /// </summary>
        MaintenanceMode = 0x0800,

        /// <summary>
        /// The device supports the larger MTU of BLE 4.2 phones.
        /// </summary>
        iOS = 0x1000,

        /// <summary>
        /// Emergency lighting is bypassed, or the device is not an emergency device.
        /// </summary>
        EmergencyLightingBypassedOrNonEmergency = 0x2000,

        /// <summary>
        /// Several groups were detected, or the device is idle.
        /// </summary>
        MultipleGroupsDetectedOrIdle1 = 0x4000,

        /// <summary>
        /// The device has acknowledged the current network (NXT compatible).
        /// </summary>
        NxtCompatible = 0x8000
    }
}
