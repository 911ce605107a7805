/*
 * Rebuilds the zone's behaviours (occupancy broadcast, daylighting broadcast and switch control)
 * from each device's stored default and master settings. ReconstructBehaviors runs two passes over
 * the same device list. GroupBroadcasters creates one ControllerAndOutputBehavior per behaviour
 * type and channel index and fills its controller zones. GroupTrackers then adds output zones, but
 * only to behaviours the first pass created, so the order of the passes matters. AddDevicePoles
 * groups poles into zones that share equal behaviour values. The remaining helpers parse channel
 * lists, read broadcast and tracking channels and daylight-harvest status from settings, and the
 * obsolete GetBehaviors flattens the result into the static Behaviours list.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Devices;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    /// <summary>
    /// Stateless apart from the static Behaviours list, which only GetBehaviors assigns.
    /// </summary>
    public static class NConfigBehaviors
    {
        private static readonly ILog Log = LogProvider.For<Behavior>();

        /// <summary>
        /// For each behaviour type this holds the pole setting whose value must equal EnabledValue
        /// to mark a broadcaster, the master setting holding that pole's zero-based broadcast
        /// channel index, the pole setting whose value above zero marks a tracker, and the master
        /// setting holding that pole's tracking-channel mask. Both passes iterate these keys, so a
        /// behaviour type missing here is never reconstructed.
        /// </summary>
        private static readonly Dictionary<BehaviorType, (SettingType BroadcastType, SettingType BroadcastChannelType, int EnabledValue, SettingType TrackingType, SettingType TrackingChannelType)> _deviceSettingsForBehavior = new Dictionary<BehaviorType, (SettingType, SettingType, int, SettingType, SettingType)>
        {
            { BehaviorType.BroadcastOccupancy, (SettingType.OccupancyGroupA, SettingType.OccupancyGroupAChannels, 2, SettingType.TrackOccupancyChannels, SettingType.OccupancyTrackChannels) },
            { BehaviorType.BroadcastDaylighting, (SettingType.DaylightingGroupA, SettingType.DaylightingGroupAChannels, 2, SettingType.TrackDaylightChannels, SettingType.DaylightTrackChannels) },
            { BehaviorType.SwitchControl, (SettingType.SceneSelectorButton, SettingType.SceneSelectorSceneA, 2, SettingType.SceneSelectorTrackSceneChannels, SettingType.SceneSelectorTrackChannelNumber) },
        };
        /// <summary>
        /// Returns a new list and leaves the devices untouched; an empty device list gives an empty
        /// list. Each behaviour is unique by type and channel index, because both passes find an
        /// existing one before creating a new one.
        /// </summary>
        public static List<Behavior> ReconstructBehaviors(this List<ZoneDevice> devices)
        {
            List<Behavior> behaviors = new List<Behavior>();
            // Must run before GroupTrackers, which only attaches outputs to behaviours found here
            // and silently drops tracking channels that have no broadcaster.
            behaviors.GroupBroadcasters(devices);
            behaviors.GroupTrackers(devices);
            return behaviors;
        }

        /// <summary>
        /// Fills Behaviours with one group per channel, in channel order (group n is channel n + 1):
        /// the poles of the channel's controllers and outputs, and per behaviour the values of its
        /// first controller zone, which broadcasts it.
        /// </summary>
        [Obsolete]
        public static void GetBehaviors(ZoneDevice[] devicesInZone)
        {
            // Group count is the highest channel index plus one, so channels 0 and 3 give four
            // groups, and groups 1 and 2 stay empty. With no behaviours the count is zero and
            // Behaviours becomes an empty list.
            var behaviors = devicesInZone.ToList().ReconstructBehaviors().OfType<ControllerAndOutputBehavior>().ToList();
            var channelCount = behaviors.Count == 0 ? 0 : behaviors.Max(b => b.ChannelIndex) + 1;
            Behaviours = Enumerable.Range(0, channelCount).Select(channelIndex =>
            {
                var group = new BehaviorGroup();
                foreach (var behavior in behaviors.Where(b => b.ChannelIndex == channelIndex))
                {
                    // Controller and output poles of every behaviour on the channel merge per
                    // device, and Except keeps a pole from being listed twice. The pole numbers
                    // are the zero-based pole indices stored by AddDevicePoles.
                    foreach (var devicePoles in behavior.ControllerZones.Concat(behavior.OutputZones).SelectMany(z => z.DevicePoles))
                    {
                        var deviceId = new DeviceId(devicePoles.Key);
                        if (!group.Poles.TryGetValue(deviceId, out var poles))
                        {
                            group.Poles[deviceId] = poles = new List<int>();
                        }
                        poles.AddRange(devicePoles.Value.Except(poles));
                    }
                    // One entry per behaviour type, since each channel holds at most one behaviour
                    // of a type. The broadcaster is the first device key of the first controller
                    // zone; with no controller zone the values are empty and the id is null.
                    var controller = behavior.ControllerZones.FirstOrDefault();
                    group.Behaviors[behavior.Type] = new BehaviorValues
                    {
                        Values = controller?.BehaviorValues ?? new List<int>(),
                        BroadcastId = controller == null ? null : new DeviceId(controller.DevicePoles.Keys.First()),
                        isDaylightEnabled = behavior.Type == BehaviorType.BroadcastDaylighting
                    };
                }
                return group;
            }).ToList();
        }

        /// <summary>
        /// Null until GetBehaviors has run; each call replaces it.
        /// </summary>
        public static List<BehaviorGroup> Behaviours { get; set; }

        /// <summary>
        /// A pole joins a channel's controller zones when its default settings mark it as
        /// broadcasting and its master settings give a channel index below 16. A graphic wallpod
        /// instead takes its channel from its file info and needs no master settings. Other devices
        /// without a master payload contribute nothing.
        /// </summary>
        private static void GroupBroadcasters(this List<Behavior> behaviors, List<ZoneDevice> zoneDevices)
        {
            foreach (var behaviorType in _deviceSettingsForBehavior.Keys)
            {
                SettingType broadcastType = _deviceSettingsForBehavior[behaviorType].BroadcastType;
                SettingType broadcastChannelType = _deviceSettingsForBehavior[behaviorType].BroadcastChannelType;
                int enabledValue = _deviceSettingsForBehavior[behaviorType].EnabledValue;
                //For each device, see which channels are used for broadcasting behavior, create PoleZone(s) for them.
                foreach (var zoneDevice in zoneDevices) {
                    var deviceId = zoneDevice.DeviceId.ToString();
                    // Default settings cover every pole of the device. They are filtered per pole
                    // below by PoleNumber, which is one-based while poleIndex is zero-based.
                    var deviceSettings = zoneDevice.DefaultSettingsPayload.GetValues();
                    List<SettingValue> masterSettings = null;

                    if (zoneDevice.MasterSettingsPayload != null)
                    {
                        masterSettings = zoneDevice.MasterSettingsPayload.GetValues();
                    }

                    for (int poleIndex = 0; poleIndex < zoneDevice.PoleCount; poleIndex++)
                    {
                        var poleSettings = deviceSettings.FindAll(sv => sv.PoleNumber == poleIndex + 1);
                        bool isBehaviorEnabled = false;
                        List<int> behaviorValues = null;
                        // Ordinary devices and NIO 1S devices use the table's setting and enabled
                        // value. On an SDX scene selector's last pole, any Sdx-encoded setting
                        // with the enabled value counts, whatever its type. Other scene selector
                        // poles count when their button action is Toggle. The Toggle branch does
                        // not look at behaviorType, so for those poles only the master-setting
                        // lookup below decides which behaviour types they join.
                        if (!zoneDevice.IsGraphicWallpod)
                        {
                            if (zoneDevice.IsNio1S || !zoneDevice.IsSceneSelector) 
                            {
                                isBehaviorEnabled = poleSettings.Any(sv =>
                                    (sv.Type == broadcastType && sv.GetValueInt32() == enabledValue) ||
                                    (broadcastType == SettingType.SceneExpertPresence && sv.Encoding == EncodingType.Energi && (sv.GetValueInt32() == 2 || sv.GetValueInt32() == 4)) ||
                                    (broadcastType == SettingType.SceneExpertDarkOver && sv.Encoding == EncodingType.Energi && sv.GetValueInt32() == 4));
                            }
                            else if (zoneDevice.IsSceneSelectorSdx && poleIndex == zoneDevice.PoleCount - 1)
                            {
                                isBehaviorEnabled = poleSettings.Any(sv => sv.Encoding == EncodingType.Sdx && sv.GetValueInt32() == enabledValue);
                            }
                            else
                            {
                                ButtonAction buttonAction;
                                // The returned success flag is ignored; only the out value is
                                // compared.
                                BluetoothLE.Zone.Helpers.SettingsHelpers.TryGetButtonActionsWithDisable(poleSettings, poleIndex + 1, out buttonAction);

                                isBehaviorEnabled = buttonAction == ButtonAction.Toggle;
                            }

                            if (isBehaviorEnabled && masterSettings != null)
                            {
                                // Without this pole's master channel setting the pole is skipped
                                // with no log.
                                var channelIndexSetting = masterSettings.Find(sv => sv.Type == broadcastChannelType && sv.PoleNumber == poleIndex + 1);
                                if (channelIndexSetting != null)
                                {
                                    try
                                    {
                                        if (behaviorType == BehaviorType.BroadcastOccupancy)
                                        {
                                            // Only occupancy controllers get values. Other types
                                            // pass null, which puts every such pole into the
                                            // behaviour's first controller zone. A missing
                                            // delay-time setting throws InvalidOperationException
                                            // from GetSettingValue, and the catch below handles
                                            // it.
                                            behaviorValues = GetOccupancyControllerBehaviorValues(poleSettings);
                                        }

                                        int channelIndex = channelIndexSetting.GetValueInt32();
                                        // Channel indices run from 0 to 15. The continue moves on
                                        // to the device's next pole, so one bad value drops only
                                        // that pole.
                                        if (channelIndex >= 16)
                                        {
                                            Log.Error($"Channel index {channelIndex} is out of range.");
                                            continue;
                                        }
                                        
                                        // Looked up by type and channel, so devices broadcasting
                                        // the same behaviour on the same channel share one
                                        // behaviour.
                                        Behavior channelBehavior = behaviors.FirstOrDefault(b => b.Type == behaviorType && b.ChannelIndex == channelIndex);
                                        if (channelBehavior == null)
                                        {
                                            channelBehavior = new ControllerAndOutputBehavior(behaviorType, channelIndex);
                                            behaviors.Add(channelBehavior);
                                        }
                                        (channelBehavior as ControllerAndOutputBehavior).ControllerZones.AddDevicePoles(poleIndex, deviceId, behaviorValues);
                                    }
                                    catch (Exception ex) when (ex is ArgumentNullException || ex is InvalidOperationException)
                                    {
                                        AppAnalytics.TrackException(ex, "Reconstruction Exception, device did not have expected controller setting.", new Dictionary<string, string>
                                        {
                                            { "deviceId", deviceId }
                                        });
                                        Log.Error($"Reconstruction Exception, device {deviceId} did not have expected controller setting for behavior type {behaviorType}.");
                                    }
                                }
                            }

                        }
                        else
                        {
                            // The wallpod entry is matched by its one-based ChannelNumber against
                            // the pole. Only SwitchControl is built from wallpods, and entries of
                            // type None are ignored. WallPodIndex is the zero-based channel index,
                            // and behaviorValues stays null here, so these poles join the first
                            // controller zone.
                            var wpFileLine = zoneDevice.GfxWallPodFileInfo.WallPods.FirstOrDefault(item => item.ChannelNumber == poleIndex + 1);
                            if (wpFileLine != null && behaviorType == BehaviorType.SwitchControl && wpFileLine.WallPodType != GfxWallPodType.None)
                            {
                                int channelIndex = wpFileLine.WallPodIndex;
                                if (channelIndex >= 16)
                                {
                                    Log.Error($"Graphic Wallpod channel index {channelIndex} is out of range.");
                                    continue;
                                }
                                Behavior channelBehavior = behaviors.FirstOrDefault(b => b.Type == behaviorType && b.ChannelIndex == channelIndex);
                                if (channelBehavior == null)
                                {
                                    channelBehavior = new ControllerAndOutputBehavior(behaviorType, channelIndex);
                                    behaviors.Add(channelBehavior);
                                }
                                (channelBehavior as ControllerAndOutputBehavior).ControllerZones.AddDevicePoles(poleIndex, deviceId, behaviorValues);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// A pole tracks a behaviour when its tracking setting is above zero. The master tracking
        /// mask then lists the channels it follows, and the pole is added to the output zones of
        /// each matching behaviour. Occupancy and daylighting outputs carry values, and
        /// switch-control outputs pass null and share the first output zone.
        /// </summary>
        private static void GroupTrackers(this List<Behavior> behaviors, List<ZoneDevice> zoneDevices)
        {
            foreach (var behaviorType in _deviceSettingsForBehavior.Keys)
            {
                SettingType trackingType = _deviceSettingsForBehavior[behaviorType].TrackingType;
                SettingType trackingChannelType = _deviceSettingsForBehavior[behaviorType].TrackingChannelType;

                //For each device, see which channels are used for tracking behavior, create a PoleZone(s) for them.
                foreach (var zoneDevice in zoneDevices) {
                    var deviceId = zoneDevice.DeviceId.ToString();
                    var deviceSettings = zoneDevice.DefaultSettingsPayload.GetValues();
                    List<SettingValue> masterSettings = null;

                    if (zoneDevice.MasterSettingsPayload != null)
                    {
                        masterSettings = zoneDevice.MasterSettingsPayload.GetValues();
                    }

                    for (int poleIndex = 0; poleIndex < zoneDevice.PoleCount; poleIndex++)
                    {
                        var poleSettings = deviceSettings.FindAll(sv => sv.PoleNumber == poleIndex + 1);
                        var isTrackingChannels = poleSettings.Any(sv => sv.Type == trackingType && sv.GetValueInt32() > 0);
                        if (isTrackingChannels)
                        {
                            
                            // Each set bit in the tracking-channel mask is a channel index, and
                            // the same pole can join several channels' outputs. A pole without
                            // master settings is skipped. This step also needs a setting of
                            // trackingChannelType for this pole.
                            var trackingChannelSetting = masterSettings?.Find(sv => sv.PoleNumber == poleIndex + 1 && sv.Type == trackingChannelType);
                            // A tracker without a master payload, or without this setting, is
                            // logged and skipped.
                            if (trackingChannelSetting == null)
                            {
                                Log.Error($"Reconstruction Exception, device {deviceId} did not have expected tracking channel setting for behavior type {behaviorType}.");
                                continue;
                            }
                            var trackingChannelsBitArray = BitHelper.IntToBitArray(trackingChannelSetting.GetValueInt32());
                            for (int channelIndex = 0; channelIndex < trackingChannelsBitArray.Length; channelIndex++)
                            {
                                if (trackingChannelsBitArray[channelIndex])
                                {
                                    try
                                    {
                                        Behavior channelBehavior = behaviors.FirstOrDefault(b => b.Type == behaviorType && b.ChannelIndex == channelIndex);
                                        // Tracked channels with no broadcaster of this type are
                                        // dropped without a log.
                                        if (channelBehavior != null)
                                        {
                                            var behavior = channelBehavior as ControllerAndOutputBehavior;
                                            List<int> behaviorValues = null;
                                            if (behaviorType == BehaviorType.BroadcastOccupancy)
                                            {
                                                // Searched across all the device's settings, not
                                                // only this pole's, so the first match on any pole
                                                // is used.
                                                var occupancyTrackerSettingValue = deviceSettings.Find(v => v.Type == SettingType.OccupancySensorTrackingProperties);
                                                // Throws InvalidOperationException when the pole
                                                // lacks SensorOccupancyTrackingType; the catch below
                                                // logs it and drops only this channel.
                                                behaviorValues = GetOccupancyTrackerBehaviorValues(poleSettings, occupancyTrackerSettingValue);
                                            }
                                            else if (behaviorType == BehaviorType.BroadcastDaylighting)
                                            {
                                                // Throws InvalidOperationException when the pole
                                                // lacks SensorDaylightingLevel, which the catch
                                                // below handles.
                                                behaviorValues = GetDaylightingTrackerBehaviorValues(poleSettings);
                                            }
                                            behavior.OutputZones.AddDevicePoles(poleIndex, deviceId, behaviorValues);
                                        }                                                                                                  
                                    }
                                    catch (Exception ex) when (ex is ArgumentNullException || ex is InvalidOperationException) {
                                        AppAnalytics.TrackException(ex, "Reconstruction Exception, device did not have expected output setting.", new Dictionary<string, string>
                                        {
                                            { "deviceId", deviceId }
                                        });
                                        Log.Error($"Reconstruction Exception, device {deviceId} did not have expected output setting for behavior type {behaviorType}.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } 

        /// <summary>
        /// Poles with values go into the zone whose values are sequence-equal, or into a new zone.
        /// With values [5,1] on poles 0 and 1 and [10,1] on pole 2, this gives two zones. Poles
        /// without values always go into the first zone, whatever its values, or into a new zone
        /// when the list is empty. A device appearing in an existing zone gets the pole appended to
        /// its list.
        /// </summary>
        private static void AddDevicePoles(this List<Zone> zones, int poleIndex, string deviceId, List<int> deviceBehaviorValues)
        {
            // A fresh list per call, so a zone never shares a pole list with another zone.
            List<int> deviceIndices = new List<int>() { poleIndex };
            var deviceDict = new Dictionary<string, List<int>>() { { deviceId, deviceIndices } };
            if (deviceBehaviorValues != null)
            {

                var foundZoneIndex = zones.FindIndex(cz => cz.BehaviorValues.SequenceEqual(deviceBehaviorValues));
                if (foundZoneIndex >= 0)
                {
                    if (zones[foundZoneIndex].DevicePoles.ContainsKey(deviceId))
                    {
                        zones[foundZoneIndex].DevicePoles[deviceId].Add(poleIndex);
                    }
                    else
                    {
                        zones[foundZoneIndex].DevicePoles[deviceId] = deviceIndices;
                    }
                }
                else
                {
                    Zone newZone = new Zone(deviceDict, deviceBehaviorValues);
                    zones.Add(newZone);
                }
            }
            else
            {
                if (zones.Any())
                {
                    if (zones[0].DevicePoles.ContainsKey(deviceId))
                    {
                        zones[0].DevicePoles[deviceId].Add(poleIndex);
                    }
                    else
                    {
                        zones[0].DevicePoles[deviceId] = deviceIndices;
                    }
                }
                else
                {
                    zones.Add(new Zone(deviceDict));
                }
            }
        }

        /// <summary>
        /// SensorMicrophonicsMode is optional and falls back to Default. OccupancyGroupADelayTime
        /// is required, and its raw integer is cast straight to TimeDelayNLight.
        /// </summary>
        private static List<int> GetOccupancyControllerBehaviorValues(List<SettingValue> settingValues)
        {
            var microphonicsOption = MicrophonicsOptions.Default;
            var settingTime = GetSettingValue(SettingType.OccupancyGroupADelayTime, settingValues);
            if (settingValues.Any(sv => sv.Type == SettingType.SensorMicrophonicsMode))
            {
                microphonicsOption = (MicrophonicsOptions)GetSettingValue(SettingType.SensorMicrophonicsMode, settingValues);
            }
            return BehaviorDefinitions.Occupancy.Broadcaster.GetValuesFromSettings((TimeDelayNLight)settingTime, microphonicsOption);
        }

        /// <summary>
        /// The tracking status is 1 when SensorOccupancyTrackingType is 2 and 0 for any other
        /// value. Fully raised defaults to 100 and is read only when the adjustments setting
        /// exists: a raw value of 1 forces 0, and otherwise WallpodFullyRaised is used if present.
        /// The time delay defaults to 5 minutes.
        /// </summary>
        private static List<int> GetOccupancyTrackerBehaviorValues(List<SettingValue> settingValues, SettingValue wallPodDimmingAdjustments)
        {
            var trackingStatus = GetSettingValue(SettingType.SensorOccupancyTrackingType, settingValues) == 2 ? 1 : 0;
            int fullyRaised = 100;
            if (wallPodDimmingAdjustments != null)
            {
                if (wallPodDimmingAdjustments.RawSettingValue.GetValueAsInt() == 1)
                {
                    fullyRaised = 0;
                } 
                else if (settingValues.Any(sv => sv.Type == SettingType.WallpodFullyRaised))
                {
                    fullyRaised = GetSettingValue(SettingType.WallpodFullyRaised, settingValues);
                }
            }
            TimeDelayNLight timeDelay = TimeDelayNLight.Time5Minutes;
            if (settingValues.Any(sv => sv.Type == SettingType.SensorOccupancyTime))
            {
                timeDelay = (TimeDelayNLight)GetSettingValue(SettingType.SensorOccupancyTime, settingValues);
            }
            return BehaviorDefinitions.Occupancy.Tracker.GetValuesFromSettings((OccupancyVacancyOnBy)trackingStatus, fullyRaised, timeDelay);
        }

        /// <summary>
        /// The pole's daylighting level is the only value, so daylighting output zones group by
        /// level alone.
        /// </summary>
        private static List<int> GetDaylightingTrackerBehaviorValues(List<SettingValue> settingValues)
        {
            var dlLevel = GetSettingValue(SettingType.SensorDaylightingLevel, settingValues);

            return new List<int>() { dlLevel };
        }

        /// <summary>
        /// Uses the first matching setting and throws InvalidOperationException when none exists.
        /// The reconstruction passes catch that to skip the pole.
        /// </summary>
        private static int GetSettingValue(SettingType settingType, List<SettingValue> settingValues)
        {
            return settingValues.First(d => d.Type == settingType).RawSettingValue.GetValueAsInt();
        }

        /// <summary>
        /// Parses comma-separated numbers and inclusive ranges, unsorted and with duplicates kept:
        /// "1,3-5" gives [1,3,4,5]. A reversed range such as "5-3" adds nothing, and "1-2-4" uses
        /// only its first and last parts, giving 1 to 4. An empty item, as in "1,,2", makes
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        public static List<int> ParseChannels(string channels)
        {
            List<int> broadCastingChannelIndex = new List<int>();
            var channeList = channels.Split(',');
            foreach (var item in channeList)
            {
                var subItem = item.Split('-');
                if (subItem.Length == 1)
                {
                    broadCastingChannelIndex.Add(Convert.ToInt32(subItem[0]));
                }
                else
                {
                    int startNumber = Convert.ToInt32(subItem[0]);
                    int endNumber = Convert.ToInt32(subItem[subItem.Length - 1]);
                    for (int i = startNumber; i <= endNumber; i++)
                    {
                        broadCastingChannelIndex.Add(i);
                    }
                }
            }
            return broadCastingChannelIndex;
        }

        /// <summary>
        /// Collects the string-valued tracking channel lists of three master setting types into one
        /// list. With no master payload the list is empty.
        /// </summary>
        public static List<int> GetChanels(ZoneDevice device)
        {
            List<int> channelIndex = new List<int>();
            try
            {
                if (device.MasterSettingsPayload != null)
                {
                    List<SettingValue> masterSettings = device.MasterSettingsPayload.GetValues();

                    foreach (var v in masterSettings.Where(v => v.Type == SettingType.SceneSelectorTrackChannelNumber))
                    {
                        if (v != null && !string.IsNullOrEmpty(v.GetValueString()))
                        {
                            channelIndex.AddRange(ParseChannels(v.GetValueString()));
                        }
                    }
                    foreach (var v in masterSettings.Where(v => v.Type == SettingType.OccupancyTrackChannels))
                    {
                        if (v != null && !string.IsNullOrEmpty(v.GetValueString()))
                        {
                            channelIndex.AddRange(ParseChannels(v.GetValueString()));
                        }
                    }
                    foreach (var v in masterSettings.Where(v => v.Type == SettingType.DaylightTrackChannels))
                    {
                        if (v != null && !string.IsNullOrEmpty(v.GetValueString()))
                        {
                            channelIndex.AddRange(ParseChannels(v.GetValueString()));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On any failure, including a parse error, the channels gathered so far come back,
                // without removing duplicates.
                return channelIndex;
            }
            // Distinct keeps the first occurrence of each channel in its original order.
            return channelIndex.Distinct().ToList();
        }
        /// <summary>
        /// Get Broadcasting Channels For Given Setting Value
        /// </summary>
        public static List<int> GetBroadCastingChannels(SettingType type, ZoneDevice device)
        {
            // Collects one entry per master setting of the given type whose string value is
            // non-empty.
            List<int> channels = new List<int>();
            if (device.MasterSettingsPayload != null)
            {
                // Scene selectors report only SceneSelectorSceneA; every other device reports any
                // requested type.
                if (!device.IsSceneSelector || (device.IsSceneSelector && type == SettingType.SceneSelectorSceneA))
                {
                    foreach (var v in device.MasterSettingsPayload.GetValues().FindAll(v => v.Type == type))
                    {
                        if (v != null && !string.IsNullOrEmpty(v.GetValueString()))
                        {
                            // Each stored integer is reported one higher, so a stored 0 becomes 1.
                            channels.Add(v.GetValueInt32()+1);
                        }
                    }
                }
            }
            // Graphic wallpods add the ChannelNumber of each configured entry, even when there is
            // no master payload.
            if (device.IsGraphicWallpod && type == SettingType.SceneSelectorSceneA)
            {
                foreach (var v in device.GfxWallPodFileInfo.WallPods.Where(item => item.WallPodType != GfxWallPodType.None).ToList())
                {
                    channels.Add(v.ChannelNumber);
                }
            }
            return channels;
        }

        /// <summary>
        /// Get Tracking Channels For Each Device
        /// </summary>
        internal static Dictionary<DeviceId, List<int>> GetTrackingChannels(List<ZoneDevice> devicesInZone)
        {
            // Dictionary.Add throws ArgumentException if the same DeviceId appears twice in the
            // list.
            Dictionary<DeviceId, List<int>> channelConfiguration = new Dictionary<DeviceId, List<int>>();
            foreach (ZoneDevice value in devicesInZone)
            {
                channelConfiguration.Add(value.DeviceId, NConfigBehaviors.GetChanels(value));

            }
            return channelConfiguration;
        }

        /// <summary>
        /// Get DaylightHarvest Status
        /// </summary>
        internal static bool GetDaylightHarvestStatus(ZoneDevice device)
        {
            // True only when DaylightingGroupA equals 2, the enable-status setting is true, and at
            // least one DaylightingGroupAChannels value exists. A missing setting or any exception
            // gives false.
            try
            {
                List<SettingValue> deviceSettings = device.DefaultSettingsPayload.GetValues();
                var value = deviceSettings.FirstOrDefault(v => v.Type == SettingType.DaylightingGroupA);
                var value2 = deviceSettings.FirstOrDefault(v => v.Type == SettingType.DaylightingGroupAEnableStatus);
                if (value != null && value2 != null && value.GetValueInt32() == 2)
                {
                    // For a scene selector, GetBroadCastingChannels ignores this setting type and
                    // returns an empty list, so the result is false.
                    return value2.GetValueBool() && NConfigBehaviors.GetBroadCastingChannels(SettingType.DaylightingGroupAChannels, device).Count > 0;

                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
    }
}
