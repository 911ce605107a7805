namespace ZalviRen.nLight.SensorNet.Packets
{
    /// <summary>
    /// The extended subject of a <see cref="TriggerEffectPacket"/>. ReadChunk is 0: its reply
    /// echoes the two address bytes of the request, which reply matching checks for subject 0.
    /// </summary>
    public enum TriggerEffectSubject : byte
    {
        ReadChunk = 0x00,
        WriteChunk = 0x01,
        ReadCountAndCrc = 0x02,
        ClearAllChunks = 0x03,
        WritePresetSceneToken = 0x04,
        ReadPresetSceneToken = 0x05,
        RestorePresetSceneTokens = 0x06,
    }
}
