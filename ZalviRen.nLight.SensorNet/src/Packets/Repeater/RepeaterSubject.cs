namespace ZalviRen.nLight.SensorNet.Packets.Repeater
{
    /// <summary>
    /// The extended subject of a <see cref="RepeaterPacket"/> (base subject 0xCA).
    /// </summary>
    public enum RepeaterSubject : byte
    {
        FindRepeater = 0x00,
        ClairitySetRepeater = 0x01,
        ClairityUnsetRepeater = 0x02,
    }
}
