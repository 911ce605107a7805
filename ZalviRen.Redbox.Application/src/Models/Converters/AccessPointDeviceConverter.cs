/*
 * Serializes a RedboxDevice into a flat JSON object with nested Capabilities and BleVersion
 * objects. It only writes; any attempt to read throws. WriteJson reads the Capabilities and Flags
 * bit sets and turns single bits into booleans. It then passes one anonymous object to the
 * serializer, so the serializer's own settings apply to every property.
 */
using System;
using System.Reflection;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zone = ZalviRen.Redbox.Application.Behaviors.Zone;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    /// <summary>
    /// Write-only converter for RedboxDevice; the capability block is derived from the Capabilities
    /// and Flags bit sets.
    /// </summary>
    public class AccessPointDeviceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches RedboxDevice and any type derived from it, so subclasses are also written
            // through this converter.
            return typeof(RedboxDevice).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Deserializing is unsupported, so reading JSON into a RedboxDevice through this
            // converter always throws.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The direct cast relies on CanConvert having matched; a value of any other type fails
            // with InvalidCastException.
            var obj = (RedboxDevice)value;

            // HasFlag is true only when every bit of the named flag is set. For example,
            // Capabilities of Group|Wireless makes both isWireless and isGroup true, which sets
            // isBatteryPowered and clears isOriginalAp.
            var isWireless = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.Wireless);
            var isGroup = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.Group);

            // Group without Wireless is reported as a networked proxy and Group with Wireless as
            // networked battery powered, so at most one of the two is ever true.
            var isOriginalAp = isGroup && !isWireless;
            var isBatteryPowered = isGroup && isWireless;

            // GroupId and NetworkAddress are written in their string form through interpolation.
            // The two top-level IsGrouped… properties are always false; the values derived above
            // appear only inside Capabilities. IsPendingDeviceAck is the inverse of the
            // NxtCompatible flag, so a device without that flag reports true.
            serializer.Serialize(writer,
                new
                {
                    Id = obj.Id,
                    Name = obj.Name,
                    Rssi = obj.Rssi,
                    LastUpdated = obj.LastUpdated,
                    EmergencyBypass = obj.Flags.HasFlag(RedboxDeviceFlags.EmergencyLightingBypassedOrNonEmergency),
                    IsMultipleGroupsDetectedOrIdle1 = obj.Flags.HasFlag(RedboxDeviceFlags.MultipleGroupsDetectedOrIdle1),
                    IsUnknown = obj.IsUnknown,
                    IsGrouped = obj.IsGrouped,
                    IsNewer = obj.IsNewer,
                    GroupId =  $"{obj.GroupId}",
                    ScanResponseFormatVersion = obj.ScanResponseFormatVersion,
                    IsGroupedBatteryPoweredAndNetworked = false,
                    IsGroupedOriginalAccessPoint = false,
                    MacId = obj.MacId,
                    NetworkAddress =   $"{obj.NetworkAddress}",
                    SupportsOta = obj.SupportsOta,
                    Capabilities = new
                    {
                        IsNetworkedProxy = isOriginalAp,        // Group & No Wireless
                        IsBatteryPowered = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.BatteryPowered),
                        IsEdgeDevice = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.EdgeDevice),
                        IsWirelessNetworked = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.Networked),
                        IsPendingDeviceAck = !obj.Flags.HasFlag(RedboxDeviceFlags.NxtCompatible),
                        IsWorking = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.Working),
                        SupportsGeneration2 = obj.Capabilities.HasFlag(RedboxDeviceCapabilities.Generation2),
                        IsNetworkedBatteryPowered = isBatteryPowered // Group & Wireless
                    },
                    BleVersion = new
                    {
                        AppVersion = obj.AppVersion,
                        BleVersion = obj.BleVersion
                    }
                });
        }
    }
}
