/*
 * Override codes 0 to 3; Default is 0, so an unset value reads as Default.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum Override
    {
        Default = 0,
        Normal = 1,
        OverrideOff = 2,
        OverrideOn = 3
    }
}
