/*
 * Names four connection kinds, valued 0 to 3 in declaration order.
 */
namespace ZalviRen.nLight.SensorNet.Capabilities
{
    public enum ConnectionType
    {
        Wired,
        NWiFi,
        Adura,
        NLightAir,
    }
}
