namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    /// <summary>
    /// The extended subject of an <see cref="EnOceanPacket"/>. A request without data reads the
    /// element, one with data writes it.
    /// </summary>
    public enum EnOceanSubject : byte
    {
        RoomParameters = 0x00,
        ConfiguredBindings = 0x01,
        ClearConfiguredBindings = 0x02,
        ReadRecentEnOceanEvents = 0x03,
    }
}
