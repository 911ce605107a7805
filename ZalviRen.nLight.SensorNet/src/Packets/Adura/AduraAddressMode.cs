namespace ZalviRen.nLight.SensorNet.Packets.Adura
{
    /// <summary>
    /// The value written after the address-mode tag of an Adura command: to the destination
    /// given, to the group filters given, or to every device.
    /// </summary>
    public enum AduraAddressMode : byte
    {
        Unicast = 0x00,
        Group = 0x01,
        Broadcast = 0x02,
    }
}
