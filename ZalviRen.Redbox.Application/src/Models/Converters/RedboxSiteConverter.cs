/*
 * Converts Site objects to and from a flat JSON object with lowercase keys: id, name, company and
 * the address fields. Reading loads the whole object into a JObject and copies each string field.
 * Any details value is kept as re-serialized JSON text in Site.Details. Writing builds an
 * ExpandoObject with the same keys and, only for sites whose ProductType is not None, parses
 * Details back into a nested details object, so the free-form payload round-trips as text.
 */
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class RedboxSiteConverter : JsonConverter
    {
        public override
        bool
        CanConvert
        (Type objectType)
        {
            // IsAssignableFrom makes this converter also claim types derived from Site.
            return typeof(Site).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override
        object
        ReadJson
        (JsonReader      reader
        , Type           objectType
        , object         existingValue
        , JsonSerializer serializer
        )
        {
            JObject jsonData
                = JObject.Load(reader);

            // id may be absent, which gives a null CloudId. The keys read below have no ?. guard,
            // so they are expected to be present.
            string cloudId
                = jsonData["id"]?.Value<string>();

            string name
                = jsonData["name"].Value<string>();

             string company
                = jsonData["company"].Value<string>();

            string address
                = jsonData["address"].Value<string>();

            string city
                = jsonData["city"].Value<string>();

            string state
                = jsonData["state"].Value<string>();

            string country
                = jsonData["country"].Value<string>();

            string zipCode
                = jsonData["zipCode"].Value<string>();

            var result
                = new Site
                { CloudId = cloudId
                , Name = name
                , Company = company
                , Address = address
                , City = city
                , State = state
                , ZipCode = zipCode
                , Country = country
                };

            // The details value, whatever its JSON shape, is stored back as text. For example,
            // {"a":1} becomes the string "{\"a\":1}". When the key is absent, Details is left
            // unset.
            if ( jsonData[ "details" ] != null )
            {
                var detailObject = jsonData[ "details" ].Value<object>();

                result.Details = JsonConvert.SerializeObject(detailObject);
            }

            return result;
        }

        public override
        void
        WriteJson
        (JsonWriter      writer
        , object         value
        , JsonSerializer serializer
        )
        {
            var siteObject
                = (Site)value;

            // An ExpandoObject lets the details key be added conditionally, which a fixed
            // anonymous type cannot do.
            dynamic result = new ExpandoObject();

            result.id = siteObject.CloudId;
            result.name = siteObject.Name;
            result.company = siteObject.Company;
            result.address = siteObject.Address;
            result.city = siteObject.City;
            result.state = siteObject.State;
            result.zipCode = siteObject.ZipCode;
            result.country = siteObject.Country;

            // When ProductType is None, no details key is written at all. Otherwise a null Details
            // is written as an empty object {}. Non-null text is parsed so it is embedded as
            // nested JSON rather than as a quoted string.
            if (siteObject.ProductType != ProductType.None)
            {
                result.details
                    = siteObject.Details != null
                        ? JsonConvert.DeserializeObject(siteObject.Details)
                        : new { };
            }

            serializer.Serialize(writer, result);
        }
    }
}
