/*
 * Writes a DeviceDiscoveryInfo, or any type derived from it, as JSON for output only. The Flags
 * enum is expanded into a fixed set of named booleans, one per error reason, before the object is
 * handed back to the serializer.
 */
using ZalviRen.Redbox.Application.Models.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class DeviceDiscoveryInfoConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Uses an assignability check, so subclasses of DeviceDiscoveryInfo are also written
            // by this converter.
            return typeof(DeviceDiscoveryInfo).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading a matched type through this converter throws, so it can only be used for
            // serializing.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var data = (DeviceDiscoveryInfo)value;
            // Each key is always present, so readers never have to deal with a missing flag. For
            // example, Flags = NotCommissioned | VertexOffline gives notCommissioned and
            // vertexOffline true and the other six false.
            var flags = new Dictionary<string, bool>
            {
                { "notCommissioned", data.Flags.HasFlag(ErrorReasons.NotCommissioned) },
                { "incompatibleFirmware", data.Flags.HasFlag(ErrorReasons.IncompatibleFirmware) },
                { "rfChannelMismatch", data.Flags.HasFlag(ErrorReasons.RfChannelMismatch) },
                { "cannotContactDevice", data.Flags.HasFlag(ErrorReasons.CannotContactDevice) },
                { "malformedMetadata", data.Flags.HasFlag(ErrorReasons.MalformedMetadata) },
                { "cannotContactEdgeDevice", data.Flags.HasFlag(ErrorReasons.CannotContactEdgeDevice) },
                { "vertexOffline", data.Flags.HasFlag(ErrorReasons.VertexOffline) },
                { "unexpected", data.Flags.HasFlag(ErrorReasons.Unexpected) }
            };
            // The anonymous object is serialized with the same serializer, so its settings apply
            // to the nested values.
            serializer.Serialize(writer, new
            {
                DeviceId = data.DeviceId,
                Succeeded = data.Succeeded,
                Flags = flags,
                Info = data.Info.ToArray()
            });
        }
    }
}
