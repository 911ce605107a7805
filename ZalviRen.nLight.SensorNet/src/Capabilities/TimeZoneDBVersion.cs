/*
 * Names two time zone database versions, valued 1 and 2; zero is unnamed.
 */
namespace ZalviRen.nLight.SensorNet.Capabilities
{
    public enum TimeZoneDBVersion
    {
        oldDB = 1,
        newDB = 2,
    }
}
