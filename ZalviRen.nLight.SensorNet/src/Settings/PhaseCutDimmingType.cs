/*
 * Forward 0, Reverse 1, NoDimming 2; a default value reads as Forward.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum PhaseCutDimmingType
    {
        Forward = 0,
        Reverse = 1,
        NoDimming = 2
    }
}
