namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// Byte 0 of <see cref="RedboxDeployFilePayload"/>: which radio image is deployed, to the
    /// whole group or to the connected device only.
    /// </summary>
    public enum RedboxFirmwareDeploymentType : byte
    {
        GroupMightyGecko = 0,
        GroupBluetooth = 1,
        LocalMightyGecko = 2,
        LocalBluetooth = 3,
    }
}
