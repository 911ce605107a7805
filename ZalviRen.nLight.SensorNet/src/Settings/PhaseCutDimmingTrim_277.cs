/*
 * Same layout as the 120 trim, except Max and TwoHundredSeventySeven are 277.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum PhaseCutDimmingTrim_277
    {
        Step = 1,
        Min = 10,
        Max = 277,
        Ten = Min,
        TwoHundredSeventySeven = Max
    }
}
