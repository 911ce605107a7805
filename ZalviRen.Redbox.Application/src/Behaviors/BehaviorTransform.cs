/*
 * Turns lighting-control behaviors into per-device setting overlays, then writes those overlays
 * into each device's settings payloads. Transform first builds a baseline from GetBaselines, which
 * seeds fixed raw values on every pole that carries one of a set list of encodings.
 * AugmentOverlays then walks the behaviors in a fixed order, hands out channel indices, and merges
 * each behavior's generated setting values into the overlay of every targeted device pole through
 * AugmentWithBehavior. ProjectOverlayOntoSettingsByPayloads copies overlay values over matching
 * entries of each device's air-local, master, default and active payloads, and
 * ApplyTriggerEffectOverlay replaces trigger-effect collections separately. Overlays and devices
 * share the same string id keys, and both are changed in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class BehaviorTransform
    {
        /// <summary>
        /// Used only by AugmentWithBehavior, to record an error just before it rejects the two Nio
        /// encodings.
        /// </summary>
        private static readonly ILog Log = LogProvider.GetLogger("ZalviRen.Redbox.Application.Behaviors.BehaviorTransform");

        /// <summary>
        /// Builds one overlay per device id. The baseline dictionary is created first and the
        /// behaviors are merged into that same dictionary, so targeted poles take behavior values
        /// while untargeted poles keep the baseline. The returned dictionary has one key for each
        /// key of devices. ProjectOverlayOntoSettingsByPayloads relies on this, because it indexes
        /// the overlays by every device id.
        /// </summary>
        public static Dictionary<string, SettingsOverlay> Transform(this List<Behavior> behaviors, Dictionary<string, Device> devices)
        {
            // Must run before augmentation. AugmentWithBehavior merges trigger-effect masks only
            // into a pole value that already exists, and the seeded all-false mask gives each pole
            // carrying that encoding a value to merge into.
            var overlays = devices.GetBaselines();
            behaviors.AugmentOverlays(overlays, devices);
            return overlays;
        }

        /// <summary>
        /// Rewrites each device's payloads in place from the overlay stored under the same id. A
        /// device id that is missing from settingsOverlays raises KeyNotFoundException at the
        /// indexer. With the default skipSetPointEncodings of true, master and default payload
        /// entries for the five setpoint encodings keep their current values.
        /// </summary>
        public static void ProjectOverlayOntoSettingsByPayloads(this Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices, bool skipSetPointEncodings = true)
        {
            foreach (KeyValuePair<string, Device> device in devices)
            {
                string id = device.Key;
                Device d = device.Value;
                // AirLocalSettings is read by position: entry i is projected as pole i + 1, so
                // entry 0 takes the overlay's pole-1 values.
                for (int i = 0; i < d.AirLocalSettings.Count; i++)
                {
                    d.AirLocalSettings[i] = ProjectOverlayOnAirLocalPayload(settingsOverlays[id], d.AirLocalSettings[i], i);
                }

                // Master and default payloads are projected independently from the same overlay.
                // Each one takes the overlay value for every encoding and pole it carries,
                // whatever its other entries hold.
                d.MasterSettingsPayload = ProjectOverlayOnPayload(settingsOverlays[id], d.MasterSettingsPayload, skipSetPointEncodings);
                d.DefaultSettingsPayload = ProjectOverlayOnPayload(settingsOverlays[id], d.DefaultSettingsPayload, skipSetPointEncodings);

                // By default set the default and active payloads to the same payloads.
                d.ActiveSettingsPayload = OverwritePayload(d.DefaultSettingsPayload, d.DefaultSettingsPayload.GetValues());
            }
        }

        /// <summary>
        /// Replaces the trigger-effect association collection of each device that has an entry in
        /// teOverlaysByDevice. Devices without an entry keep their current collection, and overlay
        /// entries whose ids are not in devicesById are never read.
        /// </summary>
        public static void ApplyTriggerEffectOverlay(
            this Dictionary<string, TriggerEffectsOverlay> teOverlaysByDevice,
            Dictionary<string, Device> devicesById)
        {
            foreach (KeyValuePair<string, Device> device in devicesById)
            {
                string id = device.Key;
                Device d = device.Value;

                // The ContainsKey guard leaves devices without a trigger-effect overlay untouched
                // instead of raising on the indexer. The collection is read back at
                // TriggerEffectsOverlay.DefaultCapacity.
                if (teOverlaysByDevice.ContainsKey(id))
                    d.TriggerEffectAssociationCollection = teOverlaysByDevice[id]
                        .ToPayload().GetValues(TriggerEffectsOverlay.DefaultCapacity);
            }
        }

        /// <summary>
        /// Returns a payload with the same namespace and format key. Its values are those of
        /// settingsPayload, except where the overlay holds a value for the entry's encoding and
        /// pole number. Entries with no overlay value, and setpoint encodings while
        /// skipSetPointEncodings is true, are passed on as read.
        /// </summary>
        private static SettingsPayload ProjectOverlayOnPayload(SettingsOverlay settingsOverlay, SettingsPayload settingsPayload, bool skipSetPointEncodings)
        {
            // Rebuilt on each call. CombinedSetpoints2 is in this list, so the special case for it
            // below runs only when skipSetPointEncodings is false.
            var setPointEncodings = new List<SettingEncoding>
                { SettingEncoding.Setpoint1, SettingEncoding.Setpoint2, SettingEncoding.Setpoint3, SettingEncoding.CombinedSetpoints1, SettingEncoding.CombinedSetpoints2 };
            List<SettingValue> settingValues = settingsPayload.GetValues();
            for (int i = 0; i < settingValues.Count; i++)
            {
                SettingValue sv = settingValues[i];
                SettingEncoding enc = sv.Encoding;
                if (skipSetPointEncodings && setPointEncodings.Contains(enc))
                {
                    continue;
                }
                // Both levels are checked: the overlay maps an encoding to a per-pole map, and a
                // pole missing from that map means the overlay has nothing for this entry.
                if (settingsOverlay.ContainsKey(enc) && settingsOverlay[enc].ContainsKey(sv.PoleNumber))
                {
                    // For CombinedSetpoints2, only the first decoded value on each side is
                    // compared against 8. The entry is replaced only when exactly one side decodes
                    // to 8. For example, payload 8 against overlay 10 is replaced, while 10
                    // against 10 or 8 against 8 keeps the payload entry.
                    if (enc == SettingEncoding.CombinedSetpoints2)
                    {
                        int activeSetpoints = SetPointCombinationTransform.GetActualValues(sv.GetValueInt32(), true)[0];
                        int overlaySetpoints = SetPointCombinationTransform.GetActualValues(settingsOverlay[enc][sv.PoleNumber].GetValueAsInt(), true)[0];

                        if ((activeSetpoints == 8 && overlaySetpoints == 8) || (activeSetpoints != 8 && overlaySetpoints != 8))
                        {
                            continue;
                        }
                    }
                    // The replacement keeps the entry's own encoding and pole number and takes
                    // only its value from the overlay.
                    settingValues[i] = new SimpleSettingValue(enc, sv.PoleNumber, settingsOverlay[enc][sv.PoleNumber]);
                }
            }
            // The list passed on holds every entry of the source payload in its original order,
            // replaced or not.
            return SettingsPayload.FromValues(settingsPayload.Namespace, settingsPayload.SettingFormatKey, settingValues);
        }

        /// <summary>
        /// Rebuilds a payload from settingsPayload's namespace and format key with the given
        /// values. ProjectOverlayOntoSettingsByPayloads uses it to form the active payload from the
        /// default payload's own values.
        /// </summary>
        private static SettingsPayload OverwritePayload(SettingsPayload settingsPayload, List<SettingValue> settingValues)
        {
            return SettingsPayload.FromValues(settingsPayload.Namespace, settingsPayload.SettingFormatKey, settingValues);
        }

        /// <summary>
        /// Unlike ProjectOverlayOnPayload, this method skips no setpoint encodings. The pole used
        /// for both lookup and replacement comes from poleIndex, not from each entry's own pole
        /// number.
        /// </summary>
        private static WideBitmaskChannelPayload ProjectOverlayOnAirLocalPayload(SettingsOverlay settingsOverlay, WideBitmaskChannelPayload airLocalSettings, int poleIndex)
        {
            // poleIndex is zero-based while overlay poles are one-based, so index 2 looks up pole
            // 3.
            int poleNumber = poleIndex + 1;

            List<SettingValue> settingValues = airLocalSettings.GetValues();
            for (int i = 0; i < settingValues.Count; i++)
            {
                SettingEncoding enc = settingValues[i].Encoding;
                if (settingsOverlay.ContainsKey(enc) && settingsOverlay[enc].ContainsKey(poleNumber))
                {
                    settingValues[i] = new SimpleSettingValue(enc, poleNumber, settingsOverlay[enc][poleNumber]);
                }
            }

            // The rebuilt channel payload takes the computed pole number and keeps the source
            // payload's flags.
            return WideBitmaskChannelPayload.FromValues(poleNumber, settingValues, airLocalSettings.Flags);
        }

        /// <summary>
        /// Overlay of setpoint, switching, and output settings that represents the device's baseline
        /// </summary>
        public static Dictionary<string, SettingsOverlay> GetBaselines(this Dictionary<string, Device> devices)
        {
            // Each device gets its own new overlay, so pole writes made later for one device never
            // reach another device's overlay.
            var baselines = new Dictionary<string, SettingsOverlay>();
            foreach (KeyValuePair<string, Device> device in devices)
            {
                string id = device.Key;
                Device d = device.Value;
                baselines.Add(id, d.MakeBaselineOverlay());
            }

            return baselines;
        }

        /// <summary>
        /// Gets a SettingsOverlay with defaulted setpoint, onoff, and dimming unit settings
        /// for a given Device and preset
        /// </summary>
        private static SettingsOverlay MakeBaselineOverlay(this Device device)
        {
            // Each seeding call below writes only for encodings the device actually carries. For
            // an encoding the device lacks, that call adds nothing to the overlay, and
            // AugmentWithBehavior later skips that encoding for the device as well.
            var s = new SettingsOverlay();
            // SwitchingOffAutomatic
            s.SeedOverlayValuesForPoles(device, SettingEncoding.SwitchingOffAutomatic, 1);

            // SwitchingOffSetAutoEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.SwitchingOffSetAutoEnable, 1);

            // SwitchingOffOpExtAction
            s.SeedOverlayValuesForPoles(device, SettingEncoding.SwitchingOffOpExtAction, 1);

            // DimmingLevelCurrent2
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrent2, 3);

            // OffsetExtBreakInDurationSeconds
            s.SeedOverlayValuesForPoles(device, SettingEncoding.OffsetExtBreakInDurationSeconds, 1);

            // DimmingLevelRequestedSource
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelRequestedSource, 1);

            // HoldTime2Nio
            s.SeedOverlayValuesForPoles(device, SettingEncoding.HoldTime2Nio, 10);

            // OffsetExtBreakInDuration2Nio
            s.SeedOverlayValuesForPoles(device, SettingEncoding.OffsetExtBreakInDuration2Nio, 1);

            // HoldTimeOnDemandSeconds
            s.SeedOverlayValuesForPoles(device, SettingEncoding.HoldTimeOnDemandSeconds, 100);

            // OffsetExtBreakInDurationMinutes
            s.SeedOverlayValuesForPoles(device, SettingEncoding.OffsetExtBreakInDurationMinutes, 1);

            // SwitchingOffAutomaticOnDemandBeginSeconds
            s.SeedOverlayValuesForPoles(device, SettingEncoding.SwitchingOffAutomaticOnDemandBeginSeconds, 5);

            // DayNightOpPushButtonDayToNight
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DayNightOpPushButtonDayToNight, 3);

            // NightLevelEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.NightLevelEnable, 2);

            // DayNightOpDeviceEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DayNightOpDeviceEnable, 2);

            // ManualMaxBrLimitation
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ManualMaxBrLimitation, 2);

            // SwitchOffDelayTimeExtAuto
            s.SeedOverlayValuesForPoles(device, SettingEncoding.SwitchOffDelayTimeExtAuto, 1);

            // ActivationDeviceSetpointEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActivationDeviceSetpointEnable, 1);

            // DimmingLevelCurrentSource
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrentSource, 1);

            // DimmingLevelCurrent2Policy
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrent2Policy, 1);

            // ActiveRrChannelsPolicy
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActiveRrChannelsPolicy, 1);

            // DimmingLevelCurrentSource2Policy
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrentSource2Policy, 1);

            // DaylightRrChannels
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DaylightRrChannels, 0);

            // ActiveRrChannels
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActiveRrChannels, 1);

            // ActivationDeviceEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActivationDeviceEnable, 0);

            // BrLvlDefinition
            s.SeedOverlayValuesForPoles(device, SettingEncoding.BrLvlDefinition, 0);

            // DimmingLevelCurrent2Enable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrent2Enable, 0);

            // ActiveRrChannelsEnable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActiveRrChannelsEnable, 0);

            // DimmingLevelCurrentSource2Enable
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DimmingLevelCurrentSource2Enable, 0);

            // ActivationDeviceRrChannel
            s.SeedOverlayValuesForPoles(device, SettingEncoding.ActivationDeviceRrChannel, 0);

            // DayAndNightSetptsDefinition
            s.SeedOverlayValuesForPoles(device, SettingEncoding.DayAndNightSetptsDefinition, 0);

            // A 128-bit all-false mask is seeded, so each pole carrying TriggerEffectAssociation
            // starts with no channels set. Trackers later OR their channel bit into it. 128 is
            // also the bound that the channel-index checks further down enforce.
            var fullArray = new BitArray(128, false);
            // Rules enabled
            s.SeedOverlayValuesForPoles(device, SettingEncoding.TriggerEffectAssociation, fullArray);

            // Combined setpoints
            int deviceCombinedSetpoints = SetPointCombinationTransform.GetVirtualValue(new [] { 8, 5 });
            // The baseline packs {8, 5} through GetVirtualValue, and the daylight paths set {10,
            // 5} on the poles they target. Because the projection skips CombinedSetpoints2 by
            // default, either value reaches the master and default payloads only when
            // skipSetPointEncodings is false.
            s.SeedOverlayValuesForPoles(device, SettingEncoding.CombinedSetpoints2, deviceCombinedSetpoints);

            return s;
        }

        /// <summary>
        /// Forcibly applies a setting encoding to a Device overlay, for all poles on a particular encoding.
        /// </summary>
        private static void SeedOverlayValuesForPoles(this SettingsOverlay settingsOverlay, Device device, SettingEncoding encoding, int value)
        {
            // Wraps the integer as a raw setting value and seeds it on each of the device's poles
            // that carry the encoding.
            settingsOverlay.SeedOverlayValuesForPoles(encoding, device.AllSettingValues, new RawSettingValue(value));
        }

        /// <summary>
        /// Forcibly applies a setting encoding to a Device overlay, for all poles on a particular encoding.
        /// </summary>
        private static void SeedOverlayValuesForPoles(this SettingsOverlay settingsOverlay, Device device, SettingEncoding encoding, BitArray value)
        {
            // Same as the integer overload, but for bit-mask encodings; only the trigger-effect
            // mask is seeded this way.
            settingsOverlay.SeedOverlayValuesForPoles(encoding, device.AllSettingValues, new RawSettingValue(value));
        }

        /// <summary>
        /// Forcibly applies a setting encoding to a Device overlay, for all poles on a particular encoding.
        /// </summary>
        private static void SeedOverlayValuesForPoles(this SettingsOverlay settingsOverlay, SettingEncoding encoding, List<SettingValue> values, RawSettingValue rawSettingValue)
        {
            // Scans every setting value on the device, so one call writes once per matching entry.
            // A device with the encoding on poles 1 and 2 gets a value on both poles, and a
            // repeated entry for the same pole sets that pole again.
            foreach (SettingValue setting in values)
            {
                if (setting.Encoding == encoding)
                {
                    // dont worry about encoding format, this form should just set the raw value
                    settingsOverlay.SetPoleValue(encoding, setting.PoleNumber, rawSettingValue);
                }
            }
        }

        /// <summary>
        /// Adds specified behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlays(this List<Behavior> behaviors, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices)
        {
            // A new allocator is made for each call, and every channel decision in this method
            // goes through it.
            var channelAllocation = new ChannelAllocation();

            // Get all of the controller and output behaviors
            IEnumerable<Behavior> controllerAndOutputBehaviors = behaviors.Where(b => b is ControllerAndOutputBehavior);

            // Any controller and output behavior with a non-negative channel index is a fixed channel that needs allocation marked
            var allocatedBehaviors = controllerAndOutputBehaviors.Where(b => b.ChannelIndex >= 0).OrderBy(b => b.ChannelIndex).ToList();
            // Each distinct fixed index is offered to the allocator once, and all of them come
            // before any on-demand request. Two behaviors fixed on channel 4 register it once, and
            // both still use 4, because the index lambda below returns a non-negative ChannelIndex
            // unchanged.
            allocatedBehaviors.Select(b => b.ChannelIndex).Distinct().ToList().ForEach(c => channelAllocation.TryToAllocateChannelIndex(c));

            // Any behavior with a channel index of -1 is an allocate-on-demand behavior that should be tracked for channel requests
            var allocateOnDemandBehaviors = controllerAndOutputBehaviors.Where(b => b.ChannelIndex == -1);

            // Controller-and-output behaviors with a channel index below -1 match neither filter
            // and are never applied. Processing order is fixed-channel behaviors by ascending
            // index, then on-demand ones, then individually controlled ones. A later behavior sets
            // over an earlier one on the same encoding and pole, except for the three encodings
            // that AugmentWithBehavior merges.
            if (allocateOnDemandBehaviors.Any()) 
                allocatedBehaviors.AddRange(allocateOnDemandBehaviors);

            // Individually controlled behaviors take no channel here and are appended last, so
            // their values land after every controller-and-output behavior.
            IEnumerable<Behavior> localBehaviors = behaviors.Where(b => b is IndividuallyControlledBehavior);

            if (localBehaviors.Any())
                allocatedBehaviors.AddRange(localBehaviors);

            foreach (var behavior in allocatedBehaviors)
            {
                BehaviorType behaviorType = behavior.Type;
                if (behavior is ControllerAndOutputBehavior)
                {
                    var controllerAndOutputBehavior = behavior as ControllerAndOutputBehavior;

                    // Deferred, so an on-demand behavior asks the allocator only when the lambda
                    // is invoked. Only the two broadcast types invoke it; switch control and
                    // preset scene never take a channel.
                    Func<int> getChannelIndexFunc = () => controllerAndOutputBehavior.ChannelIndex >= 0 
                        ? controllerAndOutputBehavior.ChannelIndex 
                        : channelAllocation.GetNextAvailableChannelIndex();

                    // Preset scenes add nothing to any overlay and are skipped before any channel
                    // is requested.
                    if (new List<BehaviorType> { BehaviorType.PresetScene }.Contains(behaviorType))
                    {
                        continue;
                    }
                    else if (behaviorType == BehaviorType.BroadcastOccupancy)
                    {
                        // The same index feeds both zone kinds. Controller zones write it as
                        // ActivationDeviceRrChannel, and output zones set that bit in
                        // TriggerEffectAssociation.
                        int channelIndex = getChannelIndexFunc.Invoke();
                        AugmentOverlaysWithBroadcastOccupancyBehavior(controllerAndOutputBehavior, settingsOverlays, devices, channelIndex);
                    }
                    else if (behaviorType == BehaviorType.BroadcastDaylighting)
                    {
                        // Controller zones write this index into DayAndNightSetptsDefinition, and
                        // output zones set the same bit in TriggerEffectAssociation.
                        int channelIndex = getChannelIndexFunc.Invoke();
                        AugmentOverlaysWithBroadcastDaylightBehavior(controllerAndOutputBehavior, settingsOverlays, devices, channelIndex);
                    }
                    else if (behaviorType == BehaviorType.SwitchControl)
                    {
                        // Switch control uses no channel index, and only its output zones are
                        // applied.
                        AugmentOverlaysWithSwitchBehavior(controllerAndOutputBehavior, settingsOverlays, devices);
                    }
                    else
                        throw new NotImplementedException("New controller and output behavior type?");
                }
                else if (behavior is IndividuallyControlledBehavior)
                {
                    var individualBehavior = behavior as IndividuallyControlledBehavior;
                    if (behaviorType == BehaviorType.IndividualDaylighting)
                    {
                        AugmentOverlaysWithLocalDaylightBehavior(individualBehavior, settingsOverlays, devices);
                    }
                    else if (behaviorType == BehaviorType.IndividualOccupancy)
                    {
                        AugmentOverlaysWithLocalOccupancyBehavior(individualBehavior, settingsOverlays, devices);
                    }
                    else
                        throw new NotImplementedException("New individual behavior type?");
                }
                else
                {
                    throw new TypeLoadException("Unsupported behavior");
                }
            }
        }

        /// <summary>
        /// Augments specified controller and output behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlaysWithBroadcastOccupancyBehavior(this ControllerAndOutputBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices, int channelIndex)
        {
            // Controller zones are configured as occupancy broadcasters and output zones as
            // occupancy trackers. Each zone's BehaviorValues are converted for each targeted
            // device and applied to that device's listed zero-based pole indices. A target id that
            // is absent from settingsOverlays or devices raises KeyNotFoundException.
            foreach (Zone controllerZone in behavior.ControllerZones)
            {
                var behaviorValues = controllerZone.BehaviorValues;
                foreach (KeyValuePair<string, List<int>> target in controllerZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    // Built inside the device loop, so each target gets its own list, and the
                    // channel and length checks run again for every target.
                    List<SimpleSettingValue> settingValues = behaviorValues.GetSettingValuesForOccupancyBroadcaster(channelIndex);

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device d = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, d, poleIndices);
                }
            }
            // Output zones take tracker values carrying the same channelIndex that the controller
            // zones broadcast on.
            foreach (Zone outputZone in behavior.OutputZones)
            {
                var behaviorValues = outputZone.BehaviorValues;
                foreach (KeyValuePair<string, List<int>> target in outputZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = behaviorValues.GetSettingValuesForOccupancyTracker(channelIndex);

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
        }

        /// <summary>
        /// Augments specified Controller And Output behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlaysWithBroadcastDaylightBehavior(this ControllerAndOutputBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices, int channelIndex)
        {
            // Daylight broadcaster values depend only on channelIndex, so the controller zones'
            // BehaviorValues are not read.
            foreach (Zone controllerZone in behavior.ControllerZones)
            {
                foreach (KeyValuePair<string, List<int>> target in controllerZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = channelIndex.GetSettingValuesForDaylightBroadcaster();

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
            // Output zones turn their BehaviorValues into daylight tracker settings on the shared
            // channel.
            foreach (Zone outputZone in behavior.OutputZones)
            {
                var behaviorValues = outputZone.BehaviorValues;
                foreach (KeyValuePair<string, List<int>> target in outputZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = behaviorValues.GetSettingValuesForDaylightTracker(channelIndex);

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
        }

        /// <summary>
        /// Augments specified Controller And Output behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlaysWithSwitchBehavior(this ControllerAndOutputBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices)
        {
            // Only output zones are read; controller zones of a switch behavior contribute
            // nothing.
            foreach (Zone outputZone in behavior.OutputZones)
            {
                var behaviorValues = outputZone.BehaviorValues;
                foreach (KeyValuePair<string, List<int>> target in outputZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = behaviorValues.GetSettingValuesForSwitchTracker();

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
        }

        /// <summary>
        /// Augments specified Individually Controlled behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlaysWithLocalDaylightBehavior(this IndividuallyControlledBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices)
        {
            // Every target receives the same fixed list, built from no zone values and no channel
            // index.
            foreach (Zone localZone in behavior.IndividuallyControlledZones)
            {
                foreach (KeyValuePair<string, List<int>> target in localZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = GetSettingValuesForLocalDaylightBroadcaster();

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
        }

        /// <summary>
        /// Augments specified Individually Controlled behavior to settings overlays to create a transformation of the device settings
        /// </summary>
        private static void AugmentOverlaysWithLocalOccupancyBehavior(this IndividuallyControlledBehavior behavior, Dictionary<string, SettingsOverlay> settingsOverlays, Dictionary<string, Device> devices)
        {
            // Each zone's BehaviorValues supply the nine inputs read by
            // GetSettingValuesForLocalOccupancyBroadcaster.
            foreach (Zone localZone in behavior.IndividuallyControlledZones)
            {
                var behaviorValues = localZone.BehaviorValues;
                foreach (KeyValuePair<string, List<int>> target in localZone.DevicePoles)
                {
                    string targetKey = target.Key;
                    List<int> poleIndices = target.Value;

                    List<SimpleSettingValue> settingValues = behaviorValues.GetSettingValuesForLocalOccupancyBroadcaster();

                    SettingsOverlay settingsOverlay = settingsOverlays[targetKey];
                    Device device = devices[targetKey];
                    settingsOverlay.AugmentWithBehavior(settingValues, device, poleIndices);
                }
            }
        }

        /// <summary>
        /// Writes each generated value onto one pole of the overlay. That pole comes from the
        /// device's first setting value with the same encoding; the value's own pole argument is
        /// never read here. The write happens only when that pole is 0 or its zero-based index is
        /// in poleIndices. For example, poleIndices {0, 2} accepts poles 1 and 3.
        /// </summary>
        public static void AugmentWithBehavior(
            this SettingsOverlay settingsOverlay,
            List<SimpleSettingValue> settingValues,
            Device device,
            List<int> poleIndices)
        {
            foreach (SimpleSettingValue behaviorSetting in settingValues)
            {
                var forcedSeedValue = behaviorSetting;
                SettingEncoding encoding = forcedSeedValue.Encoding;

                // Every generated value, integer or bit array, is carried into the overlay as a
                // raw bit mask.
                var behaviorBitmask = forcedSeedValue.GetValueBitMask();

                // Get first setting value that matches encoding
                SettingValue deviceExemplar = device.AllSettingValues.FirstOrDefault(s => s.Encoding == encoding);

                // A device without this encoding yields null, and the value is dropped for that
                // device.
                if (deviceExemplar != null)
                {
                    // When the device carries either Nio encoding, this exception ends the whole
                    // transform, since nothing here catches it. The occupancy tracker and local
                    // occupancy lists always include both encodings. Baseline seeding writes them
                    // without passing through this check.
                    if (encoding == SettingEncoding.HoldTime2Nio || encoding == SettingEncoding.OffsetExtBreakInDuration2Nio)
                    {
                        Log.Error("NioLed encountered");
                        throw new NotSupportedException("NioLeds are not fully supported");
                    }

                    int pole = deviceExemplar.PoleNumber;
                    // Pole 0 is accepted whatever poleIndices holds; pole 2 is accepted only when
                    // index 1 is listed.
                    if (poleIndices.Contains(pole - 1) || pole == 0)
                    {
                        // Only these three encodings merge with a stored value. Every other
                        // encoding replaces whatever the baseline or an earlier behavior set on
                        // this pole.
                        bool preserveExistingChannels = (
                            encoding == SettingEncoding.TriggerEffectAssociation
                            || encoding == SettingEncoding.DimmingLevelRequested2
                            || encoding == SettingEncoding.ActiveRrChannels2
                        );

                        if (preserveExistingChannels)
                        {
                            // Preserve rule channels. Add new rules to the device, don't replace the tracked rules
                            if (settingsOverlay.ContainsKey(encoding) && settingsOverlay[encoding].ContainsKey(pole))
                            {
                                // BitArray.Length truncates or pads with false, so the new mask
                                // matches the stored length, which CompositeTrackingChannels
                                // requires. A generated 128-bit mask against a stored 128-bit
                                // value keeps every bit.
                                behaviorBitmask.Length = settingsOverlay[encoding][pole].BitArrayLength;

                                RawSettingValue compositeTracking = CompositeTrackingChannels(
                                    settingsOverlay[encoding][pole]
                                    , new RawSettingValue(behaviorBitmask));

                                // For example, a pole already tracking channel 3 that receives
                                // channel 7 ends up with bits 3 and 7 set.
                                settingsOverlay.SetPoleValue(encoding, pole, compositeTracking);

                                // Skips the plain set below, which would otherwise drop the
                                // channels collected so far.
                                continue;
                            }
                        }

                        // Reached for non-merged encodings, or for a merged encoding with no
                        // stored value on this pole yet; both cases write the new mask directly.
                        settingsOverlay.SetPoleValue(encoding, pole, new RawSettingValue(behaviorBitmask));
                    }
                }
            }
        }

        /// <summary>
        /// ORs two equal-length masks bit by bit into a new mask. For bits {1, 4} and {4, 9} the
        /// result is {1, 4, 9}. Mismatched lengths throw ArgumentException before any bit is read.
        /// </summary>
        private static RawSettingValue CompositeTrackingChannels(
            RawSettingValue originalChannels,
            RawSettingValue newChannels)
        {
            if (originalChannels.BitArrayLength != newChannels.BitArrayLength)
                throw new ArgumentException("Channel bitmasks to composite must be the same length");

            // The result is a fresh array; both inputs are only read.
            var compositeChannels = new BitArray(originalChannels.BitArrayLength, false);
            for (int i = 0; i < originalChannels.BitArrayLength; ++i)
            {
                if (originalChannels.BitArrayValue[i] || newChannels.BitArrayValue[i])
                {
                    compositeChannels[i] = true;
                }
            }

            return new RawSettingValue(compositeChannels);
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device as an occupancy broadcaster
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForOccupancyBroadcaster(this List<int> behaviorValues, int channelIndex)
        {
            // This check prevents the error "Index was outside the bounds of the array"
            if (channelIndex >= 128)
            {
                // Indices of 128 or more throw here, before the channel is written into any
                // setting.
                throw new IndexOutOfRangeException("Channel index exceeds channel pool size");
            }

            // The length check runs before any value is read. The method then uses [0] for the
            // push-button setting, [1] to choose between two encodings, and [2] for an optional
            // brightness limit.
            OccupancyDefinition.Broadcaster.CheckValuesLength(behaviorValues.Count);

            var settingValues = new List<SimpleSettingValue>();

            // The channel index is written as ActivationDeviceRrChannel, which is how output
            // trackers on the same channel are paired with this broadcaster.
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActivationDeviceSetpointEnable, Int32.MaxValue, 2));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActivationDeviceEnable, Int32.MaxValue, 1));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActivationDeviceRrChannel, Int32.MaxValue, channelIndex));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannels, Int32.MaxValue, 0));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DayNightOpPushButtonDayToNight, Int32.MaxValue, behaviorValues[0]));

            // Values below 10 go to NightLevelEnable unchanged, and 10 or more go to
            // DayNightOpDeviceEnable less 10. For example, 4 sets NightLevelEnable to 4 and 12
            // sets DayNightOpDeviceEnable to 2.
            var behaviorValue = behaviorValues[1];
            int nightLevelEnableValue = 10;
            if (behaviorValue < nightLevelEnableValue)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.NightLevelEnable, Int32.MaxValue, behaviorValue));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.DayNightOpDeviceEnable, Int32.MaxValue, behaviorValue - nightLevelEnableValue));
            }

            var behaviorValuesIndex2 = behaviorValues[2];
            // -1 adds no entry, so the pole keeps the baseline ManualMaxBrLimitation of 2 unless
            // another behavior sets it.
            if (behaviorValuesIndex2 != -1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.ManualMaxBrLimitation, Int32.MaxValue, behaviorValuesIndex2));
            }

            return settingValues;
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device as an occupancy tracker
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForOccupancyTracker(this List<int> behaviorValues, int channelIndex)
        {
            // This check prevents the error "Index was outside the bounds of the array"
            if (channelIndex >= 128)
            {
                throw new IndexOutOfRangeException("Channel index exceeds channel pool size");
            }

            // Reads six values, [0] through [5], after the length check.
            OccupancyDefinition.Tracker.CheckValuesLength(behaviorValues.Count);

            var settingValues = new List<SimpleSettingValue>();

            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannelsPolicy, Int32.MaxValue, 2));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannelsEnable, Int32.MaxValue, 1));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannels, Int32.MaxValue, 0));

            // A one-bit mask: channel 5 sets only bit 5. AugmentWithBehavior then ORs it into the
            // pole's stored mask instead of replacing that mask.
            var newChannelBitArray = new BitArray(128, false);
            newChannelBitArray[channelIndex] = true;
            settingValues.Add(new SimpleSettingValue(SettingEncoding.TriggerEffectAssociation, Int32.MaxValue, newChannelBitArray));

            // [0] equal to 1 selects the pair 2 and 0; any other value selects 1 and 1.
            if (behaviorValues[0] == 1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffSetAutoEnable, Int32.MaxValue, 2));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationSeconds, Int32.MaxValue, 0));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffSetAutoEnable, Int32.MaxValue, 1));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationSeconds, Int32.MaxValue, 1));
            }

            // [1] and [2] are each written twice: raw, and converted by
            // GetNioLedValueFromGranular. For example, 30 becomes 3 in the Nio encoding.
            settingValues.Add(new SimpleSettingValue(SettingEncoding.HoldTimeOnDemandSeconds, Int32.MaxValue, behaviorValues[1]));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.HoldTime2Nio, Int32.MaxValue, GetNioLedValueFromGranular(behaviorValues[1])));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationMinutes, Int32.MaxValue, behaviorValues[2]));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDuration2Nio, Int32.MaxValue, GetNioLedValueFromGranular(behaviorValues[2])));

            // -1 writes only SwitchingOffAutomatic as 2. Any other value writes it as the begin
            // seconds and sets SwitchingOffAutomatic to 1.
            if (behaviorValues[3] == -1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomatic, Int32.MaxValue, 2));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomaticOnDemandBeginSeconds, Int32.MaxValue, behaviorValues[3]));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomatic, Int32.MaxValue, 1));
            }

            // [4] and [5] are written as given, with no conversion.
            settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchOffDelayTimeExtAuto, Int32.MaxValue, behaviorValues[4]));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ManualBrLowerLimit, Int32.MaxValue, behaviorValues[5]));

            return settingValues;
        }

        /// <summary>
        /// Converts a granularity time value in seconds to the unitless value expected by an nio led.
        /// </summary>
        private static int GetNioLedValueFromGranular(int granular)
        {
            // Values not listed in the cases below fall to the default branch. For example, 7, 19
            // and any negative value give 2. From 20 upward, integer division by 10 drops the
            // remainder, so 45 gives 4 and 90 gives 9.
            switch (granular)
            {
                case 0:
                    return 0; // switch to 0 for "no delay"
                case 1:
                    return 1; // switch to 1 for 1 second
                case 5:
                    return 11; // switch to 11 for 5 seconds
                case 10:
                    return 12; // switch to 12 for 10 seconds
                default:
                    if (granular < 20) // switch to 2 for a value of 2-19
                        return 2;
                    return (granular / 10); // for all others, switch to the multipler 
            }
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device as an daylight broadcaster
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForDaylightBroadcaster(this int channelIndex)
        {
            // This check prevents the error "Index was outside the bounds of the array"
            if (channelIndex >= 128)
            {
                throw new IndexOutOfRangeException("Channel index exceeds channel pool size");
            }

            // Takes no zone values. The channel index goes into DayAndNightSetptsDefinition, and
            // DaylightRrChannels is set to 0, where the local daylight list sets 1.
            var settingValues = new List<SimpleSettingValue>();

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource, Int32.MaxValue, 2));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.BrLvlDefinition, Int32.MaxValue, 1));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DayAndNightSetptsDefinition, Int32.MaxValue, channelIndex));

            // Replaces the baseline {8, 5} with {10, 5} on targeted poles. It reaches payloads
            // only when setpoint encodings are not skipped.
            int combinedSetpoints = SetPointCombinationTransform.GetVirtualValue(new []{10,5});
            settingValues.Add(new SimpleSettingValue(SettingEncoding.CombinedSetpoints2, Int32.MaxValue, combinedSetpoints));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DaylightRrChannels, Int32.MaxValue, 0));

            return settingValues;
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device as an daylight tracker
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForDaylightTracker(this List<int> behaviorValues, int channelIndex)
        {
            // This check prevents the error "Index was outside the bounds of the array"
            if (channelIndex >= 128)
            {
                throw new IndexOutOfRangeException("Channel index exceeds channel pool size");
            }

            // Only [0] is read, after the length check, and it is written as
            // IntermediateLevelRequestBehaviour.
            DaylightDefinition.Tracker.CheckValuesLength(behaviorValues.Count);

            var settingValues = new List<SimpleSettingValue>();

            var newChannelBitArray = new BitArray(128, false);
            // The channel bit is merged into TriggerEffectAssociation through AugmentWithBehavior,
            // the same way as for occupancy trackers.
            newChannelBitArray[channelIndex] = true;

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelRequestedSource, Int32.MaxValue, 3));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource2Policy, Int32.MaxValue, 2));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource2Enable, Int32.MaxValue, 1));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.TriggerEffectAssociation, Int32.MaxValue, newChannelBitArray));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.IntermediateLevelRequestBehaviour, Int32.MaxValue, behaviorValues[0]));

            return settingValues;
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device as a switch tracker
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForSwitchTracker(this List<int> behaviorValues)
        {
            // Only [0] is read, after the length check.
            SwitchDefinition.Tracker.CheckValuesLength(behaviorValues.Count);

            var settingValues = new List<SimpleSettingValue>();

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrent2Policy, Int32.MaxValue, 2));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrent2Enable, Int32.MaxValue, 1));

            int policyRule = behaviorValues[0];
            // 1 or -1 sets DimmingLevelCurrent2 to 3, and any other value sets it to 1. For
            // example, 0 gives 1.
            if (policyRule == 1 || policyRule == -1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrent2, Int32.MaxValue, 3));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrent2, Int32.MaxValue, 1));
            }

            return settingValues;
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device receiving local daylighting as a broadcaster
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForLocalDaylightBroadcaster()
        {
            // Builds the same list on every call, with no channel index and no zone input. The
            // daylight settings are applied to the device's own poles only.
            var settingValues = new List<SimpleSettingValue>();

            int combinedSetpoints = SetPointCombinationTransform.GetVirtualValue(new []{10,5});
            settingValues.Add(new SimpleSettingValue(SettingEncoding.CombinedSetpoints2, Int32.MaxValue, combinedSetpoints));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelRequestedSource, Int32.MaxValue, 3));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.BrLvlDefinition, Int32.MaxValue, 1));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource2Enable, Int32.MaxValue, 1));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource2Policy, Int32.MaxValue, 2));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.DimmingLevelCurrentSource, Int32.MaxValue, 2));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DaylightRrChannels, Int32.MaxValue, 1));

            return settingValues;
        }

        /// <summary>
        /// Returns the SimpleSettingValues necessary to configure the device receiving local occupancy as a broadcaster
        /// </summary>
        public static List<SimpleSettingValue> GetSettingValuesForLocalOccupancyBroadcaster(this List<int> behaviorValues)
        {
            // Reads nine values, [0] through [8], not in index order. [3] feeds the push button
            // and [5] the night split. [0] sets the auto-enable pair, [1] and [2] the hold and
            // offset times, and [4] the automatic-off begin seconds. [6] through [8] feed the
            // brightness limits and the delay.
            OccupancyDefinition.Individual.CheckValuesLength(behaviorValues.Count);

            var settingValues = new List<SimpleSettingValue>();

            settingValues.Add(new SimpleSettingValue(SettingEncoding.DayNightOpPushButtonDayToNight, Int32.MaxValue, behaviorValues[3]));
            // The split at 10 matches the broadcaster: 3 sets NightLevelEnable to 3, and 14 sets
            // DayNightOpDeviceEnable to 4.
            var behaviorValue = behaviorValues[5];
            int nightLevelEnableValue = 10;
            if (behaviorValue < nightLevelEnableValue)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.NightLevelEnable, Int32.MaxValue, behaviorValue));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.DayNightOpDeviceEnable, Int32.MaxValue, behaviorValue - nightLevelEnableValue));
            }

            if (behaviorValues[0] == 1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffSetAutoEnable, Int32.MaxValue, 2));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationSeconds, Int32.MaxValue, 0));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffSetAutoEnable, Int32.MaxValue, 1));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationSeconds, Int32.MaxValue, 1));
            }

            settingValues.Add(new SimpleSettingValue(SettingEncoding.HoldTimeOnDemandSeconds, Int32.MaxValue, behaviorValues[1]));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.HoldTime2Nio, Int32.MaxValue, GetNioLedValueFromGranular(behaviorValues[1])));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDurationMinutes, Int32.MaxValue, behaviorValues[2]));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.OffsetExtBreakInDuration2Nio, Int32.MaxValue, GetNioLedValueFromGranular(behaviorValues[2])));

            // Same outcome as in the tracker, with the branches swapped: -1 sets only
            // SwitchingOffAutomatic to 2.
            if (behaviorValues[4] != -1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomaticOnDemandBeginSeconds, Int32.MaxValue, behaviorValues[4]));
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomatic, Int32.MaxValue, 1));
            }
            else
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchingOffAutomatic, Int32.MaxValue, 2));
            }

            // These activation and channel settings are fixed and need no channel index;
            // ActiveRrChannels is set to 1, where the broadcasters set 0.
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActivationDeviceEnable, Int32.MaxValue, 1));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannelsEnable, Int32.MaxValue, 1));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannelsPolicy, Int32.MaxValue, 2));
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActivationDeviceSetpointEnable, Int32.MaxValue, 2));

            settingValues.Add(new SimpleSettingValue(SettingEncoding.ActiveRrChannels, Int32.MaxValue, 1));

            var manualMaxBrLimitationIndex = behaviorValues[6];
            // -1 adds no entry, leaving the pole's baseline ManualMaxBrLimitation of 2.
            if (manualMaxBrLimitationIndex != -1)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.ManualMaxBrLimitation, Int32.MaxValue, manualMaxBrLimitationIndex));
            }

            var switchOffDelayTimeExtAutoIndex = behaviorValues[7];
            // 0 adds no entry, so the pole keeps the baseline SwitchOffDelayTimeExtAuto of 1
            // unless another behavior set it.
            if (switchOffDelayTimeExtAutoIndex != 0)
            {
                settingValues.Add(new SimpleSettingValue(SettingEncoding.SwitchOffDelayTimeExtAuto, Int32.MaxValue, switchOffDelayTimeExtAutoIndex));
            }

            // [8] is always written, including when it is 0 or -1.
            settingValues.Add(new SimpleSettingValue(SettingEncoding.ManualBrLowerLimit, Int32.MaxValue, behaviorValues[8]));

            return settingValues;
        }
    }
}
