/*
 * Writes a GenericProgressViewModel, or a derived type, as JSON with only its Key and Reports.
 * Reading is not supported.
 */
using ZalviRen.Redbox.Application.Models.ViewModels;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class GenericProgressViewModelConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Derived view models also match, but only the two base members are written.
            return typeof(GenericProgressViewModel).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var data = (GenericProgressViewModel)value;
            var reports = data.Reports;
            // Any other members of a derived type are left out of the output.
            serializer.Serialize(writer, new { Key = data.Key, Reports = reports });
        }
    }
}
