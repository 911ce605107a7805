/*
 * Generic base for converters of ImmutableBinaryId types carried in JSON as plain strings. Reading
 * deserializes a string and passes it to the subclass's FromString. Writing emits
 * value.ToString().
 */
using ZalviRen.nLight.Ids;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public
    abstract
    class TwoByteIdConverter<T>
    : JsonConverter
    where T : ImmutableBinaryId
    {
        /// <summary>
        /// Each subclass supplies the construction of T from the string that ReadJson has read.
        /// </summary>
        public abstract T FromString(string id);
        
        public override
        object
        ReadJson(Newtonsoft.Json.JsonReader reader
                , System.Type              objectType
                , object                   existingValue
                , JsonSerializer           serializer)
        {
            var str = serializer.Deserialize<string>(reader);

            return FromString(str);
        }

        public override
        void
        WriteJson(JsonWriter     writer
                 , object         value
                 , JsonSerializer serializer)
        {
            // Written back in the same string form ReadJson reads.
            writer.WriteValue(value.ToString());
        }
    }
}
