using System;
using System.Collections.Generic;
using System.Reflection;
using ZalviRen.Utils.Text;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Converters
{
    /// <summary>
    /// Write-only converter that writes an enum type, not a value, as a map from lowercase-first
    /// member name to its integer, for example ControlState becomes { "off": 0, "intermediate": 1, "on": 2 }.
    /// </summary>
    public class EnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // The value is a Type object, so the runtime's Type subclass is what arrives here.
            return typeof(Type).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // This converter is write-only.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var enumType = (Type)value;
            var enumValues = new Dictionary<string, int>();
            foreach (var v in Enum.GetValues(enumType))
            {
                enumValues[TextHelper.LowercaseFirst(v.ToString())] = Convert.ToInt32(v);
            }

            serializer.Serialize(writer, enumValues);
        }
    }
}
