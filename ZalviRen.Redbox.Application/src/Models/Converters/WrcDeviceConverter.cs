/*
 * Writes a WrcDevice as JSON for outgoing data, and ReadJson throws because reading is not
 * supported. WriteJson packs the device into one anonymous object that the serializer writes. That
 * object holds the device's identity, status flags, firmware versions, switch element indices,
 * capability flags and four settings values.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Nodes;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class WrcDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(WrcDevice));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var device = (WrcDevice)value;
            // Looks a setting up in Settings.SettingsValue and returns 0 when it is absent. A
            // missing setting and a stored 0 therefore look the same in the JSON.
            Func<DeviceProperty, int> propValue = (DeviceProperty property) =>
            {
               if(device.Settings.SettingsValue.ContainsKey(property))
                    return device.Settings.SettingsValue[property];
               else
                    return 0;
            };

            // deviceType is written as four uppercase hex digits, so a type value of 26 becomes
            // "001A". isButtonDevice is true when the device has occupancy, a photocell or a
            // switch, while hasPhysicalButtons comes only from IsSwitch. SwitchElements carries
            // only the keys of SwitchElementsByIndex, not its values.
            serializer.Serialize(writer, new
            {
                cloudId = device.CloudId,
                groupCloudID = device.GroupCloudId,
                deviceType = ((int)device.DeviceType).ToString("X4"),
                primaryUnicastAddress = device.PrimaryUnicastAddress.ToString(),
                failedDeleteAttempt = device.WrcDeviceStatusFlags.HasFlag(WrcDeviceStatus.FailedDeleteAttempt),
                failedToRespond = device.WrcDeviceStatusFlags.HasFlag(WrcDeviceStatus.FailedToRespond),
                appStackFirmwareVersion = new
                {
                    appVersion = device.ApplicationVersion.ToString(),
                    stackVersion = device.StackVersion.ToString()
                },
                LF_ModelNumber = new
                {
                    SwitchElements = device.SwitchElementsByIndex.Keys
                },
                nodeFlags = new
                {
                    isOutputDevice = device.IsOutput,
                    isButtonDevice = device.HasOccupancy || device.HasPhotocell || device.IsSwitch,
                    hasPhysicalButtons = device.IsSwitch,
                    hasPhotocell = device.HasPhotocell,
                    hasOccupancy = device.HasOccupancy,
                    isBatteryUnit = device.IsBatteryPowered,
                    HasMicrophone = device.HasMicrophone
                },
                properties = new
                {
                    highEndTrim = propValue(DeviceProperty.HighEndTrim),
                    lowEndTrim = propValue(DeviceProperty.LowEndTrim),
                    photocellSetpoint = propValue(DeviceProperty.PhotocellSetpoint),
                    microphonicsSensitivity = propValue(DeviceProperty.MicrophonicsSensitivity)
                }
            });
        }
    }
}
