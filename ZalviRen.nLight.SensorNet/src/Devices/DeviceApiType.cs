/*
 * Nine device API types, valued 0 to 8 in declaration order.
 */
namespace ZalviRen.nLight.SensorNet.Devices
{
    public enum DeviceApiType
    {
        Gateway1 = 0,
        Gateway2,
        Bridge,
        GfxDevice,
        WifiDevice,
        ZoneDevice,
        Air,
        UtsDevice,
        nDTCDevice
    }
}
