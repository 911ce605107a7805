/*
 * Rebuilds lighting behaviors from the raw settings read off a set of devices.
 * ReconstructBehaviors first copies selected settings into one SettingsOverlay per device, keyed
 * by cloud id. It then builds broadcast behaviors per channel from controller poles, attaches
 * output zones from tracking poles, and adds individually controlled daylighting and occupancy
 * behaviors. Trigger-effect behaviors are appended only when no device has legacy settings. The
 * overlay dictionary is the shared state passed through every step. Controller channels must exist
 * before outputs are attached, because AddOutputs drops any tracking pole whose channel has no
 * behavior yet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalviRen.Redbox.Application.Behaviors.TriggerEffect;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class BehaviorReconstruction
    {       
        /// <summary>
        /// Used only by AddOutputs, to log tracking poles on a channel that no controller pole
        /// broadcasts on.
        /// </summary>
        private static readonly ILog Log = LogProvider.GetLogger("ZalviRen.Redbox.Application.Behaviors.BehaviorTransform");
        
        /// <summary>
        /// Analyzes  collection of device to reverse engineer the devices configuration from the values of individual settings.
        /// </summary>
        /// <param name="devices">the devices</param>
        /// <returns>list of behavior objects representing the devices grouped into zones.</returns>
        public static List<Behavior> ReconstructBehaviors(this List<Device> devices)
        {
            /*
             * Check if any devices contain legacy settings, if they do then create an
             * overlay only of the legacy settings.
             */
            bool onlyLegacySettings = devices.Any(d => d.HasLegacySettings);
            // A single device with legacy settings is enough to switch the whole set to legacy
            // mode. In that mode every device is converted and read with the legacy encoding list.
            var overlays = ReconstructOverlays(devices, onlyLegacySettings);

            //contains broadcast behaviors created from reading in controller settings.
            var controllerBehaviors = new List<Behavior>();
            
            // Channeled behaviors are added first, in ascending channel order from the sorted
            // dictionary. Then comes individual occupancy, then individual daylighting, and last
            // any trigger-effect behaviors. That fixes the order of the returned list.
            ReconstructChanneledBehaviors(controllerBehaviors,overlays, onlyLegacySettings);
            AddIndividualBehaviors(controllerBehaviors, overlays, onlyLegacySettings);
                        
            if (!onlyLegacySettings)
            {
                // Trigger effects are read from the devices again through their own overlays. The
                // settings overlays built above are passed in as well.
                var triggerEffectOverlays = TriggerEffectReconstruction.ReconstructTriggerEffectOverlays(devices);
                var triggerEffectBehaviors = TriggerEffectReconstruction.ReconstructBehaviors(triggerEffectOverlays, overlays, devices);
                if (triggerEffectBehaviors.Count > 0)
                {
                    controllerBehaviors.AddRange(triggerEffectBehaviors);
                }
            }

            // If no device has any matching setting, the overlay dictionary is empty and the
            // returned list is empty.
            return controllerBehaviors;   
        }
        
        /// <summary>
        /// Reads the most important settings from a list of devices so those values can be used to 
        /// determine the devices behaviors.
        /// </summary>
        /// <remarks>A devices cloud id is used as the unique key when storing the overlays.</remarks>
        /// <param name="devices">the list of devices</param>
        /// <param name="isLegacy">indicates whether or not the settings provided are legacy settings</param>
        /// <returns></returns>
        public static Dictionary<string, SettingsOverlay> ReconstructOverlays(this List<Device> devices, bool isLegacy = false)
        {
            // A device gets an entry only when at least one of its settings uses a listed
            // encoding. Devices with none are absent here and are skipped by every later pass.
            var overlays = new Dictionary<string, SettingsOverlay>();

            ReadOnlyCollection<SettingEncoding> encodings;
            
            /*
             * If the source being reconstructed is from legacy, only use legacy encodings.
             */ 
            if (isLegacy)
            {
                encodings = EncodingsForLegacyReconstruction;
            }
            else
            {
                // The choice of list decides which settings reach the overlays. An encoding left
                // out of the active list is never visible to the reconstruction steps below.
                encodings = EncodingsForReconstruction;           
            }

            foreach (var device in devices)
            {
                /*
                 * Convert device to use legacy settings.
                 */
                if (isLegacy) device.ReplaceSettingsWithLegacy();
                
                // Devices that share a cloud id write into the same overlay, since the id is the
                // only key.
                string cloudId = device.CloudId;

                foreach (var sv in device.AllSettingValues)
                {
                    // Contains is a linear scan of the read-only list, done once per setting
                    // value.
                    if (encodings.Contains(sv.Encoding))
                    {
                        if (!overlays.ContainsKey(cloudId))
                        {
                            overlays.Add(cloudId, new SettingsOverlay());
                        }
                        // The raw value is stored against both the encoding and the pole number.
                        // Multi-pole devices can then be queried per pole later.
                        overlays[cloudId].SetPoleValue(sv.Encoding, sv.PoleNumber, sv.RawSettingValue);

                    }
                }
            }
            
            return overlays;
        }
        
        /// <summary>
        /// These setting encodings are used to reverse engineer the devices configuration.
        /// </summary>
        private static readonly ReadOnlyCollection<SettingEncoding> EncodingsForReconstruction = new ReadOnlyCollection<SettingEncoding>(new List<SettingEncoding>
        {
            SettingEncoding.OccupancyBroadcastChannel,
            SettingEncoding.OccBroadTimeZoneCount,
            SettingEncoding.OccupancyOffTime,
            SettingEncoding.OccBroadTimeZone1Level,
            SettingEncoding.OccupancyBroadcastZones,
            SettingEncoding.BroadPhotoBehavior,
            SettingEncoding.PflTimeZone1Level,
            SettingEncoding.BroadcastMaxSetpoint,
            SettingEncoding.DaylightingBroadcastChannel,
            SettingEncoding.PhotocellEnabled,
            SettingEncoding.CurrentOccupancyState,
            SettingEncoding.PowerPackType,
            SettingEncoding.BroadcastFunctionEnabled,
            SettingEncoding.BPCHighEndTrim,
            SettingEncoding.PflTimeZone3Time,
            SettingEncoding.PflTimeZone2Time,
            SettingEncoding.PhotocellName,
            SettingEncoding.PflTimeZone2Level,
            SettingEncoding.PflTimeZone1Time,
            SettingEncoding.FieldProfile,
            SettingEncoding.DeviceType,
            SettingEncoding.Deviceclass,
            SettingEncoding.PflTimeZone3Level,
            SettingEncoding.DaylightingTrackingChannel,
            SettingEncoding.OccupancyTrackingChannel,
            SettingEncoding.UseBroadcastOnChannel,
            SettingEncoding.DaylightingTrackingZones,
            SettingEncoding.OccupancyTrackingZones,
            SettingEncoding.OccTrackTimeZoneCount,
            SettingEncoding.OccTrackTimeZone1Level,
            SettingEncoding.BpcCommissioningCompleted,
            SettingEncoding.WallPodMode,
            SettingEncoding.OccupancyDayNightModeControlEnabled,
            SettingEncoding.WallpodSwitchOffLogic
        });

        /// <summary>
        /// These encodings are used to read the old settings in the addressable discover dc and pwm discover dc.
        /// </summary>
        private static readonly ReadOnlyCollection<SettingEncoding> EncodingsForLegacyReconstruction = new ReadOnlyCollection<SettingEncoding>(new List<SettingEncoding>
        {
            SettingEncoding.PflTargetOverride,
            SettingEncoding.PflEditMode,
            SettingEncoding.OccupancyBroadcastChannel,
            SettingEncoding.LegacyOccTimeZoneCount,
            SettingEncoding.OccBroadTimeZoneCount,
            SettingEncoding.LegacyOccOffTime,
            SettingEncoding.LegacyOccTimeZone1Level,
            SettingEncoding.OccBroadTimeZone1Level,
            SettingEncoding.BroadPhotoBehavior,
            SettingEncoding.PflTimeZone1Level,
            SettingEncoding.DaylightingBroadcastChannel,
            SettingEncoding.PflTimeZone3Time,
            SettingEncoding.PflTimeZone2Time,
            SettingEncoding.PflTimeZone2Level,
            SettingEncoding.FieldProfile,
            SettingEncoding.ManualoutputLevel,
            SettingEncoding.Deviceclass,
            SettingEncoding.PflTimeZone3Level,
            SettingEncoding.PflZoneIndividualMode,
            SettingEncoding.DaylightingTrackingChannel,
            SettingEncoding.OccupancyTrackingChannel,
            SettingEncoding.LegacyPhotoTimeZone1Level,
            SettingEncoding.UseBroadcastOnChannel,
            SettingEncoding.DaylightingTrackingZones,
            SettingEncoding.OccupancyTrackingZones
        });

        /// <summary>
        /// Creates partial controller behaviors from settings for each device.
        /// </summary>
        /// <param name="behaviors"></param>
        /// <param name="settingsOverlays"></param>
        /// <param name="isLegacy"></param>
        public static void ReconstructChanneledBehaviors(this List<Behavior> behaviors, 
            Dictionary<string, SettingsOverlay> settingsOverlays, bool isLegacy)
        {
            // Controllers define the channels and their behavior type. Outputs are then matched
            // onto those channels, so this order cannot be swapped.
            var controllerBehaviorsByChannel = CreateBehaviorsByChannelFromControllers(settingsOverlays,isLegacy);

            AddOutputs(controllerBehaviorsByChannel, settingsOverlays, isLegacy);

            if (controllerBehaviorsByChannel.Any())
            {
                // Values come out of the SortedDictionary in ascending channel order, e.g.
                // channels 2, 5, 9.
                behaviors.AddRange(controllerBehaviorsByChannel.Values.ToList());                
            }
        }

        /// <summary>
        /// Creates behaviors from the device controllers configurations.  It is only used to set controller.
        /// </summary>
        /// <remarks>
        /// Settings are read from the controller.
        /// Controller poles are pushed into local zones.
        /// These are best efforts zones, as we don't know the output configurations at this point.
        /// </remarks>
        /// <param name="settingsOverlays"></param> <param name="isLegacy"></param>
        /// <returns></returns>
        public static SortedDictionary<int, Behavior> CreateBehaviorsByChannelFromControllers(
            this Dictionary<string, SettingsOverlay> settingsOverlays, bool isLegacy)
        {
            var broadcastBehaviorsByChannel = new SortedDictionary<int, Behavior>();

            // DALIOccupancy poles yield BroadcastOccupancy behaviors, and DALI2 poles yield
            // BroadcastDaylighting behaviors.
            var broadcastChannels = new List<ControlSignalType> {ControlSignalType.DALIOccupancy, ControlSignalType.DALI2,};

            foreach (var pair in settingsOverlays)
            {
                var cloudId = pair.Key;
                var so = pair.Value;
                foreach (var controlSignalType in broadcastChannels)
                {

                    // Each pair maps a broadcast channel (key) to the 1-based pole number (value)
                    // that broadcasts on it.
                    foreach (var kv in so.GetAirLocalBroadcastChannelPoles(controlSignalType, isLegacy))
                    {
                        var channel = kv.Key;
                        var pole = kv.Value;

                        // Pole numbers are 1-based but zones store 0-based indexes, so pole 2 is
                        // stored as index 1.
                        var poles = new List<int> {pole - 1};
                        var cfg = new Dictionary<string, List<int>> {[cloudId] = poles};

                        List<int> zoneBehaviorValues = null;
                        // A daylighting zone carries no behavior values. Only occupancy zones get
                        // values, assigned in the branch below.
                        var zone = new Zone(cfg);

                        var type = BehaviorType.BroadcastDaylighting;

                        if (controlSignalType == ControlSignalType.DALIOccupancy)
                        {
                            zoneBehaviorValues = so.GetOccupancyControllerBehaviorValues(pole);
                            zone = new Zone(cfg, zoneBehaviorValues);
                            type = BehaviorType.BroadcastOccupancy;
                        }

                        // The first pole seen on a channel creates its behavior and fixes its
                        // type. Later poles on that channel are merged according to the branches
                        // below.
                        if (!broadcastBehaviorsByChannel.ContainsKey(channel))
                        {
                            var cob = new ControllerAndOutputBehavior(type, channel);
                            cob.ControllerZones.Add(zone);
                            broadcastBehaviorsByChannel[channel] = cob;
                        }
                        else if (controlSignalType == ControlSignalType.DALIOccupancy)
                        {
                            var oob = broadcastBehaviorsByChannel[channel] as ControllerAndOutputBehavior;

                            // Occupancy controller poles are grouped by their behavior values,
                            // compared in order with SequenceEqual. Two devices reporting the same
                            // sequence share one zone, while a different sequence starts a new
                            // zone.
                            var nIndex = oob.ControllerZones.FindIndex(cz =>
                                cz.BehaviorValues.SequenceEqual(zoneBehaviorValues));

                            if (nIndex >= 0)
                            {
                                oob.ControllerZones[nIndex].DevicePoles[cloudId] = poles;
                            }
                            else
                            {
                                oob.ControllerZones.Add(zone);
                            }
                        }
                        else if (controlSignalType == ControlSignalType.DALI2
                            && broadcastBehaviorsByChannel[channel].Type == BehaviorType.BroadcastDaylighting)
                        {
                            var oob = broadcastBehaviorsByChannel[channel] as ControllerAndOutputBehavior;
                            oob.ControllerZones[0].DevicePoles[cloudId] = poles;
                        }
                    }
                }
            }

            return broadcastBehaviorsByChannel;
        }

        /// <summary>
        /// Creates behaviors from the device outputs configurations.  It is only used to set output. 
        /// </summary>
        /// <remarks>
        /// Settings are pulled from the output, but matched to channels provided by the controller.
        /// This only applies to broadcasting controllers.
        /// </remarks>
        /// <param name="behaviorsByChannel"></param>
        /// <param name="settingsOverlays"></param>
        /// <param name="isLegacy"></param>
        public static void AddOutputs(this SortedDictionary<int, Behavior> behaviorsByChannel,
            Dictionary<string, SettingsOverlay> settingsOverlays, bool isLegacy)
        {
            foreach (var pair in settingsOverlays)
            {
                // The list only ever holds this one cloud id, and only element 0 is read.
                var cloudIds = new List<string> {pair.Key};
                var so = pair.Value;

                // Each pair maps a tracking channel to the 1-based output pole that follows it.
                foreach (var kv in so.GetAirLocalTrackingChannelsPoles(isLegacy))
                {
                    var channel = kv.Key;
                    var pole = kv.Value;
                    var poles = new List<int> {pole - 1};

                    if (!behaviorsByChannel.ContainsKey(channel))
                    {
                        // An output tracking a channel that no controller broadcasts on cannot be
                        // placed, so it is logged and skipped.
                        Log.Error($"Unexpected output found on channel {channel}");
                        continue;
                    }

                    // The channel's behavior type picks which output values to read. Only the
                    // occupancy reader takes the legacy flag.
                    var behaviorValues = behaviorsByChannel[channel].Type == BehaviorType.BroadcastOccupancy
                        ? so.GetOccupancyOutputBehaviorValues(pole, isLegacy)
                        : so.GetDaylightingOutputBehaviorValues(pole);

                    // A pole with no output values is left out of every output zone.
                    if (behaviorValues.Count <= 0) continue;

                    var cob = behaviorsByChannel[channel] as ControllerAndOutputBehavior;

                    // Outputs are grouped the same way as controller zones. Poles with equal value
                    // sequences share a zone.
                    var nIndex = cob.OutputZones.FindIndex(oz =>
                        oz.BehaviorValues.SequenceEqual(behaviorValues));

                    if (nIndex >= 0)
                    {
                        // Dictionary.Add throws if this device already has a pole in the matched
                        // zone.
                        cob.OutputZones[nIndex].DevicePoles.Add(cloudIds[0], poles);
                    }
                    else
                    {
                        var cfg = new Dictionary<string, List<int>> {{cloudIds[0], poles}};
                        var zone = new Zone(cfg, behaviorValues);
                        cob.OutputZones.Add(zone);
                    }
                }
            }
        }

        /// <summary>
        /// Builds at most one individual daylighting behavior and at most one individual occupancy
        /// behavior, each spanning all devices. A behavior is added only if some pole qualified for
        /// it.
        /// </summary>
        public static void AddIndividualBehaviors(this List<Behavior> behaviors,
            Dictionary<string, SettingsOverlay> settingsOverlays, bool isLegacy)
        {
            IndividuallyControlledBehavior individualPhotosensorBehavior = null;
            IndividuallyControlledBehavior individualOccupancyBehavior = null;

            foreach (var pair in settingsOverlays)
            {
                var cloudId = pair.Key;
                var settingOverlay = pair.Value;

                // Because && binds tighter than ||, legacy mode skips the broadcasting and
                // tracking check entirely. Otherwise a device needs both DALI2 broadcasting and
                // DALI2 tracking to qualify.
                if (settingOverlay.IsBroadcasting(ControlSignalType.DALI2) && settingOverlay.IsTracking(ControlSignalType.DALI2) || isLegacy)
                {
                    //get a list of poles that are individually controlled by daylighting
                    List<int> individualPphotoPoleNumbers = isLegacy
                        ? settingOverlay.GetLegacyIndividualPhotosensorControlPoleNumbers()
                        : settingOverlay.GetIndividualPhotosensorControlPoleNumbers();

                    // A device with no individually controlled photosensor poles adds nothing.
                    if (individualPphotoPoleNumbers.Any())
                    {
                        //convert pole number to index
                        var individualPhotoPoleIndexes = individualPphotoPoleNumbers.Select(x => x - 1).ToList();

                        // All devices share one daylighting zone at index 0, which has no behavior
                        // values. Overlay keys are unique, so the Add in the else branch cannot
                        // meet an existing cloud id.
                        if (individualPhotosensorBehavior == null)
                        {
                            individualPhotosensorBehavior = new IndividuallyControlledBehavior(BehaviorType.IndividualDaylighting);
                            var zone = new Zone(new Dictionary<string, List<int>>
                            {
                                [cloudId] = individualPhotoPoleIndexes
                            });
                            individualPhotosensorBehavior.IndividuallyControlledZones.Add(zone);
                        }
                        else
                        {
                            individualPhotosensorBehavior.IndividuallyControlledZones[0].DevicePoles.Add(cloudId, individualPhotoPoleIndexes);
                        }
                    }
                }

                // Individual occupancy has no legacy bypass. It always requires both DALIOccupancy
                // broadcasting and DALIOccupancy tracking.
                if (settingOverlay.IsBroadcasting(ControlSignalType.DALIOccupancy) 
                    && settingOverlay.IsTracking(ControlSignalType.DALIOccupancy))
                {
                    //get a list of poles that are individually controlled by occupancy
                    List<int> individualOccupancyPoleNumbers = settingOverlay.GetIndividualOccupancyControlPoleNumbers();

                    if (individualOccupancyPoleNumbers.Any())
                    {
                        // Both branches make the same call. The null check only ensures the
                        // behavior is created once, by the first qualifying device.
                        if (individualOccupancyBehavior == null)
                        {
                            individualOccupancyBehavior = new IndividuallyControlledBehavior(BehaviorType.IndividualOccupancy);
                            AddIndividualOccupancyBehavior(individualOccupancyBehavior, pair, individualOccupancyPoleNumbers);
                        }
                        else
                        {
                            AddIndividualOccupancyBehavior(individualOccupancyBehavior, pair, individualOccupancyPoleNumbers);
                        }
                    }
                }

            }

            // Occupancy is added before daylighting, which fixes their order in the result.
            if (individualOccupancyBehavior != null)
            {
                behaviors.Add(individualOccupancyBehavior);
            }

            if (individualPhotosensorBehavior != null)
            {
                behaviors.Add(individualPhotosensorBehavior);
            }

        }

        /// <summary>
        /// Splits a device's occupancy poles into zones by behavior values. For example, if device
        /// A has poles 1 and 2 with values V and pole 3 with values W, this yields one zone holding
        /// A:[0,1] and another holding A:[2]. Poles from other devices join a zone when their
        /// values match exactly.
        /// </summary>
        public static void AddIndividualOccupancyBehavior(this IndividuallyControlledBehavior behavior, KeyValuePair<string, SettingsOverlay> settingOverlay, List<int> occupancyPoleNumbers)
        {
            var cloudId = settingOverlay.Key;
            var settingOverlayObject = settingOverlay.Value;

            foreach (var occupancyPoleNumber in occupancyPoleNumbers)
            {
                // Pole numbers are 1-based, so pole 1 is stored as index 0.
                var poleIndex = occupancyPoleNumber - 1;
                var poleIndexList = new List<int> { poleIndex };
                var zoneBehaviorValues = settingOverlayObject.GetIndividualOccupancyBehaviorValues(occupancyPoleNumber);
                
                // This zone is built in advance but used only when no existing zone has the same
                // values.
                var zone = new Zone(new Dictionary<string, List<int>>
                {
                    [cloudId] = poleIndexList
                }, zoneBehaviorValues);

                var nIndex = behavior.IndividuallyControlledZones.FindIndex(iz => iz.BehaviorValues.SequenceEqual(zoneBehaviorValues));
                if (nIndex >= 0)
                {
                    if (behavior.IndividuallyControlledZones[nIndex].DevicePoles.ContainsKey(cloudId))
                    {
                        // The device is already in the matched zone, so the index is appended to
                        // its existing list, e.g. [0] becomes [0,1].
                        behavior.IndividuallyControlledZones[nIndex].DevicePoles[cloudId].Add(poleIndex);
                    }
                    else {
                        // The zone matches but holds no poles from this device yet, so the device
                        // is added with this one index.
                        behavior.IndividuallyControlledZones[nIndex].DevicePoles.Add(cloudId, poleIndexList);
                    }
                }
                else {
                    // No zone has these values yet, so a new zone is started with this device and
                    // pole.
                    behavior.IndividuallyControlledZones.Add(zone);
                }
            }
        }
    }
}
