/*
 * Writes ClsDevice scan data as JSON and never reads it back; ReadJson throws. WriteJson first
 * flattens each test record into a plain object, then serializes one anonymous object. That object
 * carries identity, signal strength, the tests and a composed firmware version.
 */
using System;
using System.Reflection;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zone = ZalviRen.Redbox.Application.Behaviors.Zone;
using System.Collections.Generic;
using ZalviRen.Utils;
using ZalviRen.BluetoothLE.Zone.Comm;
using ClsDynamicData = ZalviRen.BluetoothLE.Zone.Comm.ClsDynamicData;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    /// <summary>
    /// Write-only converter for ClsDevice scan data; reading throws. Enum fields go out as integers
    /// and the firmware version as one "major.minor" string.
    /// </summary>
    public class ClsDeviceConverter : JsonConverter
    {
        private static readonly ILog Log = LogProvider.For<ClsDeviceConverter>();

        public override bool CanConvert(Type objectType)
        {
            // Matches ClsDevice and any type derived from it.
            return typeof(ClsDevice).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            ClsDevice obj = (ClsDevice)value;

            // The list is built fresh on each call, so an empty Tests collection is written as an
            // empty JSON array.
            List<object> testList = new List<object>();
            // Each test is flattened so that TestType and TestResult are written as their integer
            // values rather than enum names.
            foreach (var item in obj.Tests)
            {
                testList.Add(new { TestType = (int)item.TestType, TestEpoch = item.TestEpoch, TestResult = (int)item.TestResult, TestNumber = item.TestNumber });
            }

            // The firmware parts are joined with a dot. For numeric parts 3 and 12 the result is
            // "3.12", and for 3 and 5 it is "3.5", not "3.05". The CICode property goes out under
            // the key CiCode.
            serializer.Serialize(writer,
                new
                {
                    Id = obj.Id,
                    Rssi = obj.Rssi,
                    LastUpdated = obj.LastUpdated,
                    ScanResponseFormatVersion = obj.ScanResponseFormatVersion,
                    CiCode = obj.CICode,
                    BleUuid = obj.BleUuid,
                    Tests = testList,
                    BleVersion = new
                    {
                        AppVersion = $"{obj.FirmwareMajor}.{obj.FirmwareMinor}"
                    }
                });
        }
    }
}
