/*
 * Builds replacement settings payloads. A plan maps setting types to new integer values, and each
 * entry of an existing payload whose type is in the plan is rebuilt as a simple value that keeps
 * its encoding and pole number; other entries pass through unchanged. The result keeps the
 * original namespace and format key. Two small factories produce single-entry plans for the
 * default dimming level and the default inhibit dim level.
 */
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.WebView;
using ZalviRen.OnRamp.Application.Models;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.OnRamp.Application.Controllers;
using ZalviRen.nLight.SensorNet.Packets.Scenes;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;

using System;

using System.Collections.Generic;


namespace ZalviRen.OnRamp.Application.Helpers
{
	public static class SettingsHelper
    {

        /// <summary>
        /// Replaces entries of the list from GetValues by index, so order and count are kept. For
        /// example, with three values where only the second has a type in the plan, the result has
        /// three values and only the second is replaced; if two entries share a type, both get the
        /// new value.
        /// </summary>
        public static SettingsPayload GetMasterSettings(SettingsPayload originalPayload, BehaviorsController.SettingsPlan newValues)
        {

            List<SettingValue> settings = originalPayload.GetValues();
           
            for (int i = 0, l = settings.Count; i < l; i++)
            {
                var setting = settings[i];

                if (newValues.ContainsKey(setting.Type))
                {
                    settings[i] = ReplicateWithNewValue(setting, newValues[setting.Type]);
                }
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, settings);
        }


        /// <summary>
        /// Follows the same steps as GetMasterSettings, so identical input gives identical
        /// payloads.
        /// </summary>
        public static SettingsPayload GetDefaultSettings(SettingsPayload originalPayload, BehaviorsController.SettingsPlan newValues)
        {

            List<SettingValue> settings = originalPayload.GetValues();

            for (int i = 0, l = settings.Count; i < l; i++)
            {
                var setting = settings[i];

                if (newValues.ContainsKey(setting.Type))
                {
                    settings[i] = ReplicateWithNewValue(setting, newValues[setting.Type]);
                }
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, settings);
        }

        /// <summary>
        /// Any SettingValue subtype comes back as a SimpleSettingValue that carries the new value.
        /// </summary>
        public static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue) {
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        /// <summary>
        /// For example, 80 gives a plan with the single entry DefaultDimmingLevel = 80.
        /// </summary>
        public static BehaviorsController.SettingsPlan GetdimSettings(int dimAdjustmentValue)
        {
            return new BehaviorsController.SettingsPlan
            {
                [SettingType.DefaultDimmingLevel] = dimAdjustmentValue
            };
        }

        public static BehaviorsController.SettingsPlan GetDualZoneSettings(int dimAdjustmentValue) {
            return new BehaviorsController.SettingsPlan
            {
                [SettingType.DefaultInhibitDimLevel] = dimAdjustmentValue
            };
        }


    }

    

}
