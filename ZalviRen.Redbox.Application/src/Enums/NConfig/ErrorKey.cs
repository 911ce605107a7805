/*
 * Six error keys for discovery, identify, information retrieval and photocell steps, numbered 0 to
 * 5.
 */
namespace ZalviRen.Redbox.Application.Enums.NConfig
{
    public enum ErrorKey
    {
        FailedDeviceDiscovery,
        FailedDeviceIdentify,
        FailedPhotocellAdjustment,
        FailedPhotocellAutoAdjust,
        FailedPhotocellScan,
        FailedToRetrieveDeviceInformation
    }
}
