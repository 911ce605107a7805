namespace ZalviRen.nLight.SensorNet.Packets
{
    /// <summary>
    /// The subject byte of a SensorNet frame (frame offset 10). The extended-subject families
    /// sit at fixed values: RedboxPackets/RedboxCommand 0xC7, IndoorPositioningCommand 0xC8,
    /// AirEcy/AirEcyCommand 0xC9 (label replies begin C9 xx) and nEcydRepeaterCommand 0xCA.
    /// The other subjects are numbered in order from Invalid = 0x00, the value a link reports
    /// before any subject was seen.
    /// </summary>
    public enum SensorNetSubject : byte
    {
        Invalid = 0x00,
        Ack = 0x01,
        Nack = 0x02,
        GlobalBroadcast = 0x03,

        NetworkQuery = 0x04,
        NetworkQueryResponse = 0x05,
        Discovery = 0x06,
        DiscoveryResponse = 0x07,
        GlobalGetOrWriteSetting = 0x08,
        SingleAdrGetOrWriteResponse = 0x09,
        SearchForChildren = 0x0A,
        ChildFound = 0x0B,
        Link = 0x0C,
        LinkResponse = 0x0D,
        Identify = 0x0E,
        IdentifyResponse = 0x0F,
        ApplyDimming = 0x10,
        Netcat = 0x11,
        SetSensorID = 0x12,
        NetworkWriteResponse = 0x13,
        DefaultSetting = 0x14,
        DefaultSettingResponse = 0x15,

        ReadActiveSettings = 0x16,
        WriteActiveSettings = 0x17,
        ReadDefaultSettings = 0x18,
        WriteDefaultSettings = 0x19,
        ReadMasterSettings = 0x1A,
        WriteMasterSettings = 0x1B,
        ReadGlobalSettings = 0x1C,
        WriteGlobalSettings = 0x1D,
        ReadAirLocalSettings = 0x1E,
        WriteNLightAirLocalSettings = 0x1F,
        WriteSettingsApplyNow = 0x20,
        RevertToDefaults = 0x21,
        RestoreFactoryDefaults = 0x22,

        ReadStatus = 0x23,
        ReadIntrazoneStatus = 0x24,
        ReadIntrazoneStatusReply = 0x25,
        UnitSpecificExert = 0x26,
        ReadDeviceHealth = 0x27,
        ClearDeviceHealth = 0x28,
        ReadDeviceVersion = 0x29,
        ReadVersionsAndHealthMessages = 0x2A,
        FirmwareVersion = 0x2B,
        ReadUserLabelAndFirmwareNumber = 0x2C,
        ReadModelNameAndDateCode = 0x2D,
        WriteLabel = 0x2E,
        WriteProductCodeDateCode = 0x2F,
        WritePinCode = 0x30,
        AuthenticatePinCode = 0x31,
        FlasherCommissioningCurtsy = 0x32,

        ForceReset = 0x33,
        EnterBootloader = 0x34,
        EraseFlashImage = 0x35,
        FastSendAppData = 0x36,
        SlowSendAppData = 0x37,
        DownloadComplete = 0x38,
        BlockRead = 0x39,
        PingExtended = 0x3A,
        ResetMetaData = 0x3B,
        GetMetaData = 0x3C,

        ExecuteScene = 0x3D,
        RecallScene = 0x3E,
        DeleteScene = 0x3F,
        LocalPresetPoll = 0x40,
        LocalPresetRead = 0x41,
        LocalPresetWrite = 0x42,
        PollSceneSettings = 0x43,
        PollLegacySceneSettings = 0x44,

        SensorNetExtendedMessage = 0x45,
        GfxFileOperation = 0x46,
        EnOceanCommand = 0x47,
        TriggerEffectCommand = 0x48,

        /// <summary>
        /// Redbox replies begin C7 followed by the extended subject.
        /// </summary>
        RedboxPackets = 0xC7,
        RedboxCommand = RedboxPackets,
        IndoorPositioningCommand = 0xC8,
        AirEcy = 0xC9,
        AirEcyCommand = AirEcy,
        nEcydRepeaterCommand = 0xCA,
    }
}
