/*
 * Enabled is 1 and Disabled is 0, so a default value means Disabled.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum OffPressTimedExpiration
    {
        Disabled = 0,
        Enabled = 1
    }
}
