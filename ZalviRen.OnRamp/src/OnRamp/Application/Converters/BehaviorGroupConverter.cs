/*
 * Converts a behavior group to and from a JSON object with four keys: behaviors, poles,
 * deletedDevices and wallPodButtonModes. Writing serializes the group's properties under those
 * names, and reading builds a new BehaviorGroup from the same keys.
 */
using System;
using System.Reflection;
using ZalviRen.OnRamp.Application.BehaviorProgramming;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalviRen.OnRamp.Application.Converters
{
    public class BehaviorGroupConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(BehaviorGroup).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var group = (BehaviorGroup) value;
            serializer.Serialize(writer, new
			{
				behaviors = group.Behaviors,
				poles = group.Poles,
				deletedDevices = group.DeletedDevices,
                wallPodButtonModes = group.WallPodButtonModes
			});
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            // Each key must be present, because a missing key gives a null token and calling
            // ToObject on it throws a NullReferenceException.
            var poles = jsonObject["poles"].ToObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>>();
            var deletedDevices = jsonObject["deletedDevices"].ToObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>>();
            // The behavior keys are parsed into BehaviorType values, so a key that the enum does
            // not define fails deserialization.
            var behaviors = jsonObject["behaviors"].ToObject<System.Collections.Generic.Dictionary<BehaviorType, BehaviorValues>>();
            var wallPodButtonModes = jsonObject["wallPodButtonModes"].ToObject<System.Collections.Generic.List<int>>();
            // Only these four properties are set, and every other property of the group keeps its
            // default value.
            return new BehaviorGroup
            {
                Poles = poles,
                DeletedDevices = deletedDevices,
                Behaviors = behaviors,
                WallPodButtonModes = wallPodButtonModes
            };
        }
    }
}
