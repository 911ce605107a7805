using System;
using System.Reflection;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Converters
{
    /// <summary>
    /// Write-only converter for the nConfig control sent with "controlsLoaded". Control poles are
    /// not claimed, since the UI sends them back to TestScene and TestAllScenes.
    /// </summary>
    public class ControlsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Control).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // This converter is write-only.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var control = (Control)value;
            // An anonymous object keeps the serializer from calling back into this converter.
            serializer.Serialize(writer, new
            {
                control.DevicePoles,
                control.DimValue,
                control.IsAverage,
                control.DimState
            });
        }
    }
}
