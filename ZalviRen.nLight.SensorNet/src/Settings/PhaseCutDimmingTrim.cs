/*
 * Trim bounds as members: Min 10, Max 120, Step 1; Ten and OneHundredTwenty repeat them.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum PhaseCutDimmingTrim
    {
        Step = 1,
        Min = 10,
        Max = 120,
        Ten = Min,
        OneHundredTwenty = Max
    }
}
