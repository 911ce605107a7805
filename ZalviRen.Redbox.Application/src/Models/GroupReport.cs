/*
 * Builds a report on one device group, in two output shapes: CSV text lines and a dictionary for
 * an Excel template. LoadReportData must be awaited first. It clears all cached state, selects the
 * group through the models manager, counts its devices by model and by role, records commissioning
 * status, and fetches the group's behaviors through a caller-supplied delegate. GetCsvString and
 * GetDictionaryForExcel only read that cached state, and each throws InvalidOperationException
 * until a load has finished. The Excel path turns every zone of every recognised behavior into one
 * flat dictionary, and it decodes integer setting codes into text through the lookup tables below.
 */
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Models
{
    /// <summary>
    /// An instance keeps the results of its most recent load, so calling LoadReportData again
    /// replaces everything that earlier calls computed.
    /// </summary>
    public class GroupReport
    {
        #region PRIVATE FIELDS
        /// <summary>
        /// Fixed at construction. CloudId selects the device data, and Name, IsNetworked,
        /// EdgeDeviceKey, RfChannel and LastUpdate are printed as they stand.
        /// </summary>
        private readonly Group _group;

        /// <summary>
        /// These setting names are keys into _readableDeviceBehaviorValues and also labels in CSV
        /// lines. GetCsvString indexes that table by setting name with no fallback, so a name that
        /// is not one of these keys throws KeyNotFoundException.
        /// </summary>
        private const string _deviceOccupancyName = "Occupancy Sensing";
        private const string _deviceMicrophonicsName = "Microphonics Sensitivity";
        private const string _devicePirSensitivityName = "PIR Sensitivity";
        private const string _devicePhotocellDimmingName = "Dimming Adjust From Photosensor";
        private const string _deviceTimeDelayName = "Time Delay";
        private const string _deviceMaintainDimName = "Maintain Dim";

        //group states
        private int _totalDevices;
        /// <summary>
        /// Role counts are computed independently, so one device can add to both the switch count
        /// and the sensor count.
        /// </summary>
        private int _totalDeviceOutputs;
        private int _totalDeviceSensors;
        private int _totalDeviceSwitches;
        //end group states

        //internal states
        private bool _isLoaded;
        /// <summary>
        /// The networked and commissioned counts together with _totalDevices form the "a/b/c" ratio
        /// on the CSV device line.
        /// </summary>
        private int _networkedDevicesCount;
        private int _commissionedDevicesCount;

        /// <summary>
        /// Rebuilt from scratch on every GetCsvString call, so a list returned by an earlier call
        /// is not modified by later calls.
        /// </summary>
        private List<string> _groupReport;  // group content that will be written into csv file
        /// <summary>
        /// Devices whose IsCommissioned is false, in device order; they are listed by name at the
        /// end of the CSV.
        /// </summary>
        private List<Device> _uncommissionedDevices;
        private List<Behavior> _behaviors;
        private Dictionary<string, List<string>> _zoneDeviceNames;

        /// <summary>
        /// Labels written to each Excel subset's "behaviorType" entry. The lookup is a direct
        /// index, so a behavior whose type has no entry here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<BehaviorType, string> _readableGroupBehaviorTypes = new Dictionary<BehaviorType, string>()
        {
            [BehaviorType.BroadcastOccupancy] = "Occupancy",
            [BehaviorType.BroadcastDaylighting] = "Daylighting",
            [BehaviorType.IndividualOccupancy] = "Ind. Occupancy",
            [BehaviorType.IndividualDaylighting] = "Ind. Daylighting",
            [BehaviorType.SwitchControl] = "Switch",
            [BehaviorType.PresetScene] = "Preset Scene"
        };
        /// <summary>
        /// Role labels for controller zones of ControllerAndOutputBehavior only. A controller zone
        /// whose behavior type is missing here throws KeyNotFoundException when it is formatted.
        /// </summary>
        private readonly Dictionary<BehaviorType, string> _readableControllerTypes = new Dictionary<BehaviorType, string>()
        {
            [BehaviorType.BroadcastOccupancy] = "Sensor",
            [BehaviorType.BroadcastDaylighting] = "Sensor",
            [BehaviorType.SwitchControl] = "Switch",
            [BehaviorType.PresetScene] = "Scene selector"
        };
        /// <summary>
        /// Group-level option codes per behavior type; for example BroadcastOccupancy code 0 gives
        /// "Auto-on". The initial-action decoder uses the BroadcastOccupancy table for both
        /// broadcast and individual occupancy zones.
        /// </summary>
        private readonly Dictionary<BehaviorType, Dictionary<int, string>> _readableGroupBehaviorValues = new Dictionary<BehaviorType, Dictionary<int, string>>()
        {
            [BehaviorType.BroadcastOccupancy] = new Dictionary<int, string>()
            {
                [0] = "Auto-on",
                [1] = "Manual-on"
            },
            [BehaviorType.SwitchControl] = new Dictionary<int, string>()
            {
                [1] = "Turn on to brightest level",
                [0] = "Keep dim level"
            },
            [BehaviorType.PresetScene] = new Dictionary<int, string>()
            {
                [1] = "Save disabled",
                [0] = "Save enabled"
            }
        };
        /// <summary>
        /// Device setting code tables. Time Delay code 4 gives "5 min" and code 20 gives "30 min".
        /// Photocell code 11 gives "0%", code 1 gives "-100%", and codes 27 to 31 extend below
        /// -100%. Codes that are not listed become "?" in zone settings or the raw number in the
        /// CSV.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, string>> _readableDeviceBehaviorValues = new Dictionary<string, Dictionary<int, string>>()
        {
            [_deviceOccupancyName] = new Dictionary<int, string>()
            {
                [1] = "Disabled",
                [2] = "Enabled"
            },
            [_deviceMicrophonicsName] = new Dictionary<int, string>()
            {
                [1] = "Disabled",
                [4] = "Low",
                [3] = "Medium",
                [2] = "Normal"
            },
            [_devicePirSensitivityName] = new Dictionary<int, string>()
            {
                [-1] = "Not Supported",
                [0] = "Low",
                [1] = "Medium",
                [2] = "High"
            },
            [_devicePhotocellDimmingName] = new Dictionary<int, string>()
            {
                [27] = "-200%",
                [28] = "-180%",
                [29] = "-160%",
                [30] = "-140%",
                [31] = "-120%",
                [1] = "-100%",
                [2] = "-90%",
                [3] = "-80%",
                [4] = "-70%",
                [5] = "-60%",
                [6] = "-50%",
                [7] = "-40%",
                [8] = "-30%",
                [9] = "-20%",
                [10] = "-10%",
                [11] = "0%",
                [12] = "10%",
                [13] = "20%",
                [14] = "30%",
                [15] = "40%",
                [16] = "50%",
                [17] = "60%",
                [18] = "70%",
                [19] = "80%",
                [20] = "90%",
                [21] = "100%",
                [22] = "120%",
                [23] = "140%",
                [24] = "160%",
                [25] = "180%",
                [26] = "200%",
            },
            [_deviceTimeDelayName] = new Dictionary<int, string>()
            {
                [-1] = "Never",
                [1] = "15 s",
                [2] = "30 s",
                [3] = "2.5 min",
                [4] = "5 min",
                [5] = "7.5 min",
                [6] = "10 min",
                [7] = "12.5 min",
                [8] = "15 min",
                [9] = "17.5 min",
                [10] = "20 min",
                [20] = "30 min",
            },
            [_deviceMaintainDimName] = new Dictionary<int, string>()
            {
                [1] = "No",
                [2] = "Yes",
            }
        };

        /// <summary>
        /// Each outer key starts one CSV line, and its inner map pairs a setting name with (current
        /// code, previous code). Only this map drives the "Device Settings" section.
        /// </summary>
        private Dictionary<string, Dictionary<string, Tuple<int, int?>>> _singleDeviceSettings;
        #endregion PRIVATE FIELDS

        #region PUBLIC FIELDS
        /// <summary>
        /// Replaced with a new dictionary on each load. Three devices sharing one ModelName give
        /// that model the value 3.
        /// </summary>
        public Dictionary<string, int> DevicesByModelName { get; private set; }
        /// <summary>
        /// True when every device is commissioned; a group with zero devices also yields true,
        /// because 0 == 0.
        /// </summary>
        public bool GroupIsCommissioned { get; private set; }
        #endregion PUBLIC FIELDS

        #region CONSTRUCTOR
        /// <summary>
        /// Does no loading; LoadReportData must be awaited before either formatter is used.
        /// </summary>
        public GroupReport(Group group)
        {
            _group = group;
        }
        #endregion CONSTRUCTOR

        #region PUBLIC METHODS
        /// <summary>
        /// Runs in a fixed order: reset, select the group, snapshot its devices, derive counts,
        /// fetch behaviors, then mark the report loaded. GetBehaviors is invoked with the group's
        /// CloudId and false.
        /// </summary>
        public async Task LoadReportData(
            ModelsManager models,
            Func<string, bool, List<Behavior>> GetBehaviors,
            Func<List<string>, bool, List<object>> GetDeviceSettings)
        {
            // Resetting first also clears _isLoaded, so an exception anywhere later leaves the
            // formatters throwing instead of reporting half-loaded data.
            ResetFields();

            string groupKey = _group.CloudId;

            // With ConfigureAwait(false) the rest of the method may resume off the caller's
            // synchronization context; the remaining work touches only this object and the
            // GetBehaviors delegate.
            await models.nLightAirSelectGroupAsync(groupKey).ConfigureAwait(continueOnCapturedContext: false);

            // One materialised snapshot, so every count below comes from the same device set.
            List<Device> devices = models.Devices.ToList();

            // Count for devices, separated by model names
            foreach (Device d in devices)
            {
                // TryGetValue leaves count at 0 when the model is new, so a model's first device
                // stores 1. A null ModelName would throw, because Dictionary rejects null keys.
                int count;
                DevicesByModelName.TryGetValue(d.ModelName, out count);
                DevicesByModelName[d.ModelName] = count + 1;
            }
            _totalDevices = devices.Count;
            _totalDeviceSwitches = devices.Where(d => d.IsSwitch).Count();
            // A device with a photocell or occupancy sensor counts as a sensor only when it has no
            // literal output. A sensor that also has an output counts as an output only.
            _totalDeviceSensors = devices.Where(d => (d.HasPhotocell || d.HasOccupancySensor) && !d.HasLiteralOutput).Count();
            _totalDeviceOutputs = devices.Where(d => d.HasLiteralOutput).Count();
            _networkedDevicesCount = devices.Count(d => d.IsNetworked);
            _commissionedDevicesCount = devices.Count(d => d.IsCommissioned);
            // Kept as a list so the CSV can name each uncommissioned device, not only count them.
            _uncommissionedDevices = devices.Where(d => !d.IsCommissioned).ToList();

            // Compares counts rather than testing each device; this is equivalent because the
            // commissioned count is taken from the same snapshot.
            GroupIsCommissioned = _totalDevices == _commissionedDevicesCount;

            // Behaviors
            _behaviors = GetBehaviors.Invoke(groupKey, false);

            // Set only after every step above succeeds, which is what unlocks GetCsvString and
            // GetDictionaryForExcel.
            _isLoaded = true;
        }

        /// <summary>
        /// Writes the group name, the device line(s) and RfChannel, then an optional
        /// device-settings section and an optional list of uncommissioned devices. Each string is
        /// one CSV row, with cells separated by commas.
        /// </summary>
        public List<string> GetCsvString()
        {
            if (!_isLoaded)
            {
                throw new InvalidOperationException("LoadReportData() has to successfully run before GetCsvString() can be called");
            }

            int uncommissionedDevicesCount = _uncommissionedDevices.Count();

            _groupReport = new List<string>();
            // A null group name produces an empty first row instead of throwing.
            _groupReport.Add($"{_group.Name ?? ""}");

            if (_group.IsNetworked)
            {
                _groupReport.Add($"Edge Device:,{_group.EdgeDeviceKey}");
                // For example, 3 networked, 5 commissioned and 6 total devices give "Networked
                // Devices:,3/5/6,networked/commissioned/total".
                _groupReport.Add($"Networked Devices:,{_networkedDevicesCount}/{_commissionedDevicesCount}/{_totalDevices},networked/commissioned/total");
            }
            else
            {
                _groupReport.Add($"Devices:,{_commissionedDevicesCount}/{_totalDevices},commissioned/total");
            }
            _groupReport.Add($"RfChannel:,{_group.RfChannel}");

            // The heading and rows appear only when _singleDeviceSettings holds entries.
            if (_singleDeviceSettings.Any())
            {
                _groupReport.Add("Device Settings");
                foreach (var kvp in _singleDeviceSettings)
                {
                    // A null key starts the row with an empty cell; each setting then appends a
                    // ",name,value" pair to the same row.
                    string propertyLine = kvp.Key ?? "";
                    Dictionary<string, Tuple<int, int?>> propertyValues = kvp.Value;

                    foreach (var kvp2 in propertyValues)
                    {
                        string settingName = kvp2.Key;
                        // The int Item1 widens to int?, so the .Value used below always has a
                        // value.
                        int? settingValue = kvp2.Value.Item1;
                        int? previousValue = kvp2.Value.Item2;

                        // With no previous value the code is decoded, so (4, null) for Time Delay
                        // appends ",Time Delay,5 min". With a previous value both raw codes
                        // appear, so (4, 2) appends ",Time Delay,4/2".
                        if (previousValue == null)
                        {
                            // The table indexer throws for a setting name that has no table; only
                            // an unknown code falls through to the else branch.
                            if (_readableDeviceBehaviorValues[settingName].TryGetValue(settingValue.Value, out string settingStringValue))
                            {
                                propertyLine += $",{settingName},{settingStringValue}";
                            }
                            else
                            {
                                // An unlisted code prints as its raw integer.
                                propertyLine += $",{settingName},{settingValue}";
                            }
                        }
                        else
                        {
                            propertyLine += $",{settingName},{settingValue}/{previousValue}";
                        }
                    }
                    _groupReport.Add(propertyLine);
                }
            }

            // List of Uncommissioned Devices if any
            if (uncommissionedDevicesCount > 0)
            {
                // The header row carries the count, and one row per device name follows, with null
                // names written as empty.
                _groupReport.Add($"Uncommissioned Devices ({uncommissionedDevicesCount})");
                foreach (Device device in _uncommissionedDevices)
                {
                    _groupReport.Add($"{device.Name ?? ""}");
                }
            }
            return _groupReport;
        }

        /// <summary>
        /// Returns group totals plus a "subsets" list holding one dictionary per zone. Each zone is
        /// numbered within its behavior and labelled with its behavior's position among all
        /// behaviors.
        /// </summary>
        public Dictionary<string, object> GetDictionaryForExcel()
        {
            if (!_isLoaded)
            {
                throw new InvalidOperationException("LoadReportData() has to successfully run before GetDictionaryForExcel() can be called");
            }

            int totalSubsetsCount = 0;
            List<Dictionary<string, object>> subsetsDictionary = new List<Dictionary<string, object>>();

            // _behaviors is null only if the GetBehaviors delegate returned null; in that case
            // there are no subsets and behaviorsCount is 0.
            if (_behaviors != null)
            {
                // Pairs each behavior with its zero-based index so that behaviorNumber can be
                // written as "index+1 of total".
                foreach((Behavior value, int bindex) b1 in _behaviors.Select((value, bindex) => (value, bindex)))
                {
                    List<Dictionary<string, object>> innerSubsets = new List<Dictionary<string, object>>();

                    Behavior behavior1 = b1.value;
                    int segmentsCount = 0;

                    // Behaviors of neither recognised kind add no subsets, but they still count
                    // towards behaviorsCount and the "of N" total.
                    if (behavior1 is ControllerAndOutputBehavior)
                    {
                        ControllerAndOutputBehavior behavior = behavior1 as ControllerAndOutputBehavior;
                        BehaviorType behaviorType = behavior.Type;
                        // Controller zones come first and output zones second, and subset
                        // numbering follows that order.
                        segmentsCount = behavior.ControllerZones.Count + behavior.OutputZones.Count;
                        totalSubsetsCount += segmentsCount;

                        foreach(Zone zone in behavior.ControllerZones)
                        {
                            // The controller label depends on the behavior type; output zones
                            // below always use the label "Output".
                            innerSubsets.Add(GetFormattedZone(zone, _readableControllerTypes[behaviorType], behaviorType));
                        }

                        foreach (Zone zone in behavior.OutputZones)
                        {
                            innerSubsets.Add(GetFormattedZone(zone, "Output", behaviorType));
                        }
                    }
                    else if(behavior1 is IndividuallyControlledBehavior)
                    {
                        IndividuallyControlledBehavior behavior = behavior1 as IndividuallyControlledBehavior;
                        segmentsCount = behavior.IndividuallyControlledZones.Count;
                        totalSubsetsCount += segmentsCount;

                        foreach(Zone zone in behavior.IndividuallyControlledZones)
                        {
                            // Each individually controlled zone is formatted as both sensor and
                            // output, using the behavior's own type for decoding.
                            innerSubsets.Add(GetFormattedZone(zone, "Sensor/Output", behavior.Type));
                        }
                    }

                    // For example, the second of 3 behaviors with 2 controller zones and 1 output
                    // zone yields subsets "1 of 3", "2 of 3" and "3 of 3", each with
                    // behaviorNumber "2 of 3".
                    foreach((Dictionary<string, object> value, int sindex) s1 in innerSubsets.Select((value, sindex) => (value, sindex)))
                    {
                        Dictionary<string, object> temp = s1.value;
                        int sectionIndex = s1.sindex;
                        // Dictionary.Add throws on duplicate keys, so these names must stay
                        // distinct from role, devicesCount and settings, which GetFormattedZone
                        // adds.
                        temp.Add("behaviorNumber", $"{b1.bindex + 1} of {_behaviors.Count}");
                        temp.Add("subsetNumber", $"{sectionIndex + 1} of {segmentsCount}");
                        temp.Add("behaviorType", _readableGroupBehaviorTypes[behavior1.Type]);
                        subsetsDictionary.Add(temp);
                    }
                }
            }

            // The "d" format renders LastUpdate as a short date in the current culture.
            return new Dictionary<string, object>()
            {
                {"groupName", _group.Name},
                {"lastUpdated", _group.LastUpdate.ToString("d") },
                {"isNetworked", _group.IsNetworked },
                {"isCommissioned", GroupIsCommissioned },
                {"commissionedDevicesCount", _commissionedDevicesCount },
                {"devicesCount", _totalDevices },
                {"switchesCount", _totalDeviceSwitches },
                {"sensorsCount", _totalDeviceSensors },
                {"outputsCount", _totalDeviceOutputs },
                {"behaviorsCount", _behaviors == null ? 0 : _behaviors.Count },
                {"subsetsCount", totalSubsetsCount },
                {"subsets", subsetsDictionary }
            };
        }
        #endregion PUBLIC METHODS

        #region HELPER METHODS
        /// <summary>
        /// Decodes zone.BehaviorValues by position, with a layout chosen by behavior type and role.
        /// If the list is shorter than the layout needs, an ArgumentOutOfRangeException is thrown.
        /// </summary>
        private Dictionary<string, object> GetFormattedZone(Zone zone, string role, BehaviorType type)
        {
            List<int> zoneBehaviorValues = zone.BehaviorValues;
            var parsedZone = new Dictionary<string, object>
            {
                {"role", role },
                {"devicesCount", zone.DevicePoles.Keys.Count }
            };

            // Shared decoder: it looks up a code in the named device table and returns "?" for an
            // unlisted code; the table name itself must exist.
            Func<string, int, string> settingFromKeyAndValue = (key, value) => _readableDeviceBehaviorValues[key].TryGetValue(value, out string result) ? result : "?";
            // For example, prefix "Off after:" with code 4 gives "Off after: 5 min".
            Func<string, int, string> intervalName = (prefix, value) => $"{prefix} {settingFromKeyAndValue(_deviceTimeDelayName, value)}";
            Func<int, string> occupancySetting = value => $"Microphonics {settingFromKeyAndValue(_deviceMicrophonicsName, value)}";
            Func<int, string> sensorSensitivity = value => $"PIR Sensitivity {settingFromKeyAndValue(_devicePirSensitivityName, value)}";
            Func<int, string> initialAction = value => _readableGroupBehaviorValues[BehaviorType.BroadcastOccupancy].TryGetValue(value, out string result) ? result : "?";
            Func<string, int, string> levelName = (prefix, value) => $"{prefix}  {value}%";
            // Photocell offset: code 13 gives "Offset 20%".
            Func<int, string> autoOnOffset = value => $"Offset {settingFromKeyAndValue(_devicePhotocellDimmingName, value)}";
            Func<int, string> switchControlResult = value => _readableGroupBehaviorValues[BehaviorType.SwitchControl].TryGetValue(value, out string result) ? result : "?";
            Func<int, string> lightLevelSetting = value => $"{value}%";
            Func<int, string> presetSceneSaving = value => _readableGroupBehaviorValues[BehaviorType.PresetScene].TryGetValue(value, out string result) ? result : "?";
            // Only code 2 ("Yes") gives "Maintain Dim"; code 1 and any unlisted code give "Don't
            // Maintain Dim".
            Func<int, string> maintainDim = value => settingFromKeyAndValue(_deviceMaintainDimName, value) == "Yes" ? _deviceMaintainDimName : "Don't Maintain Dim";

            List<string> zoneSettings = new List<string>();

            // Layouts by type: broadcast occupancy outputs use five values, broadcast occupancy
            // controllers use three, individual occupancy uses eight, and daylighting, switch and
            // scene outputs use one or two. Other roles get no settings.
            if (type == BehaviorType.BroadcastOccupancy)
            {
                if (role == "Output")
                {
                    //initial action (0) maintain dim (4)
                    zoneSettings.Add(initialAction(zoneBehaviorValues[0]));
                    // Positions 1 and 2 are raw percentage levels, printed as-is without a table
                    // lookup.
                    zoneSettings.Add(levelName("On", zoneBehaviorValues[1]));
                    zoneSettings.Add(levelName("Dim", zoneBehaviorValues[2]));
                    zoneSettings.Add(intervalName("Off after:", zoneBehaviorValues[3]));
                    zoneSettings.Add(maintainDim(zoneBehaviorValues[4]));
                }
                else
                {
                    //dim(0) Mics(1) sensitivity(2)
                    zoneSettings.Add(intervalName("Dim after:", zoneBehaviorValues[0]));
                    zoneSettings.Add(occupancySetting(zoneBehaviorValues[1]));
                    zoneSettings.Add(sensorSensitivity(zoneBehaviorValues[2]));
                }
            }
            else if (type == BehaviorType.IndividualOccupancy)
            {
                //initial action(0) Maintain Dim(7)
                zoneSettings.Add(initialAction(zoneBehaviorValues[0]));
                zoneSettings.Add(levelName("On", zoneBehaviorValues[1]));
                zoneSettings.Add(levelName("Dim", zoneBehaviorValues[2]));
                zoneSettings.Add(intervalName("Dim after:", zoneBehaviorValues[3]));
                zoneSettings.Add(intervalName("Off after:", zoneBehaviorValues[4]));
                zoneSettings.Add(occupancySetting(zoneBehaviorValues[5]));
                zoneSettings.Add(sensorSensitivity(zoneBehaviorValues[6]));
                zoneSettings.Add(maintainDim(zoneBehaviorValues[7]));
            }
            else if(type == BehaviorType.BroadcastDaylighting)
            {
                // Daylighting controllers, and any role other than "Output", add nothing here, so
                // their zone ends with settings "-".
                if (role == "Output")
                {
                    zoneSettings.Add(autoOnOffset(zoneBehaviorValues[0]));
                }
            }
            else if(type == BehaviorType.SwitchControl)
            {
                if (role == "Output")
                {
                    zoneSettings.Add(switchControlResult(zoneBehaviorValues[0]));
                }
            }
            else if(type == BehaviorType.PresetScene)
            {
                if (role == "Output")
                {
                    // The scene light level is a raw percentage, and position 1 decodes to the
                    // save mode.
                    zoneSettings.Add(lightLevelSetting(zoneBehaviorValues[0]));
                    zoneSettings.Add(presetSceneSaving(zoneBehaviorValues[1]));
                }
            }

            // With no settings, Join returns an empty string, and that becomes "-" so the Excel
            // cell is never blank.
            string settingsString = string.Join("; ", zoneSettings);
            parsedZone.Add("settings", string.IsNullOrWhiteSpace(settingsString) ? "-" : settingsString);

            return parsedZone;
        }

        /// <summary>
        /// Assigns new collections instead of clearing old ones, so a DevicesByModelName dictionary
        /// a caller already holds keeps its old counts.
        /// </summary>
        private void ResetFields()
        {
            _totalDevices = 0;
            _totalDeviceOutputs = 0;
            _totalDeviceSensors = 0;
            _totalDeviceSwitches = 0;

            _isLoaded = false;
            _networkedDevicesCount = 0;
            _commissionedDevicesCount = 0;
            _groupReport = new List<string>();
            _uncommissionedDevices = new List<Device>();
            DevicesByModelName = new Dictionary<string, int>();
            _behaviors = new List<Behavior>();
            _zoneDeviceNames = new Dictionary<string, List<string>>();
            _singleDeviceSettings = new Dictionary<string, Dictionary<string, Tuple<int, int?>>>();
        }
        #endregion HELPER METHODS
    }
}
