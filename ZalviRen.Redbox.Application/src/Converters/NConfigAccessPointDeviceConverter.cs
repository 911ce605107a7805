/*
 * Writes NConfigDevice values as JSON through a flattened anonymous object. The converter is
 * write-only, so reading a device back with it throws NotSupportedException.
 */
using System;
using System.Reflection;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Converters
{
    public class NConfigAccessPointDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(NConfigDevice).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var apDevice = (NConfigDevice)value;
            serializer.Serialize(writer, new
            {
                apDevice.Id,
                SerialId = apDevice.SerialId.ToString(),
                Name = apDevice.Name ?? "Nio-BT",
                apDevice.Rssi,
                apDevice.DeviceCount,
                DeviceSeconds = Math.Ceiling(apDevice.DeviceSeconds),
                apDevice.PinIsSet,
                apDevice.LastUpdated,
                apDevice.HasError,
                apDevice.IsDiscovering,
                apDevice.IsAircoverFixture
            });
        }
    }
}
