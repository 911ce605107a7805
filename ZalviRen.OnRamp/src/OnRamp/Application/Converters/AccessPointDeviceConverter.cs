/*
 * Writes an access point device to JSON as a fixed set of camel-cased fields. Reading is not
 * supported.
 */
using System;
using System.Reflection;
using ZalviRen.OnRamp.Application.Models;
using Newtonsoft.Json;

namespace ZalviRen.OnRamp.Application.Converters
{
    public class AccessPointDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches AccessPointDevice and any type derived from it.
            return typeof(AccessPointDevice).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var d = (AccessPointDevice) value;
            serializer.Serialize(writer, new
            {
            	id = d.Id,
            	serialId = d.SerialId,
                name = d.Name,
                rssi = d.Rssi,
                deviceCount = d.DeviceCount,
				deviceSeconds = Math.Ceiling(d.DeviceSeconds),
				pinIsSet = d.PinIsSet,
                lastUpdated = d.LastUpdated,
                hasError = d.HasError,
                isDiscovering = d.IsDiscovering,
                isAircoverFixture = d.IsAircoverFixture
            });
        }
    }
}
