/*
 * Converts BehaviorGroup objects to and from JSON for Newtonsoft.Json. Reading loads the whole
 * object and converts its named properties with the same serializer, and writing emits a fixed set
 * of the group's properties through an anonymous object.
 */
using System.Collections.Generic;
using System.Reflection;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalviRen.Redbox.Application.Converters
{
    public class BehaviorGroupConverter : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            // Matches BehaviorGroup and any type derived from it.
            return typeof(BehaviorGroup).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);

            // The null-conditional access leaves a value null when its property is absent from the
            // JSON, rather than throwing.
            var poleDict = jo["poles"]?.ToObject<Dictionary<string, List<int>>>(serializer);
            var deletedDeviceDict = jo["deletedDevices"]?.ToObject<Dictionary<string, List<int>>>(serializer);
            var behaviorDict = jo["behaviors"]?.ToObject<Dictionary<BehaviorType, BehaviorValues>>(serializer);
            var modes = jo["wallPodButtonModes"]?.ToObject<List<int>>(serializer);

            return new BehaviorGroup { Behaviors = behaviorDict, WallPodButtonModes = modes };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var behaviorGroup = (BehaviorGroup)value;
            // Serializing an anonymous object instead of the group itself keeps this converter
            // from being picked again for the same value.
            serializer.Serialize(writer, new
            {
                behaviorGroup.Behaviors,
                behaviorGroup.Poles,
                behaviorGroup.DeletedDevices,
                behaviorGroup.WallPodButtonModes
            });
        }
    }
}
