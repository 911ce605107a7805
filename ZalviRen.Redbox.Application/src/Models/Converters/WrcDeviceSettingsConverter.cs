/*
 * Reads WrcDeviceSettings from a JSON object with four optional integer fields, and WriteJson
 * throws because writing is not supported.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class WrcDeviceSettingsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(WrcDeviceSettings));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            // The null-conditional reads leave a property null when its key is absent, while
            // WrcDeviceConverter writes 0 for a missing setting. A key that is present must hold a
            // value that converts to int.
            var settings = new WrcDeviceSettings
            {
                HighEndTrim = jsonObject["highEndTrim"]?.ToObject<int>(),
                LowEndTrim = jsonObject["lowEndTrim"]?.ToObject<int>(),
                PhotocellSetpoint = jsonObject["photocellSetpoint"]?.ToObject<int>(),
                MicrophonicsSensitivity = jsonObject["microphonicsSensitivity"]?.ToObject<int>()
            };
            return settings;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
