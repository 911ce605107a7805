/*
 * Converts Behavior objects to and from JSON with Newtonsoft.Json. Reading loads the whole object
 * as a JObject, maps its behaviorType string to a BehaviorType and picks the concrete class from
 * that value. The two individual types become IndividuallyControlledBehavior, and any other
 * defined value becomes ControllerAndOutputBehavior. Writing picks the JSON shape from the runtime
 * class, so its key names must match the ones ReadJson looks up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zone = ZalviRen.Redbox.Application.Behaviors.Zone;

namespace ZalviRen.Redbox.Application.Models.Converters
{
	public class BehaviorConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches Behavior and every type derived from it, so the serializer routes subclasses
            // here too.
            return typeof(Behaviors.Behavior).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.Load(reader);
            // A missing channelIndex key gives -1 instead of an exception.
            int channelIndex = jsonObject["channelIndex"] == null ? -1 : jsonObject["channelIndex"].ToObject<int>();
            string serializedBehavior = jsonObject["behaviorType"].ToObject<string>();
            // The ?. operator yields null for an absent zone list. Each list is then used only by
            // the class it belongs to.
            var controllerZones = jsonObject["controllerZones"]?.ToObject<List<Zone>>();
            var outputZones = jsonObject["outputZones"]?.ToObject<List<Zone>>();
            var individualZones = jsonObject["individualZones"]?.ToObject<List<Zone>>();
            Behaviors.Behavior deserializedBehavior = null;
            BehaviorType type = BehaviorTypeConversion.StringToType(serializedBehavior);

            if (type == BehaviorType.IndividualDaylighting
	            || type == BehaviorType.IndividualOccupancy)
            {
	            deserializedBehavior = new IndividuallyControlledBehavior(type)
	            {
		            IndividuallyControlledZones = individualZones
	            };
            }
            else if (Enum.IsDefined(typeof(BehaviorType), type))
            {
                var controllerAndOutputBehavior = new ControllerAndOutputBehavior(type, channelIndex);
				
                // Null or empty lists are not assigned, so the properties keep whatever the
                // constructor set.
                if (controllerZones != null && controllerZones.Count > 0)
                {
                    controllerAndOutputBehavior.ControllerZones = controllerZones;
                }

                if (outputZones != null && outputZones.Count > 0)
                {
                    controllerAndOutputBehavior.OutputZones = outputZones;
                }
                deserializedBehavior = controllerAndOutputBehavior;
            }
            else
            {
                throw new ArgumentException("Invalid Behavior Type");
            }
            return deserializedBehavior;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Object toSerialize;
            if (value is IndividuallyControlledBehavior)
            {
	            var behavior = value as IndividuallyControlledBehavior;

                // This class writes only individualZones, the key ReadJson reads for the
                // individual types.
                toSerialize =
	                new
	                {
		                channelIndex = behavior.ChannelIndex,
		                behaviorType = BehaviorTypeConversion.TypeToString(behavior.Type),
		                individualZones = behavior.IndividuallyControlledZones
	                };
            }
            else if (value is ControllerAndOutputBehavior)
            {
                var behavior = value as ControllerAndOutputBehavior;
                // An instance with no controller zones is rejected before any JSON is written.
                if (behavior.ControllerZones.Count == 0)
                {
                    throw new ArgumentException("ControllerZones cannot be empty");
                }
                toSerialize =
                    new
                    {
                        channelIndex = behavior.ChannelIndex,
                        behaviorType = BehaviorTypeConversion.TypeToString(behavior.Type),
                        controllerZones = behavior.ControllerZones,
                        outputZones = behavior.OutputZones
                    };
            }
            else
            {
                throw new ArgumentException("Invalid Behavior Class Type");
            }
            // The anonymous object is not a Behavior, so CanConvert is false for it and the
            // serializer writes it with its default contract.
            serializer.Serialize(writer, toSerialize);
        }
    }
}
