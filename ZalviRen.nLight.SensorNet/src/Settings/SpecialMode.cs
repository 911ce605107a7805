/*
 * Special-mode codes 1 to 7; Disabled and Normal share code 1, and 0 has no name.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum SpecialMode
    {
        Disabled = 1,
        Normal = 1,
        SemiAuto = 2,
        AutoToOverrideOn = 3,
        ManualOnToFullAuto = 4,
        PredictiveOff = 5,
        ManualToOverrideOn = 6,
        ManualToOverrideNormal = 7
    }
}
