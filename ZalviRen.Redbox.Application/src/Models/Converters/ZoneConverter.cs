/*
 * Maps Deprecated_Zone to and from a JSON object whose keys zoneKey, siteKey, name and groupKey
 * carry CloudId, SiteCloudId, Name and GroupCloudId respectively. Reading loads the whole object
 * and copies the four strings. Writing builds an anonymous object with the same keys and
 * serializes it through the given serializer.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class ZoneConverter : JsonConverter
    {
        public override
        bool
        CanConvert(System.Type objectType)
        {
            // IsAssignableFrom makes this converter also claim types derived from Deprecated_Zone.
            return typeof(Deprecated_Zone).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override
        object
        ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonData
                = JObject.Load(reader);

            // zoneKey and siteKey may be absent and then give null. name and groupKey below have
            // no ?. guard, so they are expected to be present.
            var cloudId
                = jsonData["zoneKey"]?.Value<string>();

            var siteCloudId
                = jsonData["siteKey"]?.Value<string>();

            var name
                = jsonData["name"].Value<string>();

            var groupId
                = jsonData["groupKey"].Value<string>();

            var result
                = new Deprecated_Zone()
                { CloudId = cloudId
                , Name = name
                , SiteCloudId = siteCloudId
                , GroupCloudId = groupId
                };

            return result;
        }

        public override
        void
        WriteJson
        (JsonWriter      writer
        , object         value
        , JsonSerializer serializer)
        {
            var zoneObject
                = (Deprecated_Zone)value;

            // A null Name is written as an empty string, so the name key always holds a string.
            // The other three fields are passed as they are, null included.
            var result = new
            { zoneKey = zoneObject.CloudId
            , name = zoneObject.Name ?? string.Empty
            , siteKey = zoneObject.SiteCloudId
            , groupKey = zoneObject.GroupCloudId
            };

            serializer.Serialize(writer, result);
        }
    }
}
