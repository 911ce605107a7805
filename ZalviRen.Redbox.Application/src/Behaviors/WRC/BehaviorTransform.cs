using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors.WRC
{
    /// <summary>
    /// Holds device settings overlays to be used to stage particular WRC devices to enable behavior settings
    /// </summary>
    public class SettingsOverlay
    {
        /// <summary>
        /// Gets the baseline.
        /// </summary>
        public static SettingsOverlay GetBaseline()
        {
            // Every baseline starts with the same ten keys; MakeBaselineOverlay later strips the
            // ones a given device lacks, so adding a key here only reaches devices that report it.
            var overlay = new SettingsOverlay();
            var settings = overlay.SettingsValue;
            settings[DeviceProperty.LuxHighEnd] = 450;
            settings[DeviceProperty.LuxLowEnd] = 10;
            // LuxInternal copies the high end after it is set, so it starts at 450; moving this
            // above the LuxHighEnd line would throw, as the key would not exist yet.
            settings[DeviceProperty.LuxInternal] = settings[DeviceProperty.LuxHighEnd];
            settings[DeviceProperty.TrackingOff] = 0;
            settings[DeviceProperty.UnoccupiedTimeout] = 1;
            settings[DeviceProperty.LuxMode] = 2;
            settings[DeviceProperty.LuxSensorMode] = 0;
            settings[DeviceProperty.LuxRampUp] = 150;
            settings[DeviceProperty.LuxRampDown] = 100;
            settings[DeviceProperty.TrackingMode] = (int)PhotocellTrackingMode.Group;
            // Empty tracking sets are pre-created so IsTracking reads false until an address is
            // added, and the Enable*Tracking methods find an existing set.
            overlay.TrackingAddresses[BroadcastType.Occupancy] = new HashSet<GroupAddress>();
            overlay.TrackingAddresses[BroadcastType.Daylight] = new HashSet<GroupAddress>();
            overlay.TrackingAddresses[BroadcastType.Switch] = new HashSet<GroupAddress>();
            return overlay;
        }

        /// <summary>
        /// Specify whether this device settings overlay is configured to broadcast data
        /// over the specified communication channel.
        /// </summary>
        public bool IsBroadcasting(BroadcastType broadcastType)
        {
            // Broadcasting is keyed presence alone; an entry with an empty address map still
            // counts as broadcasting.
            return BroadcastAddresses.ContainsKey(broadcastType);
        }

        /// <summary>
        /// Specifies whether this device settings ovelay is configured to broadcast
        /// over any communication channel
        /// </summary>
        [JsonIgnore]
        public bool IsBroadcaster
        {
            get
            {
                return IsBroadcasting(BroadcastType.Occupancy) ||
                    IsBroadcasting(BroadcastType.Daylight) ||
                    IsBroadcasting(BroadcastType.Switch);
            }
        }
        /// <summary>
        /// Specify whether this device settings overlay is configured to track incoming
        /// group broadcasts on the specified communication channel
        /// </summary>
        public bool IsTracking(BroadcastType broadcastType)
        {
            // Tracking needs a non-empty set, unlike broadcasting, because baselines always hold
            // empty sets for all three channels.
            return TrackingAddresses.ContainsKey(broadcastType) &&
                TrackingAddresses[broadcastType] != null &&
                TrackingAddresses[broadcastType].Count > 0;
        }
        /// <summary>
        /// Specifies whether this device settings overlay is configured to track communication
        /// on any channel
        /// </summary>
        [JsonIgnore]
        public bool IsTracker
        {
            get
            {
                return IsTracking(BroadcastType.Occupancy) ||
                    IsTracking(BroadcastType.Daylight) ||
                    IsTracking(BroadcastType.Switch);
            }
        }

        /// <summary>
        /// Specifies whether this device setting overlay is configured to broadcast occupancy data
        /// to the primary unicast address
        /// </summary>
        [JsonIgnore]
        public bool IsIndividuallControlledOccupancy
        {
            get
            {
                // Only entry 0 of the occupancy map is checked; every Enable method that writes
                // this map puts its address at key 0, so the lookup never misses once
                // IsBroadcasting is true.
                return IsBroadcasting(BroadcastType.Occupancy) && UnicastAddress.IsUnicastAddress(BroadcastAddresses[BroadcastType.Occupancy][0]);
            }
        }

        /// <summary>
        /// Specifies whether this device setting overlay is configured to brodcast daylight data
        /// to the primary unicast address
        /// </summary>
        [JsonIgnore]
        public bool IsIndividuallyControlledPhotocell
        {
            get
            {
                return IsBroadcasting(BroadcastType.Daylight) && UnicastAddress.IsUnicastAddress(BroadcastAddresses[BroadcastType.Daylight][0]);
            }
        }

        /// <summary>
        /// Specifies whether this device setting overlay is configured for any individual settings
        /// control
        /// </summary>
        [JsonIgnore]
        public bool IsIndividual
        {
            get
            {
                return IsIndividuallControlledOccupancy || IsIndividuallyControlledPhotocell;
            }
        }

        /// <summary>
        /// Sets this SettingsOverlay to become a broadcaster on the Occupancy communication channel
        /// </summary>
        /// <param name="values">Occupancy behavior zone behavior values (e.g., description from the server)</param>
        /// <param name="channelNumber">Channel number to broadcast to and track with group commands</param>
        public void EnableOccupancyBroadcasting(List<int> values, int channelNumber)
        {
            // apply relevant parameters from the behavior
            Dictionary<DeviceProperty, int> settings = OccupancyDefinition.Broadcaster.GetSettingsFromValues(values);
            // Settings go through ApplySettings, so values for properties the device lacks are
            // dropped rather than added.
            ApplySettings(settings);
            // Replaces any earlier occupancy address, so the last occupancy behavior applied to a
            // device wins, whether broadcast or individual.
            BroadcastAddresses[BroadcastType.Occupancy] = new Dictionary<int, Address>
            {
                [0] = GroupAddress.FromChannelNumber(channelNumber).ToAddress()
            };
        }

        /// <summary>
        /// Sets this SettingsOverlay to track Occupancy transmissions on the specified communication channel
        /// </summary>
        public void EnableOccupancyTracking(List<int> values, int channelNumber)
        {
            Dictionary<DeviceProperty, int> settings = OccupancyDefinition.Tracker.GetSettingsFromValues(values);
            ApplySettings(settings);

            // don't add duplicate addresses" Use a set
            if (!TrackingAddresses.ContainsKey(BroadcastType.Occupancy))
            {
                TrackingAddresses[BroadcastType.Occupancy] = new HashSet<GroupAddress>();
            }
            // The set absorbs a repeated channel, so tracking channel 3 twice leaves one address.
            TrackingAddresses[BroadcastType.Occupancy].Add(GroupAddress.FromChannelNumber(channelNumber));
        }

        /// <summary>
        /// Sets this SettingsOverlay to individually control Occupancy transmissions (unicast permanent photocell override)
        /// </summary>
        /// <param name="primaryAddress">The address we can use</param>
        public void EnableIndividualOccupancy(UnicastAddress primaryAddress, List<int> values)
        {
            Dictionary<DeviceProperty, int> settings = OccupancyDefinition.Individual.GetSettingsFromValues(values);
            ApplySettings(settings);
            // The unicast target is the device's primary index plus one; a primary index of 5
            // broadcasts occupancy to unicast index 6.
            BroadcastAddresses[BroadcastType.Occupancy] = new Dictionary<int, Address>
            {
                [0] = new UnicastAddress(primaryAddress.Index + 1).ToAddress()
            };
        }

        /// <summary>
        /// Sets this SettingsOverlay to become a broadcaster on the Daylight communication channel
        /// </summary>
        /// <param name="channelNumber">Channel number to broadcast to and track with group commmands</param>
        public void EnableDaylightBroadcasting(int channelNumber)
        {
            var settings = DaylightDefinition.Broadcaster.GetSettings();
            ApplySettings(settings);
            BroadcastAddresses[BroadcastType.Daylight] = new Dictionary<int, Address>
            {
                [0] = GroupAddress.FromChannelNumber(channelNumber).ToAddress()
            };
        }

        /// <summary>
        /// Sets this SettingsOverlay to track Daylight transmissions on the specified communication channel
        /// </summary>
        public void EnableDaylightTracking(int channelNumber)
        {
            // don't add duplicate addresses, use a set
            if (!TrackingAddresses.ContainsKey(BroadcastType.Daylight))
            {
                // Daylight tracking applies no settings, only the address; tracking parameters
                // come from the baseline and from UpdatePhotocellTrackingMode.
                TrackingAddresses[BroadcastType.Daylight] = new HashSet<GroupAddress>();
            }
            TrackingAddresses[BroadcastType.Daylight].Add(GroupAddress.FromChannelNumber(channelNumber));
        }

        /// <summary>
        /// Sets this SettingsOverlay to individually control daylight transmissions (unicast permanent photocell override)
        /// </summary>
        public void EnableIndividualDaylight(UnicastAddress primaryAddress)
        {
            var settings = DaylightDefinition.Individual.GetSettings();
            ApplySettings(settings);
            // Same primary-plus-one rule as individual occupancy; this replaces any daylight group
            // address set earlier.
            BroadcastAddresses[BroadcastType.Daylight] = new Dictionary<int, Address>
            {
                [0] = new UnicastAddress(primaryAddress.Index + 1).ToAddress()
            };
        }

        /// <summary>
        /// Sets this SettingsOverlay to become a broadcaster on the Switch communication channel
        /// </summary>
        public void EnableSwitchBroadcasting(int channelNumber)
        {
            // Switch broadcasting changes no device settings, only the address.
            BroadcastAddresses[BroadcastType.Switch] = new Dictionary<int, Address>
            {
                [0] = GroupAddress.FromChannelNumber(channelNumber).ToAddress()
            };
        }

        /// <summary>
        /// Sets this SettingsOverlay to track incoming Switch transmissions from more than one
        /// channel associated with the behavior
        /// </summary>
        public void EnableSwitchTrackings(List<int> values, List<int> channelNumbers)
        {
            Dictionary<DeviceProperty, int> settings = SwitchDefinition.Tracker.GetSettingsFromValues(values);
            ApplySettings(settings);

            // don't add duplicate addresses, use a set:
            if (!TrackingAddresses.ContainsKey(BroadcastType.Switch))
            {
                TrackingAddresses[BroadcastType.Switch] = new HashSet<GroupAddress>();
            }
            // An empty channel list still applies the settings and leaves the switch set as it
            // was.
            foreach (var channel in channelNumbers)
            {
                TrackingAddresses[BroadcastType.Switch].Add(GroupAddress.FromChannelNumber(channel));
            }
        }

        /// <summary>
        /// Sets this SettingsOverlay to track incoming Switch transmissions from one channel
        /// associated with the behavior
        /// </summary>
        public void EnableSwitchTracking(List<int> values, int channelNumber)
        {
            EnableSwitchTrackings(values, new List<int> { channelNumber });
        }

        /// <summary>
        /// Apply the settings to the SettingsValue
        /// </summary>
        /// <param name="settings">Settings to apply</param>
        private void ApplySettings(Dictionary<DeviceProperty, int> settings)
        {
            foreach (var setting in settings)
            {
                DeviceProperty key = setting.Key;
                int value = setting.Value;
                // Keys absent from SettingsValue are skipped, so an overlay never gains properties
                // the device baseline removed.
                if (SettingsValue.ContainsKey(key))
                {
                    SettingsValue[key] = value;
                }
            }
        }

        /// <summary>
        /// Only the address map has a setter; the settings and tracking maps can be mutated but not
        /// replaced.
        /// </summary>
        public Dictionary<DeviceProperty, int> SettingsValue { get; } = new Dictionary<DeviceProperty, int>();
        public Dictionary<BroadcastType, Dictionary<int, Address>> BroadcastAddresses { get; set; } = new Dictionary<BroadcastType, Dictionary<int, Address>>();
        public Dictionary<BroadcastType, HashSet<GroupAddress>> TrackingAddresses { get; } = new Dictionary<BroadcastType, HashSet<GroupAddress>>();
    }

    /// <summary>
    /// Extension methods for creating settings overlays from behaviors and devices
    /// </summary>
    public static class BehaviorTransform
    {
        /// <summary>
        /// Used to Log Transform status
        /// </summary>
        private static readonly ILog Log = LogProvider.GetLogger(typeof(BehaviorTransform).FullName);

        /// <summary>
        /// Convert WRC devices into default overlays
        /// </summary>
        /// <param name="devices">List of WRC Devices to conver to default settings overlays</param>
        /// <returns>Default settings overlays for the list of WRC devices</returns>
        public static Dictionary<string, SettingsOverlay> GetBaselines(this Dictionary<string, WrcDevice> devices)
        {
            var baselines = new Dictionary<string, SettingsOverlay>();
            foreach (KeyValuePair<string, WrcDevice> item in devices)
            {
                string deviceKey = item.Key;
                WrcDevice device = item.Value;
                // Add throws on a repeated key, but a source dictionary cannot hold one, so each
                // device gets exactly one overlay.
                baselines.Add(deviceKey, device.MakeBaselineOverlay());
            }
            return baselines;
        }

        /// <summary>
        /// Create a default settings overlay for a WrcDevice
        /// </summary>
        /// <param name="device">WrcDevice to create an overlay for</param>
        /// <returns>SettingsOverlay based on device</returns>
        private static SettingsOverlay MakeBaselineOverlay(this WrcDevice device)
        {
            var overlay = SettingsOverlay.GetBaseline();

            // remove settings that don't apply to the device
            overlay.SettingsValue.Keys
                .Where(setting => !device.Settings.SettingsValue.ContainsKey(setting))
                .ToList()
                .ForEach(setting => overlay.SettingsValue.Remove(setting));

            return overlay;
        }

        /// <summary>
        /// Makes modifications to a list of Behaviors
        /// </summary>
        /// <param name="behaviors">Behaviors to modify</param>
        /// <param name="settingsOverlays">Settings overlays</param>
        /// <param name="devices">WRC device</param>
        private static void AugmentOverlays(this List<Behavior> behaviors, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, WrcDevice> devices)
        {
            // Group channels are handed out from 1 in behavior order, one per
            // controller-and-output behavior, even when its zones are empty; individual behaviors
            // take no channel.
            var currentChannel = 1;
            foreach (Behavior behavior in behaviors)
            {
                if (behavior is IndividuallyControlledBehavior)
                {
                    var icBehavior = behavior as IndividuallyControlledBehavior;
                    switch(icBehavior.Type)
                    {
                        case BehaviorType.IndividualDaylighting:
                            AugmentOverlaysWithIndividualBehavior(icBehavior, settingsOverlays, devices, (overlay, primaryAddress, _) =>
                                overlay.EnableIndividualDaylight(primaryAddress));
                            // Individual daylighting also forces photoeye tracking mode on its
                            // devices.
                            UpdatePhotocellTrackingMode(icBehavior, settingsOverlays, devices);
                            break;
                        case BehaviorType.IndividualOccupancy:
                            AugmentOverlaysWithIndividualBehavior(icBehavior, settingsOverlays, devices, (overlay, primaryAddress, values) =>
                                overlay.EnableIndividualOccupancy(primaryAddress, values));
                            break;
                        default:
                            throw new NotSupportedException($"Unhandled individual behavior type: {icBehavior.Type}");
                    }
                }
                else if (behavior is ControllerAndOutputBehavior)
                {
                    var coBehavior = behavior as ControllerAndOutputBehavior;
                    switch(coBehavior.Type)
                    {
                        case BehaviorType.BroadcastOccupancy:
                            var controllerZone = coBehavior.ControllerZones.FirstOrDefault();
                            var outputZone = coBehavior.OutputZones.FirstOrDefault();
                            if (controllerZone != null && outputZone != null)
                            {
                                // Copies the output zone's fourth value onto the controller zone's
                                // values before the broadcaster reads them, so broadcaster
                                // settings see it; this mutates the behavior itself, so
                                // transforming the same list twice appends it twice.
                                coBehavior.ControllerZones[0].BehaviorValues.Add(outputZone.BehaviorValues[3]);
                            }
                            AugmentOverlaysWithBroadcastBehavior(coBehavior, settingsOverlays,
                                (overlay, values, channel) => overlay.EnableOccupancyBroadcasting(values, channel),
                                (overlay, values, channel) => overlay.EnableOccupancyTracking(values, channel), currentChannel);
                            break;
                        case BehaviorType.BroadcastDaylighting:
                            AugmentOverlaysWithBroadcastBehavior(coBehavior, settingsOverlays,
                                (overlay, _, channel) => overlay.EnableDaylightBroadcasting(channel),
                                (overlay, _, channel) => overlay.EnableDaylightTracking(channel), currentChannel);
                            UpdatePhotocellTrackingMode(coBehavior, settingsOverlays, devices);
                            break;
                        case BehaviorType.SwitchControl:
                            AugmentOverlaysWithBroadcastBehavior(coBehavior, settingsOverlays,
                                (overlay, _, channel) => overlay.EnableSwitchBroadcasting(channel),
                                (overlay, values, channel) => overlay.EnableSwitchTracking(values, channel), currentChannel);
                            break;
                        default:
                            throw new NotSupportedException($"Unhandled behavior type: {coBehavior.Type}");
                    }
                    // Incremented after the switch, so an unsupported type throws before any
                    // channel is used.
                    currentChannel++;
                }
                else
                {
                    // Unknown behavior kinds are logged and skipped instead of stopping the
                    // transform.
                    Log.Error("Unknown type of behavior: " + behavior.GetType().ToString());
                }
            }
        }


        /// <summary>
        /// Augments the overlays with behaviors
        /// </summary>
        /// <param name="behaviors">Behaviors</param>
        /// <param name="devices">WRC Devices</param>
        /// <returns>Settings overlays</returns>
        public static Dictionary<string, SettingsOverlay> Transform(this List<Behavior> behaviors, Dictionary<string, WrcDevice> devices)
        {
            // Overlays start from baselines, so later behaviors only overwrite per-device keys
            // that exist.
            Dictionary<string, SettingsOverlay> settingsOverlays = devices.GetBaselines();
            behaviors.AugmentOverlays(settingsOverlays, devices);
            return settingsOverlays;
        }

        /// <summary>
        /// Update overlays with Individual Behaviors
        /// </summary>
        /// <param name="behavior">Behavior</param>
        /// <param name="settingsOverlays">SettingOverlay for each device</param>
        /// <param name="devices">WRC Devices</param>
        /// <param name="applySettings">Applies settings</param>
        private static void AugmentOverlaysWithIndividualBehavior(this IndividuallyControlledBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, WrcDevice> devices, Action<SettingsOverlay, UnicastAddress, List<int>> applySettings)
        {
            // Only the first individually controlled zone is used; further zones are ignored.
            var zone = behavior.IndividuallyControlledZones.FirstOrDefault();
            if (zone != null)
            {
                var values = zone.BehaviorValues;
                List<string> deviceKeys = zone.DevicePoles.Keys.ToList();
                deviceKeys.ForEach(key =>
                {
                    // Devices must be in both maps: the overlay to change and the device for its
                    // primary unicast address.
                    if (settingsOverlays.ContainsKey(key) && devices.ContainsKey(key))
                    {
                        SettingsOverlay overlay = settingsOverlays[key];
                        UnicastAddress primaryAddress = devices[key].PrimaryUnicastAddress;
                        applySettings(overlay, primaryAddress, values);
                    }
                });
            }
        }

        /// <summary>
        /// Update overlays with Broadcast Behaviors
        /// </summary>
        /// <param name="behavior">Behavior</param>
        /// <param name="settingsOverlays">Settings overlays</param>
        /// <param name="applyControllerSettings">Apply controller settings</param>
        /// <param name="applyOutputSettings">Apply output settings</param>
        /// <param name="channelNumber">Current channel number</param>
        private static void AugmentOverlaysWithBroadcastBehavior(this ControllerAndOutputBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Action<SettingsOverlay, List<int>, int> applyControllerSettings, Action<SettingsOverlay, List<int>, int> applyOutputSettings, int channelNumber)
        {
            var applyBehaviorSettingsToOverlays = new Action<Zone, Action<SettingsOverlay, List<int>, int>>((zone, applySettings) =>
            {
                List<int> values = zone.BehaviorValues;
                List<string> deviceKeys = zone.DevicePoles.Keys.ToList();
                deviceKeys.ForEach(key =>
                {
                    // Zone devices without an overlay are silently skipped.
                    if (settingsOverlays.ContainsKey(key))
                    {
                        var overlay = settingsOverlays[key];
                        applySettings(overlay, values, channelNumber);
                    }
                });
            });

            var controllerZone = behavior.ControllerZones.FirstOrDefault();
            var outputZone = behavior.OutputZones.FirstOrDefault();
            // this behavior only requires an output zone. you can control the brightness of a group via a behavior w/ no controller.

            if (controllerZone != null)
            {
                // The controller zone is applied before the output zone, so a device in both gets
                // output settings last where they overlap.
                applyBehaviorSettingsToOverlays(controllerZone, applyControllerSettings);
            }
            if (outputZone != null)
            {
                applyBehaviorSettingsToOverlays(outputZone, applyOutputSettings);
            }
        }
        /// <summary>
        /// Updates the Photocell tracking mode on overlays
        /// </summary>
        /// <param name="deviceKeys">Device Keys</param>
        /// <param name="settingsOverlays">Settings overlays</param>
        /// <param name="mode">Photocell tracking mode</param>
        private static void AugmentOverlaysWithPhotocellTrackingMode(this List<string> deviceKeys, Dictionary<string, SettingsOverlay> settingsOverlays, PhotocellTrackingMode mode)
        {
            foreach (var key in deviceKeys)
            {
                // Devices whose baseline dropped TrackingMode are left without it rather than
                // gaining the key.
                if (settingsOverlays.ContainsKey(key) && settingsOverlays[key].SettingsValue.ContainsKey(DeviceProperty.TrackingMode))
                {
                    settingsOverlays[key].SettingsValue[DeviceProperty.TrackingMode] = (int)mode;
                }
            }
        }

        /// <summary>
        /// Create new settings overlay with photocell tracking mode
        /// </summary>
        /// <param name="behavior">Behavior</param>
        /// <param name="settingsOverlays">Settings overlays</param>
        /// <param name="devices">WRC Devices</param>
        private static void UpdatePhotocellTrackingMode(this Behavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, WrcDevice> devices)
        {
            if (behavior.Type == BehaviorType.IndividualDaylighting)
            {
                var zone = (behavior as IndividuallyControlledBehavior).IndividuallyControlledZones.FirstOrDefault();
                if (zone != null)
                {
                    var deviceKeys = zone.DevicePoles.Keys.ToList();
                    deviceKeys.AugmentOverlaysWithPhotocellTrackingMode(settingsOverlays, PhotocellTrackingMode.Photoeye);
                }
            }
            else if (behavior.Type == BehaviorType.BroadcastDaylighting)
            {
                var controllerAndOutputBehavior = behavior as ControllerAndOutputBehavior;
                var controller = controllerAndOutputBehavior.ControllerZones.FirstOrDefault();
                var output = controllerAndOutputBehavior.OutputZones.FirstOrDefault();
                // Mode is only set when there is exactly one controller device; with several
                // controllers the outputs keep the baseline group mode.
                if (controller != null && output != null && controller.DevicePoles.Keys.Count == 1)
                {
                    // Make sure the photocell tracking mode is set correctly
                    string controllerKey = controller.DevicePoles.Keys.First();
                    PhotocellTrackingMode mode = PhotocellTrackingMode.Group;
                    // An unknown controller keeps group mode; only a known non-wall-mounted sensor
                    // switches outputs to photoeye.
                    if (devices.ContainsKey(controllerKey) && !devices[controllerKey].IsSensorWallMounted)
                        mode = PhotocellTrackingMode.Photoeye;

                    var deviceKeys = output.DevicePoles.Keys.ToList();
                    deviceKeys.AugmentOverlaysWithPhotocellTrackingMode(settingsOverlays, mode);
                }
            }
            else
            {
                // Reached only if called for a non-daylight behavior; it logs and changes nothing.
                Log.Error($"Behavior of type {behavior.Type} does not need Photocell Tracking mode");
            }
        }
    }
}
