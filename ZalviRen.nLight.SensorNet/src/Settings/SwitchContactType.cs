/*
 * Maintained is 1 and Momentary 2, so a default 0 names neither.
 */
namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum SwitchContactType
    {
        Maintained = 1,
        Momentary = 2
    }
}
