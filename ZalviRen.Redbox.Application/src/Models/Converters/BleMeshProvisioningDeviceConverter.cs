/*
 * Two write-only Newtonsoft.Json converters flatten a BLE mesh device and its WrcInfo record into
 * a single JSON object. Each WriteJson casts the value and builds an anonymous object from the
 * device's own fields. It adds hex-formatted ids, app and stack version strings, and one boolean
 * per WrcInfoFlags bit, then hands the object back to the serializer. ReadJson throws
 * NotSupportedException, so these converters serve output only. The proxy variant differs only by
 * also emitting the device's NetworkId.
 */
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class BleMeshProvisioningDeviceConverter : JsonConverter
    {
        public override
        bool
        CanConvert
        (Type objectType)
        {
            // This is an exact type match, so types derived from BleMeshProvisioningDevice are not
            // claimed by this converter.
            return typeof(BleMeshProvisioningDevice) == objectType;
        }

        public override
        object
        ReadJson
        (JsonReader      reader
        , Type           objectType
        , object         existingValue
        , JsonSerializer serializer)
        {
            // Deserializing a BleMeshProvisioningDevice through a serializer that holds this
            // converter always throws.
            throw new NotSupportedException();
        }

        public override
        void
        WriteJson
        ( JsonWriter     writer
        , object         value
        , JsonSerializer serializer)
        {
            var device = (BleMeshProvisioningDevice)value;

            // Every property after LastUpdated below is read from this record.
            var info = device.WrcInfo;

            // "X4" pads to four uppercase hex digits, so a value of 26 becomes "001A". Site uses
            // lowercase "x4", so 0xAB2F is written "ab2f" while Device would give "AB2F". Each
            // flag is tested with HasFlag and written as its own boolean.
            var result = new
            { device.Id
            , device.Name
            , device.Rssi
            , device.LastUpdated
            , Version = info.InfoVersion
            , DeviceType = info.DeviceType.ToString("X4")
            , AppVersion = new { App = info.AppVersion.ToString(), Stack = info.StackVersion.ToString() }
            , Site = info.SiteId.ToString("x4")
            , Device = info.DeviceId.ToString("X4")
            , Available = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.Available)
            , RequestPay = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.PayForConnection)
            , LowBattery = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.LowBattery)
            , Problem = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.ProblemDetected)
            , Busy = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.InUse)
            };

            // Passing the anonymous object back through the given serializer applies that
            // serializer's settings to it. Because its type is not BleMeshProvisioningDevice, this
            // converter is not re-entered.
            serializer.Serialize(writer, result);
        }
    }

    public class BleMeshProxyDeviceConverter : JsonConverter
    {
        public override
        bool
        CanConvert
        (Type objectType)
        {
            // This is an exact type match, as in the provisioning converter.
            return typeof(BleMeshProxyDevice) == objectType;
        }

        public override
        object
        ReadJson
        (JsonReader      reader
        , Type           objectType
        , object         existingValue
        , JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override
        void
        WriteJson
        ( JsonWriter     writer
        , object         value
        , JsonSerializer serializer)
        {
            var device = (BleMeshProxyDevice)value;

            var info = device.WrcInfo;

            // The output has the same shape as the provisioning device output, with NetworkId
            // inserted after AppVersion.
            var result = new
            { device.Id
            , device.Name
            , device.Rssi
            , device.LastUpdated
            , Version = info.InfoVersion
            , DeviceType = info.DeviceType.ToString("X4")
            , AppVersion = new { App = info.AppVersion.ToString(), Stack = info.StackVersion.ToString() }
            , device.NetworkId
            , Site = info.SiteId.ToString("x4")
            , Device = info.DeviceId.ToString("X4")
            , Available = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.Available)
            , RequestPay = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.PayForConnection)
            , LowBattery = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.LowBattery)
            , Problem = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.ProblemDetected)
            , Busy = info.Flags.HasFlag(BluetoothLE.Zone.Comm.WrcInfoFlags.InUse)
            };

            serializer.Serialize(writer, result);
        }
    }
}
