/*
 * Writes a WrcJalrotraConfigDevice and its WrcInfo as one flat JSON object, and ReadJson throws
 * because reading is not supported. WriteJson copies the id, name, rssi and last update time,
 * formats the WrcInfo numbers as hex strings and turns each WrcInfoFlags bit it uses into its own
 * boolean.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class WrcJalrotraConfigAccessPointConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(WrcJalrotraConfigDevice));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var info = (WrcJalrotraConfigDevice)value;
            var wrcInfo = info.WrcInfo;
            // The hex formats differ: deviceTypes and deviceId use uppercase X4, while
            // deviceSiteId uses lowercase x4. So 0xABC becomes "0ABC" in the first two and "0abc"
            // as a site id. Each boolean is set from its own single flag.
            serializer.Serialize(writer, new
            {
                id = info.Id,
                name = info.Name,
                rssi = info.Rssi,
                lastUpdated = info.LastUpdated,
                infoVersion = wrcInfo.InfoVersion,
                deviceTypes = wrcInfo.DeviceType.ToString("X4"),
                appStackFirmwareVersion = new
                {
                    appVersion = wrcInfo.AppVersion.ToString(),
                    stackVersion = wrcInfo.StackVersion.ToString()
                },
                deviceSiteId = wrcInfo.SiteId.ToString("x4"),
                deviceId = wrcInfo.DeviceId.ToString("X4"),
                extendedBeacon = wrcInfo.Flags.HasFlag(WrcInfoFlags.ExtendedBeacon),
                configurable = wrcInfo.Flags.HasFlag(WrcInfoFlags.ConfigMode),
                hasPassword = wrcInfo.Flags.HasFlag(WrcInfoFlags.Password),
                hasJob = wrcInfo.Flags.HasFlag(WrcInfoFlags.Job),
                configAPTypeAvailable = wrcInfo.Flags.HasFlag(WrcInfoFlags.ShowDeviceType),
            });
        }
    }
}
