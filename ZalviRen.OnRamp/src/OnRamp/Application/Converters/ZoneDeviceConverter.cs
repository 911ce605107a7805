/*
 * Writes a Bluetooth zone device to JSON for the front end, adding values it derives from the
 * device's settings payloads. Scene values come from button-mode settings, the curtain-offset flag
 * from the master and default payloads, and the level ranges and dimming mode from the Trim and
 * MinimumLightLevel settings of dimmable devices. Broadcast channel lists come from Behaviors, and
 * capability flags are computed from device properties. The mode flags are fields on the converter
 * instance and are reset at the start of each write.
 */
using System;
using System.Collections.Generic;


using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Devices;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.OnRamp.Application.BehaviorProgramming;
using Newtonsoft.Json;

namespace ZalviRen.OnRamp.Application.Converters
{
    public class ZoneDeviceConverter : JsonConverter
    {
        /// <summary>
        /// These flags live on the converter instance and are cleared at the start of each
        /// write, so a non-dimmable device is emitted with all flags false.
        /// </summary>
        bool TypeLowVoltage = false;
        bool TypePCD = false;
        bool TypeDigital = false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(BluetoothLE.Zone.ZoneDevice) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var d = (ZalviRen.BluetoothLE.Zone.ZoneDevice)value;
            TypeLowVoltage = false;
            TypePCD = false;
            TypeDigital = false;
            bool isDimmable = false, hasSceneCurtainOffsets = false;
            // Default ranges of 0 to 10, which non-dimmable devices keep unchanged.
            double minTableLevel = 0;
            double maxTableLevel = 10;
            double minDc1 = 0;
            double maxDc1 = 10;
            var broadcastingScenes = new List<int>();
            if(d.DefaultSettingsPayload.HasButtonActionValue)
            {
                // Collects the integer value of each setting with encoding 2003 or 2004, in
                // payload order.
                var buttonModes = d.DefaultSettingsPayload.GetValues().FindAll(sv => (int) sv.Encoding == 2003 || (int) sv.Encoding == 2004);

                for (int x = 0; x < buttonModes.Count; x++)
                {
                    broadcastingScenes.Add(buttonModes[x].GetValueInt32());
                }
            }
            // The default payload is checked for a curtain offset only when a master payload
            // exists; either payload having one sets the flag.
            if (d.MasterSettingsPayload != null)
            {
                var settingValue = d.MasterSettingsPayload.GetValues().Find(x => x.Type == SettingType.SceneCurtainOffset);

                if (settingValue != null)
                {
                    hasSceneCurtainOffsets = true;
                }

                settingValue = d.DefaultSettingsPayload.GetValues().Find(x => x.Type == SettingType.SceneCurtainOffset);

                hasSceneCurtainOffsets |= settingValue != null;
            }

            if (d.IsDimmable)
            {
                // A dimmable device is assumed to have a master payload; a missing Trim or
                // MinimumLightLevel setting leaves the matching defaults in place.
                var testmethod = d.MasterSettingsPayload.GetValues();

                // When MinimumLightLevel is absent this is the default encoding, which falls
                // through to the digital case below.
                SettingEncoding returnValue = testmethod.Find(v => v.Type == SettingType.MinimumLightLevel)?.Encoding ?? default(SettingEncoding);

                var minTable = testmethod.Find(v => v.Type == SettingType.Trim);
                var mindc1 = testmethod.Find(v => v.Type == SettingType.MinimumLightLevel);

                // The top of the DC1 range is the last option of MinimumLightLevel, and its
                // current value becomes the bilevel maximum.
                if (mindc1 != null)
                {
                    maxDc1 = mindc1.Field.Options[mindc1.Field.Options.Count-1].Value;
                    maxTableLevel = mindc1.GetValueFloat();
                }

                // The bottom of the DC1 range is the first option of Trim, and its current value
                // becomes the bilevel minimum.
                if (minTable != null)
                {
                    minDc1 = minTable.Field.Options[0].Value;
                    minTableLevel = minTable.GetValueFloat();
                }
                
                isDimmable = d.IsDimmable;

                // The mode is chosen by comparing the encoding's name as text.
                if (returnValue.ToString() == "HighEndTrim_Pcd")
                {
                    TypePCD = true;
                    TypeLowVoltage = false;
                    TypeDigital = false;
                }else if (returnValue.ToString() == "HighEndTrim_LowVoltage")
                {

                    TypePCD = false;
                    TypeLowVoltage = true;
                    TypeDigital = false;
                    // Low voltage values are divided by ten, so an option of 100 becomes 10.
                    minDc1 = minDc1 / 10;
                    maxDc1 = maxDc1 / 10;
                    maxTableLevel = maxTableLevel / 10;
                    minTableLevel = minTableLevel / 10;

                }
                else
                {
                    // Any encoding other than the two named ones is treated as digital.
                    TypePCD = false;
                    TypeLowVoltage = false;
                    TypeDigital = true;

                }


            }

            // These lists are computed for every device, whether it is dimmable or not.
            var broadcastRules = BehaviorProgramming.Behaviors.GetChanels(d);
            var wallPodSceneBroadcastingChannels = BehaviorProgramming.Behaviors.GetBroadCastingChannels(SettingType.WallPodButtonConfiguration, d);
            var curtainBroadcastingChannels = BehaviorProgramming.Behaviors.GetBroadCastingChannels(SettingType.SceneCurtain, d);
            var daylightHarvestingBroadcastingChannels = BehaviorProgramming.Behaviors.GetBroadCastingChannels(SettingType.DaylightHarvestingConfiguration, d);
           
            // The anonymous object's property names become the JSON keys, so renaming one changes
            // the output.
            serializer.Serialize(writer, new
            {
                deviceId = d.DeviceId.ToString(),
                userLabel = d.UserLabelAndFirmwareNumberPayload.GetUserLabel(),
                modelName = d.ModelNameAndDateCodePayload.GetModelName(),
                broadcastingPoleTypes = d.BroadcastingPoleTypes,
                broadcastingPoleCount = d.BroadcastingPoleCount,
                trackingPoleCount = d.TrackingPoleCount,
                isSupported = d.IsSupported,
                minBilevelLevel = Convert.ToDouble(minTableLevel),
                maxBilevelLevel = Convert.ToDouble(maxTableLevel),
                minDc1Level = Convert.ToDouble(minDc1),
                maxDc1Level = Convert.ToDouble(maxDc1),
                dmPcd = TypePCD,
                broadcastingScenes = broadcastingScenes,
                isSceneSelector = d.IsSceneSelector,
                dmLo = TypeLowVoltage, 
                dmDigital = TypeDigital,
                broadcastRules = broadcastRules,
                wallpodSceneBroadcastRules = wallPodSceneBroadcastingChannels,
                curtainBroadcastingChannels = curtainBroadcastingChannels,
                daylightHarvestingBroadcastingChannels = daylightHarvestingBroadcastingChannels,
                poleCount = d.PoleCount,
                capabilities = new
                {
                    isPhotocell = d.HasPhotocell,
                    isLuminaire = d.HasOutput && (!d.HasPhotocell || !d.IsDimmable),
                    occupancySensor = d.HasOccupancySensor,
                    isSwitch = d.IsSwitch,
                    isDimmable = isDimmable,
                    hasSceneCurtainOffsets = hasSceneCurtainOffsets,
                    isGraphicWallpod = d.IsGraphicWallpod,
                    isBeekeeperSupported = (!d.IsNioX ),
                    isInBehaviorForApp = d.IsSupported && d.IsOnline && (d.IsSceneSelector || d.IsGraphicWallpod)
                }
            });
        } 
    }
}
