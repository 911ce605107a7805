using System;
using System.Reflection;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Converters
{
    /// <summary>
    /// Write-only converter for the nConfig presets model.
    /// </summary>
    public class PresetsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(PresetsModel).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // This converter is write-only.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var presets = (PresetsModel)value;
            // An anonymous object keeps the serializer from calling back into this converter.
            serializer.Serialize(writer, new
            {
                presets.Presets,
                presets.Scenes
            });
        }
    }
}
