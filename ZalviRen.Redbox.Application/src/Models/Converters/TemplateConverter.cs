/*
 * Write-only converter that emits a Template as an object with CloudId, Name, Description and
 * Type. It adds Data, the RawData JSON text parsed so it appears as nested JSON rather than a
 * string. Reading throws NotSupportedException.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class TemplateConverter : JsonConverter
    {
        public override
        bool
        CanConvert
        (Type objectType)
        {
            return typeof(Template) == objectType;
        }

        public override
        object
        ReadJson
        (Newtonsoft.Json.JsonReader reader
        , Type                      objectType
        , object                    existingValue
        , JsonSerializer            serializer
        )
        {
            throw new NotSupportedException();
        }

        public override
        void
        WriteJson
        ( JsonWriter     writer
        , object         value
        , JsonSerializer serializer
        )
        {
            var target = (Template)value;

            // Parsing RawData here means stored text such as {"x":1} is emitted as an object, not
            // as an escaped string.
            var result = new
            { target.CloudId
            , target.Name
            , target.Description
            , target.Type
            , Data = JsonConvert.DeserializeObject(target.RawData)
            };

            serializer.Serialize(writer, result);
        }
    }
}
