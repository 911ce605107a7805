/*
 * Converts PresetSceneToken to and from a JSON object with one field, token, holding the token's
 * text form.
 */
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZalviRen.Redbox.Application
{
    public class PresetSceneTokenConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => (typeof(PresetSceneToken) == objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);
            // The token field is decoded as hex, so a token is restored only when the ToString
            // text stored by WriteJson is hex.
            var bytes = BitHelper.HexToBytes(jo["token"].Value<string>());

            return new PresetSceneToken(bytes);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var o = (PresetSceneToken)value;
            serializer.Serialize(writer, new { token = o.ToString() });
        }
    }
}
