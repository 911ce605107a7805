namespace ZalviRen.nLight.SensorNet.Packets.IndoorPositioning
{
    /// <summary>
    /// The extended subject of an <see cref="IndoorPositioningPacket"/> (base subject 0xC8).
    /// </summary>
    public enum IndoorPositioningSubject : byte
    {
        SetVlcCode = 0x00,
        GetVlcCode = 0x01,
        SetIpsMode = 0x02,
    }
}
