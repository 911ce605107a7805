/*
 * Microphonics settings: the plain options are 0 to 4, and the battery options are 10 to 12.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum MicrophonicsOptions
    {
        Default = 0,
        Disabled = 1,
        Normal = 2,
        Medium = 3,
        Low = 4,
        BatteryDefault = 10,
        BatteryDisabled = 11,
        BatteryEnabled = 12
    }
}
