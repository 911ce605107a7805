/*
 * Names three platform types, valued 0 to 2 in declaration order.
 */
namespace ZalviRen.nLight.SensorNet.Capabilities
{
    public enum PlatformType
    {
        nGWY1,
        nGWY2,
        nGWY3,
    }
}
