/*
 * Adjustment kinds: Permanent 1, Temporary 2, TemporaryOverride 3; 0 unnamed.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum WallPodDimmingAdjustments
    {
        Permanent = 1,
        Temporary = 2,
        TemporaryOverride = 3
    }
}
