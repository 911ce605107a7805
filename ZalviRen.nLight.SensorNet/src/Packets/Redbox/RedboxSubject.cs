namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// The extended subject of a <see cref="RedboxPacket"/>, the byte after C7. The reply
    /// layouts fix ChannelDiscovery (C7 00), RequestCloneStatus (C7 0C), ReadManufacturingBlock
    /// (C7 0F), RequestChannelScanResults (C7 18), WriteGroupTableChunk (C7 22) and
    /// ReadGroupTableChunk (C7 23); a reset is C7 11. The rest fill the free values in order.
    /// </summary>
    public enum RedboxSubject : byte
    {
        ChannelDiscovery = 0x00,
        SetRfChannel = 0x01,
        SetSetting = 0x02,
        GetSetting = 0x03,
        SetAdvRf = 0x04,
        GetAdvRf = 0x05,
        SetnEcydAddress = 0x06,
        WriteRow = 0x07,
        ReadRow = 0x08,
        ClearTable = 0x09,
        CloneGroupTable = 0x0A,
        CheckIntegrity = 0x0B,
        RequestCloneStatus = 0x0C,
        CloneStatus = RequestCloneStatus,
        GetPayloadsCrc = 0x0D,
        AuthenticationRequest = 0x0E,
        ReadManufacturingBlock = 0x0F,
        SetBleAuthenticationKey = 0x10,
        Reset = 0x11,
        SetRfAuthenticationKey = 0x12,
        ReadBleMacAddress = 0x13,
        Ping = 0x14,
        RemotePing = 0x15,
        SetGroupMonitorLegacyOtaMode = 0x16,
        SetOption = 0x17,
        RequestChannelScanResults = 0x18,
        GetOption = 0x19,
        NetworAddDrop = 0x1A,
        DirectNetworkAddDelete = 0x1B,
        ReadNetworkGroupIds = 0x1C,
        ReadNetworkDeviceAddresses = 0x1D,
        NetworkGroupDelete = 0x1E,
        RequestnEcydScanResults = 0x1F,
        SetnEcydLegacyMode = 0x20,
        NetworkMode = 0x21,
        WriteGroupTableChunk = 0x22,
        ReadGroupTableChunk = 0x23,
        Disconnect = 0x24,
        EnterMaintenance = 0x25,
        GetMtuSize = 0x26,
        AccessLevelAuthentication = 0x27,
        InitiateFileUpload = 0x28,
        DeployFile = 0x29,
        WakeupLowPowerDevices = 0x2A,
    }
}
