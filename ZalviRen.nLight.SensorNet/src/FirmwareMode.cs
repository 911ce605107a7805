/*
 * Firmware modes valued 0 to 5, with None at zero as the default.
 */
namespace ZalviRen.nLight.SensorNet
{
    public enum FirmwareMode
    {
        None = 0,
        Air,
        Application,
        Bootloader,
        Loader,
        Other
    }
}
