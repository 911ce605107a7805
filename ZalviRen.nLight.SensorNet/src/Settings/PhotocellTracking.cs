/*
 * Disabled is code 1 and Enabled code 2; default 0 is unnamed.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum PhotocellTracking
    {
        Enabled = 2,
        Disabled = 1
    }
}
