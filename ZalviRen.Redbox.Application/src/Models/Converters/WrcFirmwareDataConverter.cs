/*
 * Maps WrcFirmwareData to and from a flat JSON object with channel, fileName, fileSize,
 * firmwareType, product and version fields. ReadJson builds the object straight from those keys.
 * WriteJson passes an anonymous object with the same lowercase names to the serializer.
 */
using ZalviRen.nLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class WrcFirmwareDataConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(WrcFirmwareData));
        }

        /*
         * Read the json result and map the json values to properties
         */
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // Each key read here must exist, because for a missing key the indexer yields null and
            // the next call throws. The version key must itself be an object that holds
            // rawVersion.
            JObject jsonObject = JObject.Load(reader);
            //Additional version info in rawVersion in the respose. To prevent breaking nLight version class, passing it through like this.
            string rawVersion = jsonObject["version"]["rawVersion"].ToString();
            // The firmware type is cast to byte before the enum cast, so only its low 8 bits
            // count: 258 would become type 2.
            WrcFirmwareData firmware = new WrcFirmwareData
            {
                Channel = jsonObject["channel"].Value<string>(),
                FileName = jsonObject["fileName"].Value<string>(),
                FileSize = jsonObject["fileSize"].Value<int>(),
                FirmwareType = (WrcFirmwareType)(byte)jsonObject["firmwareType"].Value<int>(),
                Product = jsonObject["product"].Value<string>(),
                Version = NumericVersion.Parse(rawVersion)
            };
            return firmware; 
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            WrcFirmwareData firmware = value as WrcFirmwareData;
            // Version is passed as the NumericVersion object itself. Its JSON shape depends on how
            // the serializer writes that type, not on the nested rawVersion that ReadJson reads.
            serializer.Serialize(writer, new
            {
                channel = firmware.Channel,
                fileName = firmware.FileName,
                fileSize = firmware.FileSize,
                firmwareType = firmware.FirmwareType,
                product = firmware.Product,
                version = firmware.Version
            });
        }
    }
}
