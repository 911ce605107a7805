namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// The single byte of <see cref="NetworkModePayload"/>.
    /// </summary>
    public enum RedboxNetworkMode : byte
    {
        Normal = 0,
        Redbox = 1,
        Client = 2,
        Standard = 3,
        Configuration = 4,
        Operational = 5,
        AccessPoint = 6,
        AccessPointRepeater = 7,
    }
}
