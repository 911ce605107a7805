/*
 * Writes a WrcGroup as JSON with its cloud id, name, site id and the configurator's unicast
 * address under cai, and ReadJson throws because reading is not supported.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class WrcGroupConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(WrcGroup));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var group = (WrcGroup)value;
            // The keys keep their mixed casing (cloudID, SiteID) unless the serializer's naming
            // settings change it. cai holds the ToString text of the address, not a number.
            serializer.Serialize(writer, new
            {
                cloudID = group.CloudId,
                name = group.Name,
                cai = group.ConfiguratorUnicastAddress.ToString(),
                SiteID = group.SiteId
            });
        }
    }
}
