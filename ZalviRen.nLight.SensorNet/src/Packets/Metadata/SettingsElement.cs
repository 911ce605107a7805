using ZalviRen.nLight.SensorNet.Packets.AirEcy;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    /// <summary>
    /// The element byte that stands before a stored block (and that the CRCs of those blocks
    /// include). It is the AirEcy subject that returns the block: a group label reply is C9 04
    /// and a device label reply C9 followed by this element.
    /// </summary>
    public enum SettingsElement : byte
    {
        GroupUserLabel = AirEcySubject.GetGroupLabel,
        DeviceUserLabel = AirEcySubject.GetBatteryDeviceUserLabel,
        FirmwareVersions = AirEcySubject.SetBatteryDeviceFirmwareVersion,
        Capabilities = AirEcySubject.GetBatteryDeviceCapabilities,
        AirGlobalSettings = AirEcySubject.GetBatteryDeviceGlobalSettings,
    }
}
