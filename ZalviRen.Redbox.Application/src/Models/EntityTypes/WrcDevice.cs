/*
 * Holds a mesh lighting device record from cloud JSON and converts it to the application
 * WrcDevice. Scalar fields are cast or wrapped directly. Two nested JSON strings, the per-element
 * states and the settings, are expanded by private parsers into dictionaries and a
 * SettingsOverlay. Both parsers log and swallow exceptions, returning whatever they built before
 * the error, so bad text yields an empty or partial result rather than a failed conversion. The
 * status flags are excluded from JSON and only copied across in memory.
 */
using ZalviRen.Redbox.Application.Behaviors.WRC;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using static ZalviRen.WRC.Core.Devices.DeviceCodes;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class WrcDevice : CloudEntityBase<ApplicationTypes.WrcDevice>
    {
        private static readonly ILog Log = LogProvider.For<WrcDevice>();

        /// <summary>
        /// The device's 128-bit UUID.
        /// </summary>
        [JsonProperty("uuid")]
        public string UUID { get; set; }

        /// <summary>
        /// The device's cloud key.
        /// </summary>
        [JsonProperty("deviceKey")]
        public string DeviceKey { get; set; }

        /// <summary>
        /// The device's group cloud key.
        /// </summary>
        [JsonProperty("groupKey")]
        public string GroupCloudId { get; set; }

        /// <summary>
        /// The type of WRC device.
        /// </summary>
        [JsonProperty("deviceType")]
        public int DeviceType { get; set; }

        /// <summary>
        /// The timestamp of this device.
        /// </summary>
        [JsonProperty("version")]
        public override string Version { get; set; }

        /// <summary>
        /// The Composition Data. Stored as a JSON string.
        /// </summary>
        [JsonProperty("compositionDataPage0")]
        public string PrimaryCompositionData { get; set; }

        /// <summary>
        /// The primary unicast index of the device
        /// </summary>
        [JsonProperty("unicastIndex")]
        public int UnicastIndex { get; set; }

        /// <summary>
        /// The device's internal flags payload. Stored as JSON.
        /// </summary>
        [JsonProperty("deviceFlags")]
        public string DeviceFlags { get; set; }

        /// <summary>
        /// A JSON object containing Opcode arrays, one per element index on a node.
        /// </summary>
        [JsonProperty("statesByIndex")]
        public string StatesByIndex { get; set; }

        /// <summary>
        /// A JSON object containing all device settings, indexed by setting enum
        /// and its configuration.
        /// </summary>
        [JsonProperty("settings")]
        public string Settings { get; set; }

        /// <summary>
        /// The overall device settings CRC. This may be enough to determine if revalidation
        /// of the device is necessary.
        /// </summary>
        [JsonProperty("settingsCRC")]
        public string SettingsCRC { get; set; }

        /// <summary>
        /// The device's current application version.
        /// </summary>
        [JsonProperty("applicationVersion")]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// The device's current stack version.
        /// </summary>
        [JsonProperty("stackVersion")]
        public string StackVersion { get; set; }

        /// <summary>
        /// A enum flag set of status flags of the device.
        /// </summary>
        [JsonIgnore]
        public WrcDeviceStatus WrcDeviceStatusFlags { get; set; }

        public override ApplicationTypes.WrcDevice ToAppType()
        {
            // Empty or whitespace composition data and empty device flags map to null. A negative
            // UnicastIndex means no address, so -1 gives null while 0 gives a UnicastAddress built
            // from 0.
            return new ApplicationTypes.WrcDevice
            {
                CloudId = Id,
                UUID = UUID,
                DeviceKey = DeviceKey,
                GroupCloudId = GroupCloudId,
                DeviceType = (DeviceCode)DeviceType,
                Version = Version.StringToTimeStamp(),
                PrimaryCompositionData = string.IsNullOrWhiteSpace(PrimaryCompositionData) ? null : new CompositionDataPage0(PrimaryCompositionData),
                PrimaryUnicastAddress = UnicastIndex < 0 ? null : new UnicastAddress(UnicastIndex),
                FlagsPayload = string.IsNullOrEmpty(DeviceFlags) ? null : new DeviceFlagsDataPayload(DeviceFlags),
                StatesByOpcodeByElementIndex = ParseStatesByIndex(),
                Settings = ParseSettings(),
                SettingsCRC = SettingsCRC,
                ApplicationVersion = new Version(ApplicationVersion),
                StackVersion = new Version(StackVersion),
                WrcDeviceStatusFlags = WrcDeviceStatusFlags
            };
        }

        /// <summary>
        /// Expects an object keyed by element index whose values map opcode strings to arrays of
        /// integer states. For example, {"0": {"&lt;opcode&gt;": [1, 2]}} becomes element 0 with
        /// that opcode mapped to states 1 and 2. Entries are added as they are read, so a failure
        /// part-way returns the elements already finished.
        /// </summary>
        private Dictionary<int, Dictionary<Opcode, List<State>>> ParseStatesByIndex()
        {
            var ret = new Dictionary<int, Dictionary<Opcode, List<State>>>();

            try
            {
                // A null StatesByIndex makes this parse throw, which ends in the general catch
                // below and leaves the result empty.
                var objs = JObject.Parse(StatesByIndex);
                var json = objs.ToObject<Dictionary<string, JObject>>();

                foreach (var kvp in json)
                {
                    var index = kvp.Key;
                    var jobj = kvp.Value;

                    // A key that is not an integer throws FormatException here, which is not a
                    // JsonException and so is logged as a critical failure.
                    var elementIndex = int.Parse(index);
                    var ops = jobj.ToObject<Dictionary<string, List<int>>>();

                    ret[elementIndex] = new Dictionary<Opcode, List<State>>();

                    foreach (var kvpops in ops)
                    {
                        var opstr = kvpops.Key;
                        var opstates = kvpops.Value;

                        var opcode = new Opcode(opstr);
                        // Each integer is cast straight to State, so values without a named state
                        // are kept as they are.
                        ret[elementIndex][opcode] = opstates.Select(value => (State)value).ToList();
                    }
                }
            }
            catch (JsonException ex)
            {
                // Handles JSON syntax and conversion errors. The compiler requires this handler to
                // come before the general one, which catches everything else, such as bad index
                // keys.
                Log.Error($"Failed to parse StatesByIndex: {ex}");
            }
            catch (Exception ex)
            {
                Log.Error($"Critically failed to parse StatesByIndex: {ex}");
            }

            return ret;
        }

        /// <summary>
        /// Case-insensitive enum lookup shared by the broadcast and tracking sections.
        /// Enum.TryParse also accepts numeric strings, so "1" yields the value 1 whether or not a
        /// member defines it.
        /// </summary>
        private bool TryParseBroadcastType(string name, out BroadcastType type)
        {
            return Enum.TryParse(name, true, out type);
        }

        /// <summary>
        /// Expects three sections. settingsValue maps property names to integers.
        /// broadcastAddresses maps broadcast-type names to tables of index keys to objects carrying
        /// addressString. trackingAddresses maps broadcast-type names to arrays of objects with
        /// channelNumber. Names that do not parse to a DeviceProperty or BroadcastType are skipped
        /// without logging.
        /// </summary>
        private SettingsOverlay ParseSettings()
        {
            var ret = new SettingsOverlay();
            DeviceProperty prop;
            BroadcastType bcasttype = BroadcastType.Default;

            try
            {
                // All three sections are read before any is applied. If one is missing, its
                // indexer returns null, the ToObject call on it throws, and the overlay comes back
                // empty.
                var jobj = JObject.Parse(Settings);
                var settingsvalue = jobj["settingsValue"].ToObject<Dictionary<string, int>>();
                var bcast = jobj["broadcastAddresses"].ToObject<Dictionary<string, JObject>>();
                var track = jobj["trackingAddresses"].ToObject<Dictionary<string, JArray>>();

                foreach (var kvp in settingsvalue)
                {
                    var propname = kvp.Key;
                    var propval = kvp.Value;

                    if (Enum.TryParse(propname, true, out prop))
                    {
                        ret.SettingsValue[prop] = propval;
                    }
                }

                foreach (var kvp in bcast)
                {
                    var typename = kvp.Key;
                    var addrsbytable = kvp.Value;

                    if (TryParseBroadcastType(typename, out bcasttype))
                    {
                        // Each table key is parsed as an integer and each entry's addressString is
                        // wrapped in an Address. A non-numeric key or a missing addressString
                        // throws and abandons everything not yet added.
                        ret.BroadcastAddresses.Add(bcasttype, addrsbytable.ToObject<Dictionary<string, JObject>>().ToDictionary(
                            entry => int.Parse(entry.Key),
                            entry => new Address((entry.Value["addressString"]).ToString())
                        ));
                    }
                }

                foreach (var kvp in track)
                {
                    var typename = kvp.Key;
                    var addrs = kvp.Value;

                    if (TryParseBroadcastType(typename, out bcasttype))
                    {
                        // A new set is created for each tracking type, and each array item's
                        // channelNumber becomes a GroupAddress through FromChannelNumber.
                        ret.TrackingAddresses.Add(bcasttype, new HashSet<GroupAddress>());

                        foreach (var token in addrs)
                        {
                            ret.TrackingAddresses[bcasttype].Add(GroupAddress.FromChannelNumber(token["channelNumber"].ToObject<int>()));
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                // Both handlers put the raw Settings text into the log along with the exception.
                Log.Error($"Failed to parse Settings ({Settings}): {ex}");
            }
            catch (Exception ex)
            {
                Log.Error($"Critically failed to parse Setting ({Settings})s: {ex}");
            }

            return ret;
        }
    }
}
