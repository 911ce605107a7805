namespace ZalviRen.nLight.SensorNet.Packets.Scenes
{
    /// <summary>
    /// Byte 1 of a <see cref="SceneSelectorPayload"/>: a scene is sent as scene lines closed by
    /// an end-of-scene line.
    /// </summary>
    public enum SceneSelectorSubCommand : byte
    {
        SceneLine = 0x00,
        EndOfScene = 0x01,
    }
}
