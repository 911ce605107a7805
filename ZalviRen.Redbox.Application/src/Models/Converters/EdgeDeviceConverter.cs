/*
 * Writes an EdgeDevice as JSON. The network address is sent as text, and both firmware versions
 * are grouped under a nested Versions object. Reading is not supported.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class EdgeDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches the exact type only, so a subclass of EdgeDevice is not handled by this
            // converter.
            return typeof(EdgeDevice) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var data = (EdgeDevice)value;

            serializer.Serialize(writer, new {
                CloudId = data.CloudId,
                Label = data.Label,
                SiteCloudId = data.SiteCloudId,
                RfChannel = data.RfChannel,
                NetworkAddress = data.NetworkAddress.ToString(),
                Versions = new {
                    AppFirmware = data.AppFirmware,
                    BleFirmware = data.BleFirmware,
                }
            });
        }
    }
}
