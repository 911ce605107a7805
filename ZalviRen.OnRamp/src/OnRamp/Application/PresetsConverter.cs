/*
 * A Json.NET converter that writes any PresetsModel as an empty JSON object {} and throws
 * NotSupportedException on read.
 */
using System;

using ZalviRen.OnRamp.Application.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ZalviRen.nLight;

namespace ZalviRen.OnRamp.Application
{
    public class PresetsConverter : JsonConverter
    {
        // can-convert

        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact PresetsModel type; subclasses are not handled.
            return (typeof(PresetsModel) == objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException(); // shouldn't be used
        }

        // write json
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializing an anonymous object with no members is what produces {}.
            serializer.Serialize(writer,new{});
        }

    }
}
