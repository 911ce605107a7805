/*
 * Lists the status identifier codes with explicit values that run without gaps from 0x00 to 0x45,
 * all small enough for one byte. Two members are aliases that reuse existing numbers, so the enum
 * has more names than values.
 */
namespace ZalviRen.nLight.SensorNet.Status
{
    /// <summary>
    /// Status identifiers
    /// </summary>
    public enum StatusIdentifier
    {
        Bridge = 0x00,
        System = 0x01,
        Output = 0x02,
        Occupancy = 0x03,
        Daylight = 0x04,
        Switch = 0x05,
        Temperature = 0x06,
        LightLevel = 0x07,
        NonInhibit = 0x08,
        OccupancyTracking = 0x09,
        InputLevel = 0x0A,
        SensorViewInfo = 0x0B,
        Voltage = 0x0C,
        IO = 0x0D,
        Scene = 0x0E,
        Port = 0x0F,
        Pole = 0x10,
        DualDimLevel = 0x11,
        PortErrors = 0x12,
        VirtualWallPod = 0x13,
        WifiRssi = 0x14,
        LouverCommand = 0x15,
        LouverState = 0x16,
        FootCandleInfo = 0x17,
        PowerSense = 0x18,
        HomeDepot = 0x19,
        HomeDepotSender = 0x1A,
        /// <summary>
        /// DrataVia and DrataViaSender add no numbers of their own: they are 0x19 and 0x1A, the
        /// values of HomeDepot and HomeDepotSender. Parsing either name gives the same value, and
        /// .NET does not define which name ToString returns for 0x19 or 0x1A.
        /// </summary>
        DrataVia = HomeDepot,
        DrataViaSender = HomeDepotSender,
        VoltageData = 0x1B,
        PsenseBits = 0x1C,
        DimOutputInfo = 0x1D,
        DimOutputInfoPcd = 0x1E,
        LedcodeDebug = 0x1F,
        LedcodeStatus = 0x20,
        LedcodeData = 0x21,
        BTStatus = 0x22,
        VLPStatus = 0x23,
        BTErrorCount = 0x24,
        AirCoverData = 0x25,
        ColorTemperaturStatus = 0x26,
        RelayConfig = 0x27,
        FPCUnit = 0x28,
        PanelMaster = 0x29,
        ColorAccentStatus = 0x2A,
        GrayScaleStatus = 0x2B,
        RubiksContrastExert = 0x2C,
        RubiksContrastLevel = 0x2D,
        AltLedcodeStatus = 0x2E,
        DeviceCount = 0x2F,
        OutputNoLocal = 0x30,
        OccupancyNoLocal = 0x31,
        DaylightNoLocal = 0x32,
        OccupancyTrackingNoLocal = 0x33,
        PirMaxId = 0x34,
        OccupancyDaylightSensor = 0x35,
        BatteryLevel = 0x36,
        DiscoveryStatus = 0x37,
        RepeaterStatus = 0x38,
        ArpAddressingDebug = 0x39,
        PowerSenseRational = 0x3A,
        PhaseCutDimmingFault = 0x3B,
        RgbColor = 0x3C,
        OccupancyNoTimer = 0x3D,
        OccupancySensor = 0x3E,
        OccupancyTrackingNoTimer = 0x3F,
        BinaryInput = 0x40,
        CustomStatus1 = 0x41,
        ExternalSensorOnline = 0x42,
        InputVoltage = 0x43,
        PhotocellInstallationStatus = 0x44,
        /// <summary>
        /// VertexOnline, 0x45, is the highest value. Every value is written out, so members can be
        /// reordered without changing any number, and a new member needs a number that is not yet
        /// taken, such as 0x46.
        /// </summary>
        VertexOnline = 0x45,
    };
}
