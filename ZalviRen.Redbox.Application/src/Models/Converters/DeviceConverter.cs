/*
 * Converts Device objects to and from JSON with Newtonsoft.Json. Reading builds a Device from the
 * id, label, siteId and groupId members, and keeps any "details" subtree as raw JSON text. Writing
 * builds a dynamic object whose members depend on ProductType. Type 0 gets the full hardware,
 * feature and firmware description. Type 2 gets siteId, uuid and a details object parsed back from
 * that stored text, and other types get only id, label and groupId.
 */
using System;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.CLS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Dynamic;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class DeviceConverter : JsonConverter
    {
        private static readonly ILog Log = LogProvider.For<DeviceConverter>();

        /// <summary>
        /// Exact type match only, so types derived from Device are not handled by this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(Device) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
			var d = JObject.Load(reader);

            var id = d["id"].Value<string>();
            var label = d["label"].Value<string>();
			var siteId = d["siteId"].Value<string>();
			var groupId = d["groupId"].Value<string>();
			// Only these four members are read; every other top-level member of the input is
			// ignored.
			var deserializedObject = new Device
			{
				CloudId = id,
				GroupCloudId = groupId,
				SiteCloudId = siteId,
				Label = label
			};

			// Only include "details" information if it is present in the original string
			if (d["details"] != null)
			{
				// The subtree is turned back into JSON text, so Details always holds a JSON string
				// rather than a token tree.
				object origDeviceDetails = d["details"].Value<object>();
				deserializedObject.Details = JsonConvert.SerializeObject(origDeviceDetails);
			}

			return deserializedObject;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var device = (Device)value;

	        string idString = device.CloudId;

	        // For switches the reported pole count is the number of wallpod buttons: with four
	        // wallpod indices poleCount is 4, whatever PoleCount says. The value is written only
	        // for product type 0.
	        int poleCount = device.PoleCount;
			if (device.IsSwitch)
			{
				poleCount = device.WallpodButtonIndices.Count;
			}

			// An ExpandoObject lets members be added per product type, and the serializer writes
			// each added member as a JSON property.
			dynamic jsonObject = new ExpandoObject();
	        jsonObject.id = idString;
	        // A null label is written as an empty string, not as null.
	        jsonObject.label = device.Label ?? string.Empty;
	        jsonObject.groupId = device.GroupCloudId;

			if (device.ProductType == 0)
			{
				// gridId repeats the group id under a second name.
				jsonObject.gridId = device.GroupCloudId;
				jsonObject.model = device.ModelNameAndDateCodePayload?.GetModelName() ?? string.Empty;
				jsonObject.name = device.Name;
				jsonObject.broadcastingPoles = device.BroadcastingPoleCount;
				jsonObject.trackingPoleCount = device.TrackingPoleCount;
				jsonObject.poleCount = poleCount;
				jsonObject.sceneButtonIndices = device.SceneButtonIndices;
				jsonObject.wallpodButtonIndices = device.WallpodButtonIndices;
				// A device without group coordinates is written at 0,0.
				jsonObject.x = device.GroupCoordinates?.X ?? 0;
				jsonObject.y = device.GroupCoordinates?.Y ?? 0;
				jsonObject.revision = device.Revision;
				jsonObject.firmwareNumber = device.FirmwareNumber;
				jsonObject.isCommissioned = device.IsCommissioned;
				jsonObject.isNetworked = device.IsNetworked;
				jsonObject.isNewer = device.IsNewer;
				jsonObject.triggerEffectCapacity = device.MultipliedTriggerEffectCapacity;
				jsonObject.controlLayout = device.ControlLayout;
				jsonObject.macId = device.MacId;
				jsonObject.vlcId = device.VlcIndex;
				jsonObject.vlcPrimaryId = device.VlcPrimaryId;
				// Boxing to object lets the null-conditional apply, so a missing address is
				// written as null.
				jsonObject.networkAddress = ((object)device.NetworkAddress)?.ToString();
				// Written as a nested "features" object. supportsTrimSlider and
				// supportsAccessoryControl are constants, and isBatteryPowered is the inverse of
				// IsLinePowered.
				jsonObject.features = new
				{
					isSwitch = device.IsSwitch,
					isSceneSelector = device.IsSceneSelector,
					hasPhotocell = device.HasPhotocell,
					supportsAutoSetPoint = device.SupportsAutoSetPoint,
					hasOccupancySensor = device.HasOccupancySensor,
					supportsIps = device.SupportsIps,
					hasOutput = device.HasOutput,
					hasRelay = device.HasRelay,
					isBridge = device.IsBridge,
					isDimmable = device.IsDimmable,
					isBatteryPowered = !(device.IsLinePowered),
					hasLiteralOutput = device.HasLiteralOutput,
					nLaApiVersion = (int)device.nLaApiVersion,
					hasMicrophonics = device.HasMicrophonics,
					hasDigitalTrim = device.HasDigitalTrim,
					hasLowVoltageTrim = device.HasLowVoltageTrim,
					hasPcdTrim = device.HasPcdTrim,
					hasPcd277Trim = device.HasPcd277Trim,
					supportsTrimSlider = true,
					supportsAccessoryControl = false,
					hasDownstreamDevice = device.HasDownstreamDevice,
					supportsScenePhase2 = device.SupportsScenePhase2,
					supportsPirSensitivity = device.SupportsPirSensitivity,
					supportsNLaRepeater = device.SupportsNLaRepeater,
					supportsOpenOffice = device.SupportsOpenOffice,
					supportsFadeOffTime = device.SupportsFadeOffTime,
					supportsDimAfterTimeout = device.SupportsDimAfterTimeout,
					isOutdoor = device.IsOutdoor,
					hasStm32L07Firmware = device.HasSTM32L07Firmware,
					hasMaxZonM5Firmware = device.HasMAXZONM5Firmware,
					isExternalSensorOnline = device.IsExternalSensorOnline,
					isSystemInput = device.IsSystemInput
				};
				jsonObject.firmwareVersions = new
				{
					app = device.AppFirmware,
					ble = device.BleFirmware,
					ext = device.ExtFirmware
				};
			}
			else if (device.ProductType == 2)
			{
                jsonObject.siteId = device.SiteCloudId;

                // Set first so that an empty details object is still written if the parsing below
                // fails.
                jsonObject.details = new ExpandoObject();
                jsonObject.uuid = device.MacId ?? string.Empty;

				try
				{
					// Malformed Details text throws a JsonException, which is caught below.
					var deviceDetails = JsonConvert.DeserializeObject<Dictionary<string, object>>(device.Details);

					// The same Details text is parsed a second time for history. On success the
					// parsed history replaces the raw "history" entry; on failure the raw entry is
					// kept and the failure is logged.
					if (DeviceHistoryEntry.TryParseDeviceHistory(device.Details, out var history, out _))
					{
						deviceDetails["history"] = history;
					}
					else
					{
						Log.Error("Failed to parse device history " + idString + ": " + device.Details);
					}

					jsonObject.details = deviceDetails;
				}
                catch (JsonException ex)
                {
                    // Parse failures are tracked and logged but not rethrown, so the device is
                    // still written with empty details.
                    AppAnalytics.TrackException(ex, "Failed to parse device converter details " + idString);
                    Log.Error(string.Format("Device converter details {0} value is invalid: {1}", idString, value));
                }
                catch(Exception ec)
                {
                    AppAnalytics.TrackException(ec, "Failed to parse device converter details " + idString);
                    Log.Error(string.Format("Device converter details {0} value is bad: {1}", idString, value));
                }
			}
            // Writing through the given serializer applies its settings and converters to the
            // whole built object.
            serializer.Serialize(writer, jsonObject);
        }

    }
}
