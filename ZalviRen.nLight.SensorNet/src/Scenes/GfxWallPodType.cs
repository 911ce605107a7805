namespace ZalviRen.nLight.SensorNet.Scenes
{
    /// <summary>
    /// Byte 1 of a wall pod line of <see cref="GfxWallPodFile"/>; an empty line is None.
    /// </summary>
    public enum GfxWallPodType : byte
    {
        None = 0,
        Unused = 1,
        NoButtons = 2,
        Secure = 3,
        BroadcastOccupancy = 4,
        Relay = 5,
        DimmingPanel = 6,
        TriggerWallPod = 7,
        OccupancyWallPod = 8,
    }
}
