namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// The values of a key/value health report. Each member reads its bits from the value of
    /// its <see cref="HealthIdentifier"/> (start byte, start bit and bit length within that
    /// value); most take the whole value. The one-byte multi-packet entry carries the total
    /// segment count in its high nibble and the index of this segment in its low nibble.
    /// </summary>
    public enum HealthType
    {
        [HealthType(HealthIdentifier.DiagFails, "Diag fails", 0, 0, 16)]
        DiagFails = 0,
        [HealthType(HealthIdentifier.FlashRebootCountAll, "Flash reboot count all", 0, 0, 32)]
        FlashRebootCountAll = 1,
        [HealthType(HealthIdentifier.FlashRebootCountHalAssert, "Flash reboot count hal assert", 0, 0, 32)]
        FlashRebootCountHalAssert = 2,
        [HealthType(HealthIdentifier.FlashRebootCountWatchdog, "Flash reboot count watchdog", 0, 0, 32)]
        FlashRebootCountWatchdog = 3,
        [HealthType(HealthIdentifier.FlashRebootCountApp, "Flash reboot count app", 0, 0, 32)]
        FlashRebootCountApp = 4,
        [HealthType(HealthIdentifier.FlashaddrOntime, "Flashaddr ontime", 0, 0, 32)]
        FlashaddrOntime = 5,
        [HealthType(HealthIdentifier.FlashRebootCountRpc, "Flash reboot count rpc", 0, 0, 32)]
        FlashRebootCountRpc = 6,
        [HealthType(HealthIdentifier.FlashRebootCountPowercycle, "Flash reboot count powercycle", 0, 0, 32)]
        FlashRebootCountPowercycle = 7,
        [HealthType(HealthIdentifier.FlashRebootCountOad, "Flash reboot count oad", 0, 0, 32)]
        FlashRebootCountOad = 8,
        [HealthType(HealthIdentifier.EnergyMeterWattHoursCh1, "Energy meter watt hours ch1", 0, 0, 32)]
        EnergyMeterWattHoursCh1 = 9,
        [HealthType(HealthIdentifier.EnergyMeterWattHoursCh2, "Energy meter watt hours ch2", 0, 0, 32)]
        EnergyMeterWattHoursCh2 = 10,
        [HealthType(HealthIdentifier.NetworkParameters, "Network parameters", 0, 0, 16)]
        NetworkParameters = 11,
        [HealthType(HealthIdentifier.OccupancyControlState, "Occupancy control state", 0, 0, 64)]
        OccupancyControlState = 12,
        [HealthType(HealthIdentifier.DaylightingControlState, "Daylighting control state", 0, 0, 64)]
        DaylightingControlState = 13,
        [HealthType(HealthIdentifier.SwitchControlState, "Switch control state", 0, 0, 56)]
        SwitchControlState = 14,
        [HealthType(HealthIdentifier.SafetyMode, "Safety mode", 0, 0, 32)]
        SafetyMode = 15,
        [HealthType(HealthIdentifier.MultiPacketRequest, "Total segmented packet count", 0, 4, 4)]
        TotalSegmentedPacketCount = 16,
        [HealthType(HealthIdentifier.MultiPacketRequest, "Segmented packet index", 0, 0, 4)]
        SegmentedPacketIndex = 17,
        [HealthType(HealthIdentifier.HardwareResetCauseCount, "Hardware reset cause count", 0, 0, 96)]
        HardwareResetCauseCount = 18,
        [HealthType(HealthIdentifier.SoftwareResetCauseCount, "Software reset cause count", 0, 0, 64)]
        SoftwareResetCauseCount = 19,
        [HealthType(HealthIdentifier.ComTaskQueueFull, "Com task queue full", 0, 0, 32)]
        ComTaskQueueFull = 20,
        [HealthType(HealthIdentifier.MulticastTaskQueue, "Multicast task queue", 0, 0, 32)]
        MulticastTaskQueue = 21,
        [HealthType(HealthIdentifier.GMFailureToRelayMulticastCount, "Gm failure to relay multicast count", 0, 0, 32)]
        GMFailureToRelayMulticastCount = 22,
        [HealthType(HealthIdentifier.GMRelayMulticastRetryCount, "Gm relay multicast retry count", 0, 0, 32)]
        GMRelayMulticastRetryCount = 23,
        [HealthType(HealthIdentifier.CCAFailureCount, "Cca failure count", 0, 0, 32)]
        CCAFailureCount = 24,
        [HealthType(HealthIdentifier.LastAssertMessage, "Last assert message", 0, 0, 256)]
        LastAssertMessage = 25,
        [HealthType(HealthIdentifier.DebugData, "Debug data", 0, 0, 256)]
        DebugData = 26,
        [HealthType(HealthIdentifier.TokenWrites, "Token writes", 0, 0, 32)]
        TokenWrites = 27,
        [HealthType(HealthIdentifier.SimEEFlashReformats, "Sim ee flash reformats", 0, 0, 32)]
        SimEEFlashReformats = 28,
        [HealthType(HealthIdentifier.GMReceivedMulticastCount, "Gm received multicast count", 0, 0, 32)]
        GMReceivedMulticastCount = 29,
        [HealthType(HealthIdentifier.GMMissingEventCount, "Gm missing event count", 0, 0, 32)]
        GMMissingEventCount = 30,
        [HealthType(HealthIdentifier.MissingGMCount, "Missing gm count", 0, 0, 32)]
        MissingGMCount = 31,
        [HealthType(HealthIdentifier.SecurityKeyCorruptionCounter, "Security key corruption counter", 0, 0, 16)]
        SecurityKeyCorruptionCounter = 32,
        [HealthType(HealthIdentifier.USBResetCount, "Usb reset count", 0, 0, 16)]
        USBResetCount = 33,
    }
}
