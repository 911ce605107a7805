namespace ZalviRen.nLight.SensorNet.Scenes
{
    /// <summary>
    /// Byte 0 of a scene line and byte 21 of a scene file header. An empty line is Disabled. A
    /// file of local preset lines is named Local or preset by other versions.
    /// </summary>
    public enum SceneType : byte
    {
        Disabled = 0,
        LocalScene = 1,
        GlobalScene = 2,
        LocalPreset = 3,
        Local = LocalPreset,
        preset = LocalPreset,
        GlobalPreset = 4,
        StoredSeparate = 5,
    }
}
