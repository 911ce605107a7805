namespace ZalviRen.nLight.SensorNet.Packets.Gfx
{
    /// <summary>
    /// Byte 1 of a GfxFileOperation block: type 0x03 with virtdev.bin for wall stations,
    /// otherwise 0x02 with scene{n}.bin.
    /// </summary>
    public enum FileType : byte
    {
        Scenes = 0x02,
        Config = 0x03,
    }
}
