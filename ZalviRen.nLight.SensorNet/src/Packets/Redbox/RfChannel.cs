namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// The RF channel byte. Scan results list channels 1 to 12 in order; 0xFF is the invalid
    /// value that channel selection returns when it finds no channel.
    /// </summary>
    public enum RfChannel : byte
    {
        Channel1 = 1,
        Channel2 = 2,
        Channel3 = 3,
        Channel4 = 4,
        Channel5 = 5,
        Channel6 = 6,
        Channel7 = 7,
        Channel8 = 8,
        Channel9 = 9,
        Channel10 = 10,
        Channel11 = 11,
        Channel12 = 12,
        Unknown = 0xFF,
    }
}
