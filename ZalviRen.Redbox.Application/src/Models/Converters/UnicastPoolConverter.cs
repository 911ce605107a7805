/*
 * Converts a UnicastAddressPool to and from JSON of the form {unicastIndices: [{low, high}, ...]},
 * where each entry is one contiguous block of addresses. ReadJson expands each block into a list
 * of UnicastAddress and adds it to a new pool. WriteJson reduces each list to an AddressIndices,
 * which keeps only its first and last index.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class UnicastPoolConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(UnicastAddressPool));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            var pool = new UnicastAddressPool();
            foreach(var up in jsonObject["unicastIndices"])
            {
                var low = (int) up["low"].Value<int>();
                // Both ends are inclusive, so low 5 and high 8 give a count of 4 and the addresses
                // 5, 6, 7 and 8. If high is below low - 1, the count is negative and
                // Enumerable.Range throws.
                var count = ((int) up["high"].Value<int>()-low)+1;
                pool.Add(Enumerable.Range(low, count).Select((addr) => new UnicastAddress(addr)).ToList());
            }
            return pool;

        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var addrIndices = new List<AddressIndices>(((UnicastAddressPool)value).Select((up) =>new AddressIndices(up)));
            var w = new { unicastIndices = addrIndices };
            serializer.Serialize(writer, w);
        }
    }

    public class AddressIndices
    {
        public AddressIndices(List<UnicastAddress> list)
        {
            // First and Last throw on an empty list, so every block must hold at least one
            // address. The indices between the ends are not stored.
            Low = list.First().Index;
            High = list.Last().Index;
        }
        public int Low { get; set; }
        public int High { get; set; }

        public int BlockSize()
        {
            return (High-Low)+1;
        }
    }
}
