/*
 * Writes an enum type, passed in as a Type value, as a JSON object that maps each member name,
 * with its first letter lowercased, to that member's integer value. Reading is not supported.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace ZalviRen.OnRamp.Application.Converters
{
    public class EnumConverter : JsonConverter
    {
        private string LowercaseFirst(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var camelCase = s.ToCharArray();
            // Only the first character changes, so "HighEnd" becomes "highEnd".
            camelCase[0] = char.ToLower(camelCase[0]);
            return new string(camelCase);
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType.ToString() == "System.MonoType") return true;

            return objectType.GetType().GetTypeInfo().IsEnum;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var enumType = (Type) value;
            var enumValues = new Dictionary<string, int>();
            foreach (var v in Enum.GetValues(enumType))
                enumValues.Add(LowercaseFirst(v.ToString()), (int) v);

            serializer.Serialize(writer, enumValues);
        }
    }
}
