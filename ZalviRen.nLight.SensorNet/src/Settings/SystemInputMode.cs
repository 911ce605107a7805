/*
 * Codes 0 to 28 for what a system input does when triggered. Default is 0, and each member after
 * it is one more than the one before.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum SystemInputMode
    {
        Default = 0,
        /// <summary>
        /// Only Default has an explicit value, so the order is the code: FireAlarmUl924 ends up as
        /// 28, and inserting or moving a member renumbers every member below it.
        /// </summary>
        Disabled,
        WallpodMaintained,
        WallpodMomentary,
        OnMaintained,
        OnMomentary,
        OffMaintained,
        OffMomentary,
        OnRaise,
        OffLower,
        RaiseMaintained,
        RaiseMomentary,
        LowerMaintained,
        LowerMomentary,
        LoopMode,
        TriggerLocalPresetScene,
        TriggerLocalProfileSceneMaintained,
        TriggerLocalProfileSceneMomentary,
        TriggerGlobalPresetScene,
        TriggerGlobalProfileSceneMaintained,
        TriggerGlobalProfileSceneMomentary,
        StartGlobalProfileSceneMaintained,
        StartGlobalProfileSceneMomentary,
        StopGlobalProfileSceneMaintained,
        StopGlobalProfileSceneMomentary,
        Analog0To10V,
        TimeDelayMaintained,
        TimeDelayMomentary,
        FireAlarmUl924
    }
}
