namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// The extended subject of an <see cref="AirEcyPacket"/>, the byte after C9. A group label
    /// reply begins C9 04, so GetGroupLabel is 0x04; the set/get pairs run in order from 0x01.
    /// </summary>
    public enum AirEcySubject : byte
    {
        SetSiteId = 0x01,
        GetSiteId = 0x02,
        SetGroupLabel = 0x03,
        GetGroupLabel = 0x04,
        GetDeviceCrc = 0x05,
        GetGroupCrc = 0x06,
        SetBatteryDeviceUserLabel = 0x07,
        GetBatteryDeviceUserLabel = 0x08,
        SetBatteryDeviceFwBlFwNumbers = 0x09,
        GetBatteryDeviceFwBlFwNumbers = 0x0A,
        SetBatteryDeviceFirmwareVersion = 0x0B,
        SetBatteryDeviceProductDateCodes = 0x0C,
        GetBatteryDeviceProductDateCodes = 0x0D,
        SetBatteryDeviceCapabilities = 0x0E,
        GetBatteryDeviceCapabilities = 0x0F,
        SetBatteryDeviceDefaultSettings = 0x10,
        GetBatteryDeviceDefaultSettings = 0x11,
        SetBatteryDeviceMasterSettings = 0x12,
        GetBatteryDeviceMasterSettings = 0x13,
        SetBatteryDeviceGlobalSettings = 0x14,
        GetBatteryDeviceGlobalSettings = 0x15,
        ClearBatteryDeviceData = 0x16,
        GroupDecommission = 0x17,
    }
}
