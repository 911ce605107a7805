/*
 * Builds new settings payloads by taking an original payload's values and overwriting those whose
 * setting type is a key in a SettingsPlan; the two payload builders run the same code. The plan
 * builders make one-entry plans that feed into them, and ReplicateWithNewValue makes each replaced
 * entry.
 */
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Behaviors.NConfig;

namespace ZalviRen.Redbox.Application.Helpers
{
    public static class SettingsHelper
    {
        public static SettingsPayload GetMasterSettings(SettingsPayload originalPayload, SettingsPlan newValues)
        {
            var newSettingsValues = originalPayload.GetValues();
            // Entries are replaced in place by index, so order and count stay those of the
            // original; plan keys that match no entry in the payload are ignored.
            for (int i = 0, l = newSettingsValues.Count; i < l; i++)
            {
                var setting = newSettingsValues[i];
                if (newValues.ContainsKey(setting.Type))
                {
                    // The replacement keeps the old entry's encoding and pole number, and only the
                    // value comes from the plan.
                    newSettingsValues[i] = ReplicateWithNewValue(setting, newValues[setting.Type]);
                }
            }

            // Namespace and format key are copied from the original so the rebuilt payload keeps
            // the same layout.
            SettingsPayload newSettings = SettingsPayload.FromValues(
                originalPayload.Namespace,
                originalPayload.SettingFormatKey,
                newSettingsValues);
            return newSettings;
        }

        public static SettingsPayload GetDefaultSettings(SettingsPayload originalPayload, SettingsPlan newValues)
        {
            var newSettingsValues = originalPayload.GetValues();
            for (int i = 0, l = newSettingsValues.Count; i < l; i++)
            {
                var setting = newSettingsValues[i];
                if (newValues.ContainsKey(setting.Type))
                {
                    newSettingsValues[i] = ReplicateWithNewValue(setting, newValues[setting.Type]);
                }
            }

            SettingsPayload newSettings = SettingsPayload.FromValues(
                originalPayload.Namespace,
                originalPayload.SettingFormatKey,
                newSettingsValues);
            return newSettings;
        }

        public static SimpleSettingValue ReplicateWithNewValue(this SettingValue settingValue, int newValue)
        {
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        public static SettingsPlan GetdimSettings(int dimAdjustmentValue)
        {
            // For example, an argument of 50 gives a plan whose only entry maps
            // DefaultDimmingLevel to 50.
            return new SettingsPlan()
            {
                [SettingType.DefaultDimmingLevel] = dimAdjustmentValue
            };
        }

        public static SettingsPlan GetDualZoneSettings(int dimAdjustmentValue)
        {
            return new SettingsPlan()
            {
                [SettingType.DefaultInhibitDimLevel] = dimAdjustmentValue
            };
        }
    }
}
