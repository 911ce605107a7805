/*
 * Application model of a WRC mesh node that stores provisioning data, composition data, flags and
 * settings. It derives element and model lookups from the composition data and answers role
 * questions such as output, switch, sensor, occupancy or photocell. Lookups are built lazily and
 * cached in private fields. ResetFields clears those caches along with states and settings, so
 * after PrimaryCompositionData or PrimaryUnicastAddress is replaced with another non-null value,
 * it must be called before the lookups show the new data. ToEntityType flattens everything into
 * strings, numbers and JSON for storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application.Behaviors.WRC;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using static ZalviRen.WRC.Core.Devices.DeviceCodes;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Nodes.Enums;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class WrcDevice : ApplicationTypeBase<EntityTypes.WrcDevice>
    {
        /// <summary>
        /// Cache behind ElementsByIndex. It is built on first read and dropped when a read finds no
        /// composition data or when ResetFields runs.
        /// </summary>
        private Dictionary<int, Element> _elementsByIndex;
        /// <summary>
        /// Cache behind ModelIdsByUnicastAddress, with the same lifetime rules as the element
        /// cache.
        /// </summary>
        private Dictionary<UnicastAddress, List<ModelId>> _modelIdsByUnicastAddress;

        public string GroupCloudId { get; set; }
        public string UUID { get; set; }
        public string DeviceKey { get; set; }
        public UnicastAddress PrimaryUnicastAddress { get; set; }
        public CompositionDataPage0 PrimaryCompositionData { get; set; }
        public DeviceFlagsDataPayload FlagsPayload { get; set; }
        public WrcDeviceStatus WrcDeviceStatusFlags { get; set; }
        /// <summary>
        /// An aggregate of all the settings as defined by this class and the Device Settings protocol.
        /// </summary>
        public SettingsOverlay Settings { get; set; } = new SettingsOverlay();

        /// <summary>
        /// A dictionary keyed off of the element index (starting at 0) with the value equal to the element representation
        /// </summary>
        public Dictionary<int, Element> ElementsByIndex
        {
            get
            {
                // With no composition data, the cache is cleared and an empty dictionary is
                // returned, so this getter does not return null.
                if (PrimaryCompositionData == null)
                {
                    _elementsByIndex = null;
                }
                else if (_elementsByIndex == null)
                {
                    _elementsByIndex = new Dictionary<int, Element>();
                    // Keys are positions in PrimaryCompositionData.Elements, so the first element
                    // is index 0 and the indices have no gaps.
                    var valuesWithIndex = PrimaryCompositionData.Elements.Select((value, i) => new { i, value });
                    foreach (var e in valuesWithIndex)
                    {
                        _elementsByIndex.Add(e.i, e.value);
                    }
                }

                return _elementsByIndex ?? new Dictionary<int, Element>();
            }
        }

        /// <summary>
        /// A dictionary keyed off of the absolute unicast address which is relative to this devices primary unicast address.
        /// The values are a list of ModelId's.
        /// </summary>
        public Dictionary<UnicastAddress, List<ModelId>> ModelIdsByUnicastAddress
        {
            get
            {
                // Needs both the composition data and the primary address; if either is missing,
                // the cache is cleared and an empty dictionary is returned.
                if (PrimaryCompositionData == null || PrimaryUnicastAddress == null)
                {
                    _modelIdsByUnicastAddress = null;
                }
                else if (_modelIdsByUnicastAddress == null)
                {
                    _modelIdsByUnicastAddress = new Dictionary<UnicastAddress, List<ModelId>>();
                    var thisIndex = PrimaryUnicastAddress.Index;
                    foreach (var kvp in ElementsByIndex)
                    {
                        var element = kvp.Value;
                        var index = kvp.Key;
                        // Element addresses follow the primary address in element order: with
                        // primary index 100 and three elements, the keys are 100, 101 and 102.
                        var elementUA = new UnicastAddress(thisIndex + index);
                        _modelIdsByUnicastAddress[elementUA] = new List<ModelId>();
                        // SIG model ids come first in each list, followed by vendor model ids.
                        _modelIdsByUnicastAddress[elementUA].AddRange(element.SigModelIds);
                        _modelIdsByUnicastAddress[elementUA].AddRange(element.VendorModelIds);
                    }
                }

                return _modelIdsByUnicastAddress ?? new Dictionary<UnicastAddress, List<ModelId>>();
            }
        }

        /// <summary>
        /// Clears the cached element, model and element-type lookups and replaces states and
        /// settings with empty ones, so the next reads rebuild the lookups from current data.
        /// </summary>
        public void ResetFields()
        {
            _elementsByIndex = null;
            _modelIdsByUnicastAddress = null;
            StatesByOpcodeByElementIndex = new Dictionary<int, Dictionary<Opcode, List<State>>>();
            Settings = new SettingsOverlay();
            _elementIndicesByType = new Dictionary<ElementType, List<int>>();
        }

        public DeviceCode DeviceType { get; set; }
        public override Int64 Version { get; set; }
        /// <summary>
        /// This is a flag for the version of the Device Settings this radio has
        /// </summary>
        public string SettingsCRC { get; set; }

        public Version ApplicationVersion { get; set; } = new Version(0, 0, 0);
        public Version StackVersion { get; set; } = new Version(0, 0, 0);

        /// <summary>
        /// A dictionary of states from their respective models and how to interpret them.
        /// Key is the element index
        /// Value is a dictionary keyed off of Opcode and the value is the state.
        /// </summary>
        public Dictionary<int, Dictionary<Opcode, List<State>>> StatesByOpcodeByElementIndex { get; set; } = new Dictionary<int, Dictionary<Opcode, List<State>>>();

        private List<int> ElementIndicesWithState(State state)
        {
            // Only states recorded under Opcode.SensorDescriptorGet count; an element whose state
            // is listed only under another opcode is not returned.
            return StatesByOpcodeByElementIndex.Where(kvp =>
                kvp.Value.ContainsKey(Opcode.SensorDescriptorGet) && kvp.Value[Opcode.SensorDescriptorGet].Contains(state)).Select(kvp => kvp.Key).ToList();
        }

        private bool NodeHasFeature(Feature feature)
        {
            if (PrimaryCompositionData == null)
            {
                return false;
            }

            // HasFlag is true only when every bit of the requested feature is set in the node's
            // Features.
            return PrimaryCompositionData.Features.HasFlag(feature);
        }

        /// <summary>
        /// Per-type cache of element indices, filled by HasElementType. Properties below read it
        /// directly by key, so HasElementType for that type must run first, or the read throws a
        /// missing-key exception.
        /// </summary>
        private Dictionary<ElementType, List<int>> _elementIndicesByType = new Dictionary<ElementType, List<int>>();

        private bool HasElementType(ElementType type)
        {
            if (PrimaryCompositionData == null)
            {
                return false;
            }

            // A type's indices are computed once and reused until ResetFields replaces this
            // dictionary.
            if (!_elementIndicesByType.ContainsKey(type))
            {
                _elementIndicesByType[type] = PrimaryCompositionData.IndicesOfElementsOfType(type);
            }

            return _elementIndicesByType[type].Count > 0;
        }


        #region Properties designed to make Application layer querying easy/clean

        public bool IsOutput => HasElementType(ElementType.Output);
        public bool IsSwitch => HasElementType(ElementType.Switch);
        /// <summary>
        /// Needs a flags payload that does not set IgnoreSensorModels. Without a payload, the
        /// device counts as no sensor even if it has sensor elements.
        /// </summary>
        public bool IsSensor => FlagsPayload != null && !FlagsPayload.IgnoreSensorModels && HasElementType(ElementType.Sensor);
        /// <summary>
        /// The &amp;&amp; order matters: IsSensor runs HasElementType, which fills the Sensor entry
        /// read next. With occupancy on elements 1 and 3 and sensor elements 2 and 3, the
        /// intersection is {3}, so this is true.
        /// </summary>
        public bool HasOccupancy => IsSensor && Enumerable.Intersect(ElementIndicesWithState(State.Occupancy), _elementIndicesByType[ElementType.Sensor]).Count() > 0;

        /// <summary>
        /// Checks the lowest-index sensor element that reports occupancy, and is true when that
        /// element's vendor models include the microphone model id.
        /// </summary>
        public bool HasMicrophone => HasOccupancy &&
                                     ElementsByIndex[
                                             Enumerable
                                                 .Intersect(ElementIndicesWithState(State.Occupancy),
                                                     _elementIndicesByType[ElementType.Sensor]).Min()]
                                         .VendorModelIds.Contains(ModelId.JalrotraMicrophone);
        public bool HasPhotocell => IsSensor && Enumerable.Intersect(ElementIndicesWithState(State.Illuminance), _elementIndicesByType[ElementType.Sensor]).Count() > 0;
        public bool IsBatteryPowered => NodeHasFeature(Feature.LowPower);
        public bool IsProxy => NodeHasFeature(Feature.Proxy);
        public bool IsSensorWallMounted => FlagsPayload != null && !FlagsPayload.IgnoreSensorModels && FlagsPayload.IsSensorWallMounted;

        /// <summary>
        /// Maps each switch element index to its element; the IsSwitch check fills the Switch entry
        /// before it is read.
        /// </summary>
        public Dictionary<int, Element> SwitchElementsByIndex =>
            IsSwitch
                ? _elementIndicesByType[ElementType.Switch].ToDictionary(index => index, index => ElementsByIndex[index])
                : new Dictionary<int, Element>();

        public KeyValuePair<int, Element> OutputElementIndex
        {
            get
            {
                // With no output element, a default pair is returned: key 0 with a default value.
                // Callers tell it apart from a real element at index 0 by the value.
                if (!IsOutput)
                {
                    return new KeyValuePair<int, Element>();
                }

                // With several output elements, the lowest index is chosen.
                var index = _elementIndicesByType[ElementType.Output].Min();
                return new KeyValuePair<int, Element>(index, ElementsByIndex[index]);
            }
        }
        
        public KeyValuePair<int, Element> OccupancySensorElementIndex
        {
            get
            {
                if (!HasOccupancy)
                {
                    return new KeyValuePair<int, Element>();
                }

                // Chooses the lowest index that is both a sensor element and reports occupancy;
                // with matches at 3 and 5, index 3 is used.
                var index = Enumerable.Intersect(ElementIndicesWithState(State.Occupancy), _elementIndicesByType[ElementType.Sensor]).Min();
                return new KeyValuePair<int, Element>(index, ElementsByIndex[index]);
            }
        }

        public KeyValuePair<int, Element> PhotocellSensorElementIndex
        {
            get
            {
                if (!HasPhotocell)
                {
                    return new KeyValuePair<int, Element>();
                }

                var index = Enumerable.Intersect(ElementIndicesWithState(State.Illuminance), _elementIndicesByType[ElementType.Sensor]).Min();
                return new KeyValuePair<int, Element>(index, ElementsByIndex[index]);
            }
        }

        #endregion

        public void SetWrcDeviceStatusFlag(WrcDeviceStatus flag)
        {
            // Sets the given bits and leaves all other bits as they are.
            WrcDeviceStatusFlags |= flag;
        }

        public void UnsetWrcDeviceStatusFlag(WrcDeviceStatus flag)
        {
            // Clears only the given bits by ANDing with their complement.
            WrcDeviceStatusFlags &= ~flag;
        }

        public override EntityTypes.WrcDevice ToEntityType()
        {
            // Missing parts are stored as placeholders: null composition data stays null, a
            // missing primary address becomes UnicastIndex -1 and a missing flags payload an empty
            // string. States and settings are written as JSON text through Newtonsoft.Json.
            return new EntityTypes.WrcDevice()
            {
                Id = CloudId,
                UUID = UUID,
                DeviceKey = DeviceKey,
                GroupCloudId = GroupCloudId,
                DeviceType = (Int32)DeviceType,
                Version = BitHelper.TimestampToString(Version),
                PrimaryCompositionData = PrimaryCompositionData?.ToString(),
                UnicastIndex = PrimaryUnicastAddress == null ? -1 : PrimaryUnicastAddress.Index,
                DeviceFlags = FlagsPayload == null ? String.Empty : FlagsPayload.ToString(),
                StatesByIndex = Newtonsoft.Json.JsonConvert.SerializeObject(this.StatesByOpcodeByElementIndex),
                Settings = Newtonsoft.Json.JsonConvert.SerializeObject(this.Settings),
                SettingsCRC = SettingsCRC,
                ApplicationVersion = ApplicationVersion.ToString(),
                StackVersion = StackVersion.ToString(),
                WrcDeviceStatusFlags = this.WrcDeviceStatusFlags
            };
        }
    }

    /// <summary>
    /// Each trim, setpoint and sensitivity value is nullable, so an unset value stays distinct from
    /// zero.
    /// </summary>
    public class WrcDeviceSettings
    {
        #region Device Settings Protocol
        public int? HighEndTrim { get; set; }
        public int? LowEndTrim { get; set; }
        public int? PhotocellSetpoint { get; set; }
        public int? MicrophonicsSensitivity { get; set; }
        #endregion
    }
}
