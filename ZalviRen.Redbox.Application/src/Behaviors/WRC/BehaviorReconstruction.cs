/*
 * Rebuilds a list of Behavior objects from a flat device list by reading each device's settings
 * overlay. Devices are first merged by CloudId. Devices that broadcast become controller zones in
 * a map keyed by channel number, and devices that track channels then become output zones on those
 * same channels. A channeled behavior is kept only if it has both controllers and outputs.
 * Individually controlled devices are then added as one behavior per type. Conflicting devices are
 * logged and left out, so the method never fails because of them, and channel 1 gets special
 * handling when it is the only channel in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Base;

namespace ZalviRen.Redbox.Application.Behaviors.WRC
{
    public static class BehaviorReconstruction
    {
        /// <summary>
        /// Only the first device's Settings is kept for each CloudId, and the rest of that group is
        /// ignored. The list holds channeled behaviors in ascending channel order, followed by the
        /// individual behaviors.
        /// </summary>
        public static List<Behavior> ReconstructBehaviors(this List<WrcDevice> devices)
        {
            // Group devices in order to merge control / monitor devices
            var groupedDevices = devices.GroupBy(device => device.CloudId)
                   .ToDictionary(group => group.Key, group => group.First().Settings);

            var behaviors = new List<Behavior>();

            // Create devices
            behaviors.ReconstructChanneledBehaviors(groupedDevices);
            // This lookup only finds the individual types, because the channeled pass adds only
            // broadcast or switch types. The two passes therefore never merge into each other's
            // behaviors.
            behaviors.ReconstructIndividualBehaviors(groupedDevices);

            return behaviors;
        }

        private static readonly ILog Log = LogProvider.GetLogger("ZalviRen.Redbox.Application.Behaviors.WRC.BehaviorReconstruction");

        /// <summary>
        /// A channel that has controllers but no tracker is dropped here without any log entry. So
        /// is a channel whose trackers were all rejected.
        /// </summary>
        private static void ReconstructChanneledBehaviors(this List<Behavior> behaviors, Dictionary<string, SettingsOverlay> settingsOverlays)
        {
            // Create devices
            var behaviorsByChannel = settingsOverlays.CreateBehaviorsByChannelFromControllers();
            behaviorsByChannel.AddOutputs(settingsOverlays);

            // behaviors are sorted
            if (behaviorsByChannel.Any())
            {
                // Every value here is a ControllerAndOutputBehavior, because that is the only type
                // the builder lambdas add.
                foreach (ControllerAndOutputBehavior behavior in behaviorsByChannel.Values)
                {
                    if (behavior.ControllerZones.Count > 0 && behavior.OutputZones.Count > 0)
                        behaviors.Add(behavior);
                }
            }
        }

        /// <summary>
        /// A device counts as a broadcaster if it broadcasts a switch value, or broadcasts
        /// occupancy or daylight without controlling that type individually.
        /// </summary>
        private static SortedDictionary<int, Behavior> CreateBehaviorsByChannelFromControllers(this Dictionary<string, SettingsOverlay> settingsOverlays)
        {
            var behaviorsByChannel = new SortedDictionary<int, Behavior>();

            // Get the broadcasters
            var broadcasters = 
                settingsOverlays.Where(o => o.Value.IsBroadcaster && (o.Value.IsBroadcasting(BroadcastType.Switch) || o.Value.IsBroadcasting(BroadcastType.Occupancy) && !o.Value.IsIndividuallControlledOccupancy || o.Value.IsBroadcasting(BroadcastType.Daylight) && !o.Value.IsIndividuallyControlledPhotocell));

            // Define default behaviors
            var usedBroadcastChannels = new List<Address>();
            // This collects every broadcast address of each selected device, even addresses for
            // types the loop below skips.
            broadcasters.Select(o => o.Value).ToList().ForEach(so => so.BroadcastAddresses.Values.ToList().ForEach(ba => usedBroadcastChannels.AddRange(ba.Values.ToList())));
            usedBroadcastChannels = usedBroadcastChannels.Distinct().ToList();
            // Default mode is on only when every broadcaster uses exactly one distinct address,
            // and that address is channel 1. For example, an occupancy broadcaster and a switch
            // broadcaster that both sit on channel 1 turn it on.
            var defaultBehaviorsOnChannel1 = usedBroadcastChannels.Count == 1 && usedBroadcastChannels.First() == GroupAddress.FromChannelNumber(1).ToAddress();

            // The first device seen on a channel fixes that channel's behavior type and values.
            // Later devices join the first controller zone as single-pole members, but only if
            // both type and values match.
            Action<string, BehaviorType, List<int>, int> defineBroadcastBehavior = (deviceId, behaviorType, values, channelNumber) =>
            {
                if (!behaviorsByChannel.ContainsKey(channelNumber))
                {
                    var behavior = new ControllerAndOutputBehavior(behaviorType);
                    behavior.ControllerZones.Add(new Zone(new List<string> { deviceId }, values));
                    behaviorsByChannel.Add(channelNumber, behavior);
                }

                var thisBehavior = behaviorsByChannel[channelNumber] as ControllerAndOutputBehavior;
                if (thisBehavior.Type == behaviorType)
                {
                    var zone = thisBehavior.ControllerZones.First();
                    // SequenceEqual is order-sensitive, so [1, 2] and [2, 1] count as a mismatch.
                    // When that happens, the device is logged and left out of the zone.
                    if ((zone.BehaviorValues.SequenceEqual(values)))
                        zone.DevicePoles[deviceId] = new List<int> { 0 }; // Single pole by default
                    else
                        Log.Error($"Broadcaster {deviceId} has different behavior values: [{string.Join(", ", zone.BehaviorValues)}] - [{string.Join(", ", values)}]");
                }
                else if (channelNumber == 1 && defaultBehaviorsOnChannel1)
                {
                    Log.Info($"Default behaviors detected with broadcasters. Channel 1 will be {thisBehavior.Type} and channel 2 will be {behaviorType}");
                    if (!behaviorsByChannel.ContainsKey(2))
                    {
                        var behavior = new ControllerAndOutputBehavior(behaviorType);
                        behavior.ControllerZones.Add(new Zone(new List<string> { deviceId }, values));
                        behaviorsByChannel.Add(2, behavior);
                    }

                    var thisBehavior2 = behaviorsByChannel[2] as ControllerAndOutputBehavior;
                    var zone = thisBehavior2.ControllerZones.First();
                    zone.DevicePoles[deviceId] = new List<int> { 0 }; // Single pole by default
                }
                else
                    Log.Error($"Broadcaster {deviceId} has different behavior type on existing channel {channelNumber}: {thisBehavior.Type} - {behaviorType}");
            };

            // The checks run in the order occupancy, daylight, switch, and broadcasters are
            // processed in dictionary order. That order decides which type claims a channel first,
            // and in default mode it decides which type stays on channel 1.
            foreach (var behavior in broadcasters)
            {
                var deviceId = behavior.Key;
                var thisSettings = behavior.Value;

                // Occupancy
                if (thisSettings.IsBroadcasting(BroadcastType.Occupancy) && !thisSettings.IsIndividuallControlledOccupancy)
                {
                    // Generate the behaviors
                    var channelNumber = new GroupAddress(thisSettings.BroadcastAddresses[BroadcastType.Occupancy][0].ToBytes()).ChannelNumber;
                    var values = OccupancyDefinition.Broadcaster.GetValuesFromSettingsValue(thisSettings.SettingsValue);
                    defineBroadcastBehavior(deviceId, BehaviorType.BroadcastOccupancy, values, channelNumber);
                }

                // Daylight - No setting, only channel
                if (thisSettings.IsBroadcasting(BroadcastType.Daylight) && !thisSettings.IsIndividuallyControlledPhotocell)
                {
                    var channelNumber = new GroupAddress(thisSettings.BroadcastAddresses[BroadcastType.Daylight][0].ToBytes()).ChannelNumber;
                    // Daylight always passes an empty value list, so daylight broadcasters on the
                    // same channel always agree on values.
                    defineBroadcastBehavior(deviceId, BehaviorType.BroadcastDaylighting, new List<int>(), channelNumber);
                }

                //Send broadcastable switch value
                if (thisSettings.IsBroadcasting(BroadcastType.Switch))
                {
                    var channelNumber = new GroupAddress(thisSettings.BroadcastAddresses[BroadcastType.Switch][0].ToBytes()).ChannelNumber;
                    defineBroadcastBehavior(deviceId, BehaviorType.SwitchControl, new List<int>(), channelNumber);
                }
            }

            return behaviorsByChannel;
        }

        /// <summary>
        /// Trackers attach output zones only to channels that a broadcaster already created. Any
        /// other tracker channel is logged as having no controller.
        /// </summary>
        private static void AddOutputs(this SortedDictionary<int, Behavior> behaviorsByChannel, Dictionary<string, SettingsOverlay> settingsOverlays)
        {
            // Get the trackers
            var trackers = settingsOverlays.Where(o => o.Value.IsTracker);

            // Define default behaviors
            var usedTrackingChannels = new List<GroupAddress>();
            trackers.Select(o => o.Value).ToList().ForEach(so => so.TrackingAddresses.Values.ToList().ForEach(list => usedTrackingChannels.AddRange(list)));
            usedTrackingChannels = usedTrackingChannels.Distinct().ToList();
            // This uses the same single-channel-1 test as for broadcasters, but it is worked out
            // separately from the tracking addresses, so the two modes can differ.
            var defaultBehaviorsOnChannel1 = usedTrackingChannels.Count == 1 && usedTrackingChannels.First() == GroupAddress.FromChannelNumber(1);

            // A tracker can list several channels, and each one is checked on its own. One
            // rejected channel does not stop the rest.
            Action<string, BehaviorType, List<int>, List<int>> defineTrackingBehavior = (deviceId, behaviorType, values, channelNumbers) =>
            {
                foreach (var channelNumber in channelNumbers)
                {
                    if (behaviorsByChannel.ContainsKey(channelNumber))
                    {
                        var thisBehavior = behaviorsByChannel[channelNumber] as ControllerAndOutputBehavior;
                        if (thisBehavior.Type == behaviorType)
                        {
                            // The output zone is created lazily on first use. Only the first
                            // output zone is ever filled.
                            var zone = thisBehavior.OutputZones.FirstOrDefault();
                            if (zone == null)
                            {
                                zone = new Zone();
                                thisBehavior.OutputZones.Add(zone);
                            }

                            // The first tracker to join sets the zone's values, so that tracker
                            // always passes the check below. Every later tracker must match it
                            // exactly.
                            if (zone.DevicePoles.Count == 0)
                                zone.BehaviorValues = values;

                            if (zone.BehaviorValues.SequenceEqual(values))
                                zone.DevicePoles[deviceId] = new List<int> { 0 }; // Single pole by default
                            else
                                Log.Error($"Tracker {deviceId} has different behavior values: [{string.Join(", ", zone.BehaviorValues)}] - [{string.Join(", ", values)}]");
                        }
                        else if (channelNumber == 1 && defaultBehaviorsOnChannel1)
                        {
                            Log.Info($"Default behaviors detected with trackers. Channel 1 will be {thisBehavior.Type} and channel 2 will be {behaviorType}");
                            if (behaviorsByChannel.ContainsKey(2) && behaviorsByChannel[2].Type == behaviorType)
                            {
                                if (thisBehavior.Type == BehaviorType.BroadcastOccupancy && behaviorsByChannel[2].Type == BehaviorType.SwitchControl
                                    || thisBehavior.Type == BehaviorType.SwitchControl && behaviorsByChannel[2].Type == BehaviorType.BroadcastOccupancy)
                                {
                                    var thisBehavior2 = behaviorsByChannel[2] as ControllerAndOutputBehavior;
                                    var zone = thisBehavior2.OutputZones.FirstOrDefault();
                                    if (zone == null)
                                    {
                                        zone = new Zone();
                                        thisBehavior2.OutputZones.Add(zone);
                                    }

                                    // On channel 2, values are set only when the zone is empty and
                                    // are never compared. A later tracker with different values
                                    // still joins.
                                    if (zone.DevicePoles.Count == 0)
                                        zone.BehaviorValues = values;

                                    zone.DevicePoles[deviceId] = new List<int> { 0 }; // Single pole by default
                                    // This skips the error below, which covers every other
                                    // mismatch, including daylight pairings.
                                    continue;
                                }
                            }
                            Log.Error($"Tracker {deviceId} with default behavior is expecting non existent {behaviorType} behavior on channel {channelNumber}");
                        }
                        else
                            Log.Error($"Tracker {deviceId} has different behavior type on existing channel {channelNumber}: {thisBehavior.Type} - {behaviorType}");
                    }
                    else
                        Log.Error($"Tracker {deviceId} on channel {channelNumber} with no controller");
                }
            };

            // Trackers are not filtered for individual control, so a device can be both a tracker
            // here and an individual below.
            foreach (var behavior in trackers)
            {
                var deviceId = behavior.Key;
                var thisSettings = behavior.Value;

                // Occupancy
                if (thisSettings.IsTracking(BroadcastType.Occupancy))
                {
                    // Generate the behaviors
                    var channelNumbers = thisSettings.TrackingAddresses[BroadcastType.Occupancy].Select(adr => adr.ChannelNumber).ToList();
                    // Tracker values for occupancy and switch come from the device's
                    // SettingsValue, through a tracker definition for each type.
                    var values = OccupancyDefinition.Tracker.GetValuesFromSettingsValue(thisSettings.SettingsValue);
                    defineTrackingBehavior(deviceId, BehaviorType.BroadcastOccupancy, values, channelNumbers);
                }

                // Daylight
                if (thisSettings.IsTracking(BroadcastType.Daylight))
                {
                    var channelNumbers = thisSettings.TrackingAddresses[BroadcastType.Daylight].Select(adr => adr.ChannelNumber).ToList();
                    defineTrackingBehavior(deviceId, BehaviorType.BroadcastDaylighting, new List<int>(), channelNumbers);
                }

                //Tracked switch value
                if (thisSettings.IsTracking(BroadcastType.Switch))
                {
                    var channelNumbers = thisSettings.TrackingAddresses[BroadcastType.Switch].Select(adr => adr.ChannelNumber).ToList();
                    var values = SwitchDefinition.Tracker.GetValuesFromSettingsValue(thisSettings.SettingsValue);
                    defineTrackingBehavior(deviceId, BehaviorType.SwitchControl, values, channelNumbers);
                }
            }
        }

        /// <summary>
        /// Individual behaviors are not tied to channels. All devices of one type share a single
        /// behavior and its first zone.
        /// </summary>
        private static void ReconstructIndividualBehaviors(this List<Behavior> behaviors, Dictionary<string, SettingsOverlay> settingsOverlays)
        {
            // Locals
            var locals = settingsOverlays.Where(o => o.Value.IsIndividual);

            Action<string, BehaviorType, List<int>> defineLocalBehavior = (deviceId, behaviorType, values) =>
            {
                // The first device of a type creates the behavior and fixes its values. Later
                // devices must match them exactly, or they are logged and skipped.
                if (!behaviors.Exists(b => b.Type == behaviorType))
                {
                    var behavior = new IndividuallyControlledBehavior(behaviorType);
                    behavior.IndividuallyControlledZones.Add(new Zone(new List<string> { deviceId }, values));
                    behaviors.Add(behavior);
                }

                // First cannot fail here, because the block above guarantees a behavior of this
                // type exists.
                var thisBehavior = behaviors.First(b => b.Type == behaviorType) as IndividuallyControlledBehavior;
                var zone = thisBehavior.IndividuallyControlledZones.First();
                if (zone.BehaviorValues.SequenceEqual(values))
                    zone.DevicePoles[deviceId] = new List<int> { 0 }; // Single pole by default
                else
                    Log.Error($"Local {deviceId} has different behavior values: [{string.Join(", ", zone.BehaviorValues)}] - [{string.Join(", ", values)}]");
            };

            foreach (var behavior in locals)
            {
                var deviceId = behavior.Key;
                var thisSettings = behavior.Value;

                // Occupancy
                if (thisSettings.IsIndividuallControlledOccupancy)
                {   
                    // Generate the behavior
                    var values = OccupancyDefinition.Individual.GetValuesFromSettingsValue(thisSettings.SettingsValue);
                    defineLocalBehavior(deviceId, BehaviorType.IndividualOccupancy, values);
                }

                // Daylight
                if (thisSettings.IsIndividuallyControlledPhotocell)
                {
                    // Generate the behavior
                    defineLocalBehavior(deviceId, BehaviorType.IndividualDaylighting, new List<int>());
                }
            }
        }
    }
}
