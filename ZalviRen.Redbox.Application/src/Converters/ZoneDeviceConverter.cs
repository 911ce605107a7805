/*
 * Serializes a ZoneDevice to JSON as one flat anonymous object and refuses to deserialize.
 * WriteJson first collects button and dimming feature values from the default settings payload. It
 * then decides from the master and default payloads whether advanced settings exist. For dimmable
 * devices it reads the level range and picks exactly one output type from the brightness encoding.
 * Everything after the cast runs inside one try block, so any failure while reading payloads or
 * writing JSON surfaces as InvalidDeviceDataException.
 */
using System;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Helpers;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Exceptions;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Converters
{
    /// <summary>
    /// Write-only JSON converter that flattens a ZoneDevice into an anonymous object for display.
    /// The Type flags are set per call, so each device starts from their default values.
    /// </summary>
    public class ZoneDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Exact type comparison, so types derived from ZoneDevice are not matched by this
            // converter.
            return typeof(ZoneDevice) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // CanRead is not overridden and keeps Json.NET's default of true, so deserializing a
            // ZoneDevice with this converter registered ends in this exception.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The cast sits outside the try block, so a value of another type throws
            // InvalidCastException rather than InvalidDeviceDataException.
            var zd = (ZoneDevice)value;
            var TypeLowVoltage = false;
            var TypePCD = false;
            var TypeDigital = false;
            var isDimmable = false;
            var advancedSettingsAvailable = false;
            // These defaults are written unchanged when the device is not dimmable: maxLevel 0,
            // minLevel 10, a filter range of 0 to 10 and cct 2.
            var maxLevel = 0.0d;
            var minLevel = 10.0d;
            var minLevelFilter = 0.0d;
            var maxLevelFilter = 10.0d;
            var cct = 2;
            var features = new List<int>();
            var featureValues = new List<SettingValue>();
            var settings = new List<int>();
            try
            {

                // Features lists the triac dimming values first, as Int32, followed by each button
                // action from ButtonActionsWithDisable cast to int; without a button action value
                // the list stays empty.
                if (zd.DefaultSettingsPayload.HasButtonActionValue)
                {
                    var allVals = zd.DefaultSettingsPayload.GetValues();

                    featureValues = allVals.FindAll((sv) =>
                    {
                        return sv.Encoding == SettingEncoding.TriacDimmingSettings;
                    }
                    );

                    for (int x = 0; x < featureValues.Count; x++)
                    {
                        settings.Add(featureValues[x].GetValueInt32());
                    }

                    var actions = SettingsHelpers.ButtonActionsWithDisable(allVals);
                    foreach (var action in actions)
                    {
                        settings.Add((int)action.Value);
                    }
                }

                // advancedSettingsAvailable becomes true if either payload carries a
                // DisableFeatureSet setting, but the default payload is only checked when a master
                // payload exists.
                if (zd.MasterSettingsPayload != null)
                {
                    var masterVals = zd.MasterSettingsPayload.GetValues();
                    var disabled = masterVals.Find(x => x.Type == SettingType.DisableFeatureSet);
                    if (disabled != null)
                    {
                        advancedSettingsAvailable = true;
                    }

                    var defaults = zd.DefaultSettingsPayload.GetValues();

                    disabled = defaults.Find(x => x.Type == SettingType.DisableFeatureSet);
                    advancedSettingsAvailable |= disabled != null;
                }

                // Min comes from DaylightBrightness and max from AmbientBrightness; the filter
                // range runs from the first option of the min setting to the last option of the
                // max setting. Both Find results are dereferenced before the null checks below, so
                // a missing setting or a null master payload throws and is reported as
                // InvalidDeviceDataException.
                if (zd.IsDimmable)
                {
                    var settingValues = zd.MasterSettingsPayload.GetValues();
                    var ambientBrightnessType = settingValues.Find(v => v.Type == SettingType.AmbientBrightness).Encoding;
                    var requestedMaxValue = settingValues.Find(v => v.Type == SettingType.AmbientBrightness);
                    var requestedMinValue = settingValues.Find(v => v.Type == SettingType.DaylightBrightness);
                    minLevelFilter = requestedMinValue.Field.Options[0].Value;
                    maxLevelFilter = requestedMaxValue.Field.Options[requestedMaxValue.Field.Options.Count - 1].Value;

                    if (requestedMinValue != null)
                    {
                        minLevel = requestedMinValue.GetValueFloat();
                    }

                    if (requestedMaxValue != null)
                    {
                        maxLevel = requestedMaxValue.GetValueFloat();
                    }

                    isDimmable = zd.IsDimmable;

                    // For brc, the ambientBrightnessType is high end trim, but with newer versions
                    //  of firmware, we have added 0-10V and digital versons of high end trim
                    if (ambientBrightnessType.ToString() == "HighEndTrim_Pcd")
                    {
                        TypeLowVoltage = isDimmable ? false : TypeLowVoltage;
                        TypePCD = isDimmable ? true : TypePCD;
                        TypeDigital = isDimmable ? false : TypeDigital;
                        // If the master payload holds a setting of this numeric type, its Int32
                        // value replaces the default cct of 2.
                        var valueRequested = settingValues.Find(v => (int)v.Type == 158);
                        if (valueRequested != null)
                        {
                            cct = valueRequested.GetValueInt32();
                        }
                    }
                    else if (ambientBrightnessType.ToString() == "HighEndTrim_LowVoltage")
                    {
                        TypeLowVoltage = isDimmable ? true : TypeLowVoltage;
                        TypePCD = isDimmable ? false : TypePCD;
                        TypeDigital = isDimmable ? false : TypeDigital;
                        // Low-voltage devices have all four values scaled down by ten, so a stored
                        // level of 85 is written as 8.5 and a filter option of 100 as 10.
                        minLevelFilter /= 10.0d;
                        maxLevelFilter /= 10.0d;
                        minLevel /= 10.0d;
                        maxLevel /= 10.0d;
                    }
                    else
                    {
                        // Any other encoding name marks the device as digital.
                        TypeLowVoltage = isDimmable ? false : TypeLowVoltage;
                        TypePCD = isDimmable ? false : TypePCD;
                        TypeDigital = isDimmable ? true : TypeDigital;
                    }
                }

                // Anonymous member names become the JSON property names, so renaming one changes
                // the output. isLightSensor is true only when the device has no photocell, no
                // occupancy sensor and is not a switch; isDeviceSupported needs supported, online,
                // and either a scene selector or a graphic wallpod.
                serializer.Serialize(writer, new
                {
                    DeviceId = zd.DeviceId.ToString(),
                    UserLabel = zd.UserLabelAndFirmwareNumberPayload.GetUserLabel(),
                    ModelName = zd.ModelNameAndDateCodePayload.GetModelName(),
                    zd.BroadcastingPoleTypes,
                    zd.BroadcastingPoleCount,
                    zd.TrackingPoleCount,
                    isSupported = zd.IsSupported,
                    maxLevel = Convert.ToDouble(maxLevel),
                    minLevel = Convert.ToDouble(minLevel),
                    minLevelFilter = Convert.ToDouble(minLevelFilter),
                    maxLevelFilter = Convert.ToDouble(maxLevelFilter),
                    TypePCD,
                    Features = settings,
                    zd.IsSceneSelector,
                    TypeLowVoltage,
                    TypeDigital,
                    FeatureEnums = features,
                    cct,
                    zd.PoleCount,
                    isColorNode = new
                    {
                        zd.HasPhotocell,
                        isLightSensor = !(zd.HasPhotocell || zd.HasOccupancySensor || zd.IsSwitch),
                        zd.HasOccupancySensor,
                        switchLabel = zd.IsSwitch,
                        isDimmable,
                        AdvancedSettingsAvailable = advancedSettingsAvailable,
                        zd.IsGraphicWallpod,
                        isDeviceSupported = (zd.IsSupported && zd.IsOnline && (zd.IsSceneSelector || zd.IsGraphicWallpod))
                    }
                });
            }
            catch (Exception ave)
            {
                // Callers get only this message; the caught exception is not passed to the new
                // one.
                throw new InvalidDeviceDataException("Invalid device data");
            }
        }
    }
}
