/*
 * Numbers each health identifier with an explicit code and attaches an integer through the
 * HealthIdentifier attribute, which code holding a member can fetch by reflection on its field.
 * The code and the attribute value are independent: the code is the enum value, while the integer
 * exists only as metadata.
 */
namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    public enum HealthIdentifier
    {
        /// <summary>
        /// Codes start at 0x01, so zero is not a named identifier.
        /// </summary>
        [HealthIdentifier(2)]
        DiagFails = 0x01,
        [HealthIdentifier(4)]
        FlashRebootCountAll = 0x02,
        [HealthIdentifier(4)]
        FlashRebootCountHalAssert = 0x03,
        [HealthIdentifier(4)]
        FlashRebootCountWatchdog = 0x04,
        [HealthIdentifier(4)]
        FlashRebootCountApp = 0x05,
        [HealthIdentifier(4)]
        FlashaddrOntime = 0x06,
        [HealthIdentifier(4)]
        FlashRebootCountRpc = 0x07,
        [HealthIdentifier(4)]
        FlashRebootCountPowercycle = 0x08,
        [HealthIdentifier(4)]
        FlashRebootCountOad = 0x09,
        [HealthIdentifier(4)]
        EnergyMeterWattHoursCh1 = 0x0A,
        [HealthIdentifier(4)]
        EnergyMeterWattHoursCh2 = 0x0B,
        [HealthIdentifier(2)]
        NetworkParameters = 0x0C,
        [HealthIdentifier(8)]
        OccupancyControlState = 0x0D,
        [HealthIdentifier(8)]
        DaylightingControlState = 0x0E,
        [HealthIdentifier(7)]
        SwitchControlState = 0x0F,
        [HealthIdentifier(4)]
        SafetyMode = 0x10,
        [HealthIdentifier(1)]
        MultiPacketRequest = 0x11,
        /// <summary>
        /// HardwareResetCauseCount carries 12, and SoftwareResetCauseCount below it carries 8.
        /// </summary>
        [HealthIdentifier(12)]
        HardwareResetCauseCount = 0x12,
        [HealthIdentifier(8)]
        SoftwareResetCauseCount = 0x13,
        [HealthIdentifier(4)]
        ComTaskQueueFull = 0x14,
        [HealthIdentifier(4)]
        MulticastTaskQueue = 0x15,
        [HealthIdentifier(4)]
        GMFailureToRelayMulticastCount = 0x16,
        [HealthIdentifier(4)]
        GMRelayMulticastRetryCount = 0x17,
        [HealthIdentifier(4)]
        CCAFailureCount = 0x18,
        /// <summary>
        /// LastAssertMessage and DebugData carry 32, the largest argument in the enum.
        /// </summary>
        [HealthIdentifier(32)]
        LastAssertMessage = 0x19,
        [HealthIdentifier(32)]
        DebugData = 0x1A,
        [HealthIdentifier(4)]
        TokenWrites = 0x1B,
        [HealthIdentifier(4)]
        SimEEFlashReformats = 0x1C,
        [HealthIdentifier(4)]
        GMReceivedMulticastCount = 0x1D,
        [HealthIdentifier(4)]
        GMMissingEventCount = 0x1E,
        [HealthIdentifier(4)]
        MissingGMCount = 0x1F,
        /// <summary>
        /// Codes jump from 0x1F to 0x33, so Enum.IsDefined is false for any value in between.
        /// </summary>
        [HealthIdentifier(2)]
        SecurityKeyCorruptionCounter = 0x33,
        [HealthIdentifier(2)]
        USBResetCount = 0x34
    }
}
