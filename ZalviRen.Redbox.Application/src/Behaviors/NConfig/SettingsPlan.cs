/*
 * Dictionary that maps each SettingType to an integer, built empty or copied from an existing
 * dictionary.
 */
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public class SettingsPlan : Dictionary<SettingType, int>
    {
        public SettingsPlan()
        {
        }

        public SettingsPlan(Dictionary<SettingType, int> settingsPlan) : base(settingsPlan)
        {
        }
    }
}
