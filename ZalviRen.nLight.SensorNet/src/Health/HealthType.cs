/*
 * Health counters and readings numbered from zero in declaration order, StackOverflow at 0 through
 * FilePointersInUse at 17, so inserting a member renumbers every later one.
 */
namespace ZalviRen.nLight.SensorNet.Health
{
    public enum HealthType
    {
        StackOverflow = 0,
        BootCycles,
        WatchdogTimerResets,
        ExternalResets,
        FlashSaves,
        Collisions,
        BadChecksums,
        FirmwareInterruptErrors,
        FirmwareTimeoutErrors,
        ThrowTimeouts,
        FirmwareErrorCode,
        ArtificialLightContributionP1,
        ArtificialLightContributionP2,
        VoltageP1,
        VoltageP2,
        AdaptivePirLockoutDelay,
        PhotocellCalibrationOffset,
        FilePointersInUse,
    }
}
