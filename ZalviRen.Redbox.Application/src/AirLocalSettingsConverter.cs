/*
 * Converts WideBitmaskChannelPayload to and from a JSON object that holds flags as an integer and
 * payloadData as a string.
 */
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Restores WideBitmaskChannelPayload settings to decouple the sensor payload from JSON serialization and 
    /// facilitate inter-device backup/restore.
    /// </summary>
    public class AirLocalSettingsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => (typeof(WideBitmaskChannelPayload) == objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);
            // The integer is cast to GlobalPoleFlags and the payloadData text is decoded as hex,
            // so a round trip rebuilds the payload only if the ToString text written by WriteJson
            // is that same hex.
            var flags = jo["flags"].Value<int>();
            var bytes = BitHelper.HexToBytes(jo["payloadData"].Value<string>());

            return new WideBitmaskChannelPayload((nLight.SensorNet.Settings.GlobalPoleFlags)flags, bytes);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var o = (WideBitmaskChannelPayload)value;
            // The anonymous object is written through the given serializer, so its settings apply
            // to both field values.
            serializer.Serialize(writer, new { flags = o.Flags, payloadData = o.ToString() });
        }
    }
}
