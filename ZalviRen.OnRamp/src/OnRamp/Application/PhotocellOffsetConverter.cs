/*
 * A Json.NET converter that writes every PhotosensorOffset as an empty object {} and throws
 * NotSupportedException when asked to read one.
 */
using System;

using ZalviRen.OnRamp.Application.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ZalviRen.nLight;

using ZalviRen.OnRamp.Application.Models;

namespace ZalviRen.OnRamp.Application
{
    public class PhotocellOffsetConverter : JsonConverter
    {
        // can-convert

        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact PhotosensorOffset type; subclasses are not handled.
            return (typeof(PhotosensorOffset) == objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException(); // shouldn't be used
        }

        // write json
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializing an anonymous object with no members is what yields {}.
            serializer.Serialize(writer,new{});
        }

    }
}
