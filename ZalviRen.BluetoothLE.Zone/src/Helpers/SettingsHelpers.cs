/*
 * Converts a flat list of pole setting values into the effective button action for each pole.
 * ButtonActionsWithDisable builds a dictionary keyed by pole number, and
 * TryGetButtonActionsWithDisable rebuilds that dictionary on every call to look up one pole.
 */
using ZalviRen.nLight.SensorNet.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.BluetoothLE.Zone.Helpers
{
    public static class SettingsHelpers
    {
        public static bool TryGetButtonActionsWithDisable(List<SettingValue> poleSettings, int pole, out ButtonAction buttonActionWithDisable)
        {
            bool success = false;

            try
            {
                // A pole with no entry throws KeyNotFoundException, which is caught, so an unknown
                // pole gives false and Disabled.
                buttonActionWithDisable = SettingsHelpers.ButtonActionsWithDisable(poleSettings)[pole];
                success = true;
            }
            catch (Exception)
            {
                buttonActionWithDisable = ButtonAction.Disabled;
            }          

            return success;
        }

        public static Dictionary<int, ButtonAction> ButtonActionsWithDisable(List<ZalviRen.nLight.SensorNet.Settings.SettingValue> poleSettings)
        {
            Dictionary<int, ButtonAction> poleEnables = new Dictionary<int, ButtonAction>();

            // Only poles with a Button_Action setting become keys, and Distinct keeps Add from
            // throwing on repeated poles.
            foreach (int pole in poleSettings
                .Where(p => p.Encoding == ZalviRen.nLight.SensorNet.Settings.SettingEncoding.Button_Action)
                .Select(p => p.PoleNumber).Distinct())
            {
                // If a pole has several matching settings, only the first one found is used.
                var disabled = poleSettings
                    .FirstOrDefault(sv => (int)sv.Encoding == 225 && sv.PoleNumber == pole);
                var action = poleSettings.FirstOrDefault(sv => sv.Encoding == SettingEncoding.Button_Action
                    && sv.PoleNumber == pole);
                if (disabled != null || action != null)
                {
                    if (disabled == null || action == null)
                    {
                        // Assume disabled
                        poleEnables.Add(pole, ButtonAction.Disabled);
                    }
                    else
                    {
                        // The button action applies only if the disable setting is 2
                        var isDisabled = disabled.GetValueInt32() == 2;
                        // For example, a 225 setting of 2 with action 4 gives (ButtonAction)4. Any
                        // other 225 value gives Disabled.
                        var actionOption = action.GetValueInt32();
                        // add it back into the poles dictionary
                        poleEnables.Add(pole, (ButtonAction)(isDisabled ? actionOption : (int)ButtonAction.Disabled));
                    }
                }
            }
            return poleEnables;
        }
    }
}
