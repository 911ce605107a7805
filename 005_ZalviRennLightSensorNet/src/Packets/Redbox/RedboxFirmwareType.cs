namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// The image byte of a file upload (<see cref="RedboxUploadFilePayload"/>).
    /// </summary>
    public enum RedboxFirmwareType : byte
    {
        BlueGiga = 0,
        AppMain = 1,
        AppSensormatics = 2,
        AppSensormaticsGateway = 3,
        AppGateway = 4,
        NetBle = 5,
        MaxzonControl = 6,
        Setup = 7,
        MGFirmware = 8,
        FGFirmware = 9,
        BGFirmware = 10,
        BG21Firmware = 11,
        MGMP3Firmware = 12,
        STM32L07ExtFirmware = 13,
        InternalApplication = 14,
        ExternalApplication = 15,
        ExternalApplication1 = 16,
        ExternalApplication2 = 17,
        InternalBle = 18,
        ExternalBle = 19,
        Res7OtaAppImage = 20,
        Res7OtaBleImage = 21,
        Res7Recyd = 22,
        Res7Rev3OtaFwApp = 23,
        Res7Rev3OtaFwBle = 24,
        Res7Rev3OtaFwMaxzonm5 = 25,
        Res7Rev3OtaFwStm32L07 = 26,
    }
}
