namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// The image byte of a file upload (<see cref="RedboxUploadFilePayload"/>). The firmware
    /// repository names an image by its component (mg: AppMain, fg13: AppSensormaticsGateway, bg:
    /// AppGateway, bg21: NetBle, maxzonm5: MaxzonControl, stm32l07: Setup); the update code and
    /// view models of other versions name the same images *Firmware, InternalApplication/InternalBle
    /// and Res7Rev3OtaFw*, so those names share their values.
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
        MGFirmware = AppMain,
        FGFirmware = AppSensormaticsGateway,
        BGFirmware = AppGateway,
        BG21Firmware = NetBle,
        MGMP3Firmware = MaxzonControl,
        STM32L07ExtFirmware = Setup,
        InternalApplication = AppMain,
        ExternalApplication = 15,
        ExternalApplication1 = 16,
        ExternalApplication2 = 17,
        InternalBle = AppGateway,
        ExternalBle = 19,
        Res7OtaAppImage = 20,
        Res7OtaBleImage = 21,
        Res7Recyd = 22,
        Res7Rev3OtaFwApp = AppMain,
        Res7Rev3OtaFwBle = AppGateway,
        Res7Rev3OtaFwMaxzonm5 = MaxzonControl,
        Res7Rev3OtaFwStm32L07 = Setup,
    }
}
