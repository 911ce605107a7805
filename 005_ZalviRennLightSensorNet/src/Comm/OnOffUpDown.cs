namespace ZalviRen.nLight.SensorNet.Comm
{
    /// <summary>
    /// Starts at 1; zero has no name in this enum.
    /// </summary>
    public enum OnOffUpDown
    {
        On = 0x01,
        Off = 0x02,
        Up = 0x03,
        Down = 0x04
    }
}
