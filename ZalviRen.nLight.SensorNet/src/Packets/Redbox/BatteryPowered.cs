namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// Byte 20 of a group table device row. 0x01 there marks the terminal row, so battery power
    /// is 0x02.
    /// </summary>
    public enum BatteryPowered : byte
    {
        External = 0x00,
        Battery = 0x02,
    }
}
