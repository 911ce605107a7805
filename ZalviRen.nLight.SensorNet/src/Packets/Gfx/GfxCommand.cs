namespace ZalviRen.nLight.SensorNet.Packets.Gfx
{
    /// <summary>
    /// Byte 0 of a GfxFileOperation block <c>[command, file type, 12-byte file name]</c>.
    /// </summary>
    public enum GfxCommand : byte
    {
        GetFileExistence = 0x00,
        GetCrc = 0x01,
        FileOpenForRead = 0x02,
        FileSize = 0x03,
        CloseFile = 0x04,
        FileRead = 0x05,
        FileWrite = 0x06,
        CreateFile = 0x07,
        RefershShared = 0x08,
        FileDelete = 0x09,
    }
}
