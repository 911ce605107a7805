/*
 * Builds up to 16 behavior groups for a lighting zone from each device's default and master
 * settings payloads, then publishes the non-empty ones through Behaviours and logs them as
 * indented JSON. GetBehaviors drives the work: it passes three broadcaster/tracker setting pairs
 * to GroupBroadcasters and GroupTrackers, which decide for each device pole whether it joins a
 * group and then call EnsurePoleInGroup and EnsureBehaviorValue to record the pole and merge its
 * values. A group's position in the working list is the group index taken from settings, so the
 * list must stay 16 long until the final pruning. The static dimmingValues dictionary carries a
 * per-group dimming level between EnsureBehaviorValue calls and is cleared at the start of each
 * GetBehaviors run. The remaining public and internal helpers parse channel strings and read
 * tracking, broadcasting and daylight-harvesting state for single devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;

namespace ZalviRen.OnRamp.Application.BehaviorProgramming
{
    /// <summary>
    /// Holds its results in static members, so each GetBehaviors call replaces Behaviours and
    /// resets dimmingValues for all callers.
    /// </summary>
    public static class Behaviors
    {
        /// <summary>
        /// Expects device ids to be unique among the supported devices, because the grouping
        /// dictionary is built with Add and a repeated id throws. The result is only readable
        /// afterwards through Behaviours.
        /// </summary>
        public static void GetBehaviors(ZoneDevice[] devicesInZone)
        {
            // Cleared first so that dimming levels from an earlier run cannot seed the groups of
            // this one.
            dimmingValues.Clear();
            //filter out any no supported or non-nio devices
            var supportedNioDevices =
                (from d in devicesInZone where d.IsSupported && !d.IsNioBt select d);

            //create behavior groups dictionary key=eid, value=ZoneBehaviorGroup
            var behaviorGroups = new Dictionary<string, ZoneDevice>();
            // The filter keeps devices that are supported and not flagged IsNioBt. The key is
            // DeviceId.ToString(), the same string later used as the pole key inside each group.
            foreach (var supportedNioDevice in supportedNioDevices)
            {
                behaviorGroups.Add(supportedNioDevice.DeviceId.ToString(), supportedNioDevice);
            }

            //initialize the list of lists
            var tempEmptyButtons = new List<SettingValue>();
            // One flat list collects a button mode per pole across every device in dictionary
            // order, so its length is the sum of all PoleCount values rather than one device's
            // pole count.
            var tempButtonValues = new List<int>();
            foreach (var zoneDevice in behaviorGroups)
            {
                var zoneDeviceClonedValue = zoneDevice.Value;
                for (var poleCounter = 0; poleCounter < zoneDeviceClonedValue.PoleCount; poleCounter++)
                {
                    List<SettingValue> buttonModeChannelSettings = null;
                    // Scene selectors and Nio1S devices read per-pole modes from their default
                    // payload; every other device contributes mode 2 for each pole.
                    if (zoneDeviceClonedValue.IsSceneSelector || zoneDeviceClonedValue.IsNio1S)
                    {
                        if (buttonModeChannelSettings == null)
                        {
                            buttonModeChannelSettings = zoneDeviceClonedValue.DefaultSettingsPayload.GetValues();
                            // buttonModeChannelSettings is declared inside the pole loop, so it is
                            // null here on each pass and the payload is read again for every pole.
                            // The filtered list keeps payload order, and entry N is taken to
                            // belong to pole N.
                            tempEmptyButtons = buttonModeChannelSettings.FindAll(sv => (int) sv.Encoding == 2003 || (int) sv.Encoding == 2004);
                        }

                        // Mode 2 is used when the device carries no matching entries, and for the
                        // last pole of a Scene Selector SDX whatever its entries say. Otherwise
                        // the pole index selects the entry, so such a device needs at least as
                        // many entries as poles reached here.
                        if (tempEmptyButtons.Count == 0 || (poleCounter == zoneDeviceClonedValue.PoleCount - 1 && zoneDeviceClonedValue.IsSceneSelectorSdx))
                        {
                            tempButtonValues.Add(2);
                        }
                        else
                        {
                            tempButtonValues.Add(tempEmptyButtons[poleCounter].GetValueInt32());
                        }
                    }
                    else
                    {
                        tempButtonValues.Add(2);
                    }
                }
            }

            //create the list of zb groups
            var behaviorGroupList = new List<BehaviorGroup>();
            // All 16 groups receive the same list instance, not copies, so a change to
            // WallPodButtonModes through one group shows in every group. Sixteen is the range of
            // group indexes that channel settings and tracking bits may address.
            for (var behaviorGroupCounter = 0; behaviorGroupCounter < 16; behaviorGroupCounter++)
            {
                //set all the buttons on the pole to local mode
                behaviorGroupList.Add(new BehaviorGroup
                {
                    WallPodButtonModes = tempButtonValues
                });
            }

            //Default Broadcasters
            GroupBroadcasters(behaviorGroupList, behaviorGroups, SettingType.BroadcastOccupancyChannel, 2, SettingType.BroadcastChannelByPole);

            //Default Trackers
            GroupTrackers(behaviorGroupList, behaviorGroups, SettingType.TrackingOccupancyEnable, SettingType.OccupancyChannel);

            //Now by Pole
            //Broadcasters
            GroupBroadcasters(behaviorGroupList, behaviorGroups, SettingType.BroadcastSceneDataSceneSetFile, 2, SettingType.BroadcastSceneDataSceneDiyFile);

            //Trackers
            GroupTrackers(behaviorGroupList, behaviorGroups, SettingType.TrackingOccupancyEnableByPole, SettingType.OccupancyChannelByPole);

            //Now scenes
            //Broadcasters
            GroupBroadcasters(behaviorGroupList, behaviorGroups, SettingType.BroadcastSceneDataValueSet, 2, SettingType.BroadcastSceneSetDataValue);

            //Trackers
            GroupTrackers(behaviorGroupList, behaviorGroups, SettingType.TrackingSceneDataValue, SettingType.TrackingSceneSetDataValue);


            //Remove any unused groups
            behaviorGroupList.RemoveAll(bg => bg.Poles.Count == 0);

            // The passes run default settings, then by-pole settings, then scene settings. Because
            // EnsureGenericIntBehaviorValue writes only slots still at -1, a value set by an
            // earlier pass is kept over later ones. After pruning, a group's position no longer
            // equals its group index: if only groups 2 and 5 had poles, they sit at positions 0
            // and 1.
            Behaviours = behaviorGroupList;

            // Logs the final groups under the key "behaviors" as indented JSON through the
            // application singleton.
            App.GetInstance.FireLogData("behaviors", JsonConvert.SerializeObject(Behaviours, Formatting.Indented));
        }


        /// <summary>
        /// Null until the first GetBehaviors call; afterwards it holds only groups with at least
        /// one pole.
        /// </summary>
        public static List<BehaviorGroup> Behaviours { get; set; }

        //Used to lookup the dimming values when props is empty
        private static Dictionary<int, int> dimmingValues = new Dictionary<int, int>();
        /// <summary>
        /// Adds each enabled broadcasting pole to the group named by its master channel setting,
        /// then merges the pole's values. broadcastType is the default-payload setting that marks a
        /// pole as broadcasting, and enabledValue is the value it must hold for simple switches.
        /// broadcastChannelType is the master-payload setting whose integer is the 0-based target
        /// group index. Pole numbers in settings are 1-based while poleIndex is 0-based, hence the
        /// poleIndex + 1 filters. Graphic wallpods skip the enable test and take their group from
        /// the wallpod file instead.
        /// </summary>
        private static void GroupBroadcasters(List<BehaviorGroup> behaviorGroups, Dictionary<string, ZoneDevice> zoneDevices, SettingType broadcastType, int enabledValue, SettingType broadcastChannelType)
        {
            //Enumerate the devices collection
            foreach (var kvpDevice in zoneDevices)
            {
                //Device id
                var deviceId = kvpDevice.Key;

                //Device
                var device = kvpDevice.Value;

                //Default payload
                var values = device.DefaultSettingsPayload.GetValues();

                //Master payload
                List<SettingValue> masterValues = null;
                // Without a master payload no channel can be read, so non-wallpod poles of such a
                // device are never grouped here; its wallpod poles still are.
                if(device.MasterSettingsPayload != null)
                    masterValues = device.MasterSettingsPayload.GetValues();

                //Enumerate all poles on the device
                for (var poleIndex = 0; poleIndex < device.PoleCount; poleIndex++)
                {
                    //Get all values associated with this pole
                    var settingValues = values.FindAll(sv => sv.PoleNumber == poleIndex + 1);

                    //Determine if the broadcast is enabled
                    var isEnabled = false;

                    //Don't process wallpod as they are done in a separate process
                    if (!device.IsGraphicWallpod)
                    {
                        // Three enable rules apply. Nio1S devices and non-scene-selectors use the
                        // setting type, the last pole of a Scene Selector SDX uses encoding 172,
                        // and all other scene selector poles use encoding 2003 with value 2.
                        if (device.IsNio1S || !device.IsSceneSelector)
                        {
                            // Any one matching setting enables the pole. The encoding 2004 checks
                            // only take effect in the occupancy-channel and scene-set-file passes.
                            // For example, an encoding 2004 value of 4 enables the pole in both of
                            // those passes, while 2 enables it only in the occupancy pass.
                            isEnabled = settingValues.Any(sv =>
                                    //Detect simple switch cases
                                    (sv.Type == broadcastType && sv.GetValueInt32() == enabledValue) ||
                                    //Detect scene selector scene case
                                    (broadcastType == SettingType.BroadcastOccupancyChannel && (int) sv.Encoding == 2004 && (sv.GetValueInt32() == 2 || sv.GetValueInt32() == 4)) ||
                                    //Detect scene selector load shedding case
                                    (broadcastType == SettingType.BroadcastSceneDataSceneSetFile && (int) sv.Encoding == 2004 && sv.GetValueInt32() == 4));
                        }
                        //Handle Scene Selector SDX Case
                        else if (device.IsSceneSelectorSdx && poleIndex == device.PoleCount - 1)
                        {
                            // Compared against enabledValue, which is 2 in every call from
                            // GetBehaviors.
                            isEnabled = settingValues.Any(sv => (int)sv.Encoding == 172 && sv.GetValueInt32() == enabledValue);
                        }
                        else
                        {
                            // This rule ignores broadcastType, so such a pole counts as enabled in
                            // all three broadcaster passes alike.
                            isEnabled = settingValues.Any(sv => (int) sv.Encoding == 2003 && sv.GetValueInt32() == 2);
                        }

                        if (isEnabled && masterValues != null)
                        {
                            //Get the scenes that will get broadcast values from this pole
                            var broadcastChannels = masterValues.Find(sv => sv.Type == broadcastChannelType && sv.PoleNumber == poleIndex + 1);
                            // A pole without a channel entry for this type is skipped. The channel
                            // value is used unchecked as the list index, so it must lie between 0
                            // and 15; a value of 3, for example, targets the group at position 3.
                            if (broadcastChannels != null)
                            {
                                //Get the index of the target behavior group
                                var targetBehaviorGroupIndex = broadcastChannels.GetValueInt32();

                                //Get the behavior group that this broadcast channels will target
                                var targetBehaviorGroup = behaviorGroups[targetBehaviorGroupIndex];

                                //Ensure that behavior groups have an entry for this broadcast device and pole
                                EnsurePoleInGroup(targetBehaviorGroup, deviceId, poleIndex);

                                //Ensure that the behavior group contains the value associated with this broadcast
                                EnsureBehaviorValue(device, targetBehaviorGroup, deviceId, broadcastType, settingValues, targetBehaviorGroupIndex);
                            }
                        }
                    }
                    else
                    {
                        //Find the wallpod info associated with this channel
                        var wallPodInfo = device.GfxWallPodFileInfo.WallPods.FirstOrDefault(item => item.ChannelNumber == poleIndex + 1);
                        // Channels with no wallpod entry, or with a wallpod type of None, are
                        // skipped. WallPodIndex takes the place of the master channel value and
                        // must also lie between 0 and 15.
                        if (wallPodInfo != null && wallPodInfo.WallPodType != GfxWallPodType.None)
                        {

                            //Get the behavior group that this broadcast channels will target
                            var targetBehaviorGroupIndex = wallPodInfo.WallPodIndex;
                            // The pole is added on each of the three broadcaster passes regardless
                            // of broadcastType, since no enabled setting is checked on this path.
                            var targetBehaviorGroup = behaviorGroups[targetBehaviorGroupIndex];

                            //Ensure that behavior groups have an entry for this broadcast device and pole
                            EnsurePoleInGroup(targetBehaviorGroup, deviceId, poleIndex);

                            //Ensure that the behavior group contains the value associated with this broadcast
                            if ((wallPodInfo.WallPodType == GfxWallPodType.BroadcastOccupancy && broadcastType == SettingType.BroadcastSceneDataValueSet) ||
                               broadcastType != SettingType.BroadcastSceneDataValueSet)
                            {
                                // In the scene-value pass only BroadcastOccupancy wallpods
                                // contribute values; in the other two passes every grouped wallpod
                                // does.
                                EnsureBehaviorValue(device, targetBehaviorGroup, deviceId, broadcastType, settingValues, targetBehaviorGroupIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds each pole whose tracking flag is true to every group whose bit is set in its
        /// tracking channel bitfield; bit index equals group index. Poles without a master payload
        /// or tracking channel setting are skipped.
        /// </summary>
        private static void GroupTrackers(List<BehaviorGroup> behaviorGroups, Dictionary<string, ZoneDevice> zoneDevices, SettingType trackingType, SettingType trackingChannelType)
        {
            //Enumerate the devices collection
            foreach (var kvpDevice in zoneDevices)
            {
                //Device id
                var deviceId = kvpDevice.Key;

                //Device
                var device = kvpDevice.Value;

                //Default payload
                var values = device.DefaultSettingsPayload.GetValues();

                //Master payload
                List<SettingValue> masterValues = null;
                // A device without a master payload has no tracking channel bitfield, so no
                // tracker pass adds any of its poles.
                if(device.MasterSettingsPayload != null)
                    masterValues = device.MasterSettingsPayload.GetValues();

                //Enumerate all poles on the device
                for (var poleIndex = 0; poleIndex < device.PoleCount; poleIndex++)
                {
                    //Get all values associated with this pole
                    var settingValues = values.FindAll(sv => sv.PoleNumber == poleIndex + 1);
                    
                    //Determine if the tracker is enabled
                    if (masterValues != null && settingValues.Any(sv => sv.Type == trackingType && sv.GetValueBool()))
                    {
                        //Get the scenes that will get tracked by this pole
                        var trackingScenes = masterValues.Find(sv => sv.PoleNumber == poleIndex + 1 && sv.Type == trackingChannelType);
                        // A tracking flag without a matching channel entry in the master payload
                        // leaves the pole ungrouped.
                        if (trackingScenes == null)
                            continue;

                        //Convert this pole's tracked scene bitfield value to a bit array
                        var bits = trackingScenes.GetValueInt32().IntToBitArray();

                        //Enumerate the scene bit array
                        for (var groupIndex = 0; groupIndex < bits.Length; groupIndex++)
                        {
                            // Each set bit position is used directly as a list index, so only bits
                            // 0 to 15 may be set. One pole can join several groups, and
                            // EnsureBehaviorValue runs once for each of them.
                            if (bits[groupIndex])
                            {
                                //Get the behavior group
                                var targetBehaviorGroup = behaviorGroups[groupIndex];

                                //Ensure that this pole has an entry in the behavior group poles list
                                EnsurePoleInGroup(targetBehaviorGroup, deviceId, poleIndex);

                                //Ensure that the behavior group contains this tracker's settings
                                EnsureBehaviorValue(device, targetBehaviorGroup, deviceId, trackingType, settingValues, groupIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the pole under its device id in the group. The method is idempotent, so the
        /// repeated calls from the six passes duplicate neither ids nor pole indexes. Stored pole
        /// indexes are 0-based.
        /// </summary>
        private static void EnsurePoleInGroup(BehaviorGroup behaviorGroup, string deviceId, int poleIndex)
        {
            //Ensure the behavior group has the device id in its poles dictionary
            if (!behaviorGroup.Poles.ContainsKey(deviceId))
            {
                behaviorGroup.Poles.Add(deviceId, new List<int>());
            }

            //Ensure the pole associated with that device is entered for that device id
            if (!behaviorGroup.Poles[deviceId].Contains(poleIndex))
            {
                behaviorGroup.Poles[deviceId].Add(poleIndex);
            }
        }

        /// <summary>
        /// Merges one grouped pole's values into the group's Behaviors dictionary. It first records
        /// a dimming level for the group, then fills type-specific behaviors by settingType, then
        /// always applies the OnBy behavior. settingValues holds only this pole's default settings,
        /// while some lookups read the device's whole default payload.
        /// </summary>
        private static void EnsureBehaviorValue(ZoneDevice device, BehaviorGroup behaviorGroup, string deviceId,
            SettingType settingType, List<SettingValue> settingValues, int groupIndex)
        {
            // The Poles check is true after EnsurePoleInGroup in every call from this class, since
            // both use DeviceId.ToString(). So each dimmable device entering a group updates that
            // group's level.
            if (device.IsDimmable && behaviorGroup.Poles.ContainsKey(device.DeviceId.ToString()))
            {
                int value;
                // A dimmable device must carry both ChannelTimeoutMode and ChannelDimmingLevel in
                // its default payload, because Find returns null for a missing setting and the
                // value is read from the result directly. A timeout mode of "Permanent", compared
                // without case, records 0 instead of the dimming level.
                if ((device.DefaultSettingsPayload.GetValues()
                .Find(v => v.Type == SettingType.ChannelTimeoutMode).GetValueString()).ToString().Equals("Permanent", StringComparison.OrdinalIgnoreCase))
                {
                    value = 0;
                }
                else
                {
                    value = device.DefaultSettingsPayload.GetValues()
                    .Find(v => v.Type == SettingType.ChannelDimmingLevel).GetValueInt32();
                }

                // The last dimmable device processed for a group overwrites the entry. The level
                // is only read when the group's scene behaviors are first created below, so once
                // they exist, further writes for that group do not reach it.
                if (!dimmingValues.ContainsKey(groupIndex))
                {
                    dimmingValues.Add(groupIndex, value);
                }
                else
                {
                    dimmingValues[groupIndex] = value;
                }
            }
            // Only the tracking scene value, broadcast scene value and scene set file types add
            // behaviors here; every other type goes straight to the OnBy handling.
            switch (settingType)
            {
                // OccupancyVacancy, Microphonics and DimmingAdjustments are always added together
                // below, so the presence of the first is taken as proof of the other two.
                case SettingType.TrackingSceneDataValue:
                    {
                        //Get the behavior associated with the OV dimming adjustments
                        BehaviorValues behaviorValue, microphonicsValues, dimmingAdjustmentValues;
                        //See if these behaviors exist, if they do grab their behavior values
                        if (behaviorGroup.Behaviors.ContainsKey(BehaviorType.OccupancyVacancy))
                        {
                            behaviorValue = behaviorGroup.Behaviors[BehaviorType.OccupancyVacancy];
                            microphonicsValues = behaviorGroup.Behaviors[BehaviorType.Microphonics];
                            dimmingAdjustmentValues = behaviorGroup.Behaviors[BehaviorType.DimmingAdjustments];
                        }
                        else
                        {
                            //Start with an invalid behavior value code -1
                            behaviorValue = new BehaviorValues { Values = new List<int> { -1 } };
                            // -1 marks an unset slot that EnsureGenericIntBehaviorValue may fill.
                            // DimmingAdjustments has two slots: slot 0 holds the recorded level
                            // and slot 1 holds ChannelDimmingValue.
                            microphonicsValues = new BehaviorValues { Values = new List<int> { -1 } };
                            dimmingAdjustmentValues = new BehaviorValues { Values = new List<int> { -1, -1 } };

                            // Seeds slot 0 with the group's stored level if any dimmable device
                            // has entered the group. For example, a dimmable device in a
                            // non-Permanent mode with ChannelDimmingLevel 70 leaves 70 here.
                            if (dimmingValues.ContainsKey(groupIndex))
                            {
                                dimmingAdjustmentValues.Values[0] = dimmingValues[groupIndex];
                            }

                            //Add these behaviors groups
                            behaviorGroup.Behaviors.Add(BehaviorType.OccupancyVacancy, behaviorValue);
                            behaviorGroup.Behaviors.Add(BehaviorType.Microphonics, microphonicsValues);
                            behaviorGroup.Behaviors.Add(BehaviorType.DimmingAdjustments, dimmingAdjustmentValues);
                        }
                        
                        //Get generic behavior values and store behaviorGroup
                        EnsureGenericIntBehaviorValue(dimmingAdjustmentValues, SettingType.ChannelDimmingValue, 1, settingValues);

                        break;
                    }
                // Creates the same three behaviors as the tracking case, since either pass may be
                // the first to reach a group; this case also fills slot 0 of OccupancyVacancy and
                // Microphonics.
                case SettingType.BroadcastSceneDataValueSet:
                    {
                        //Get the behavior associated with the OV dimming adjustments
                        BehaviorValues behaviorValue, microphonicsValues, dimmingAdjustmentValues;

                        //See if these behaviors exist, if they do grab their behavior values
                        if (behaviorGroup.Behaviors.ContainsKey(BehaviorType.OccupancyVacancy))
                        {
                            behaviorValue = behaviorGroup.Behaviors[BehaviorType.OccupancyVacancy];
                            microphonicsValues = behaviorGroup.Behaviors[BehaviorType.Microphonics];
                            dimmingAdjustmentValues = behaviorGroup.Behaviors[BehaviorType.DimmingAdjustments];
                        }
                        else
                        {
                            //Start with an invalid behavior value code -1
                            behaviorValue = new BehaviorValues { Values = new List<int> { -1 } };
                            microphonicsValues = new BehaviorValues { Values = new List<int> { -1 } };
                            dimmingAdjustmentValues = new BehaviorValues { Values = new List<int> { -1, -1 } };

                            if (dimmingValues.ContainsKey(groupIndex))
                            {
                                dimmingAdjustmentValues.Values[0] = dimmingValues[groupIndex];
                            }

                            //Add these behaviors groups
                            behaviorGroup.Behaviors.Add(BehaviorType.OccupancyVacancy, behaviorValue);
                            behaviorGroup.Behaviors.Add(BehaviorType.Microphonics, microphonicsValues);
                            behaviorGroup.Behaviors.Add(BehaviorType.DimmingAdjustments, dimmingAdjustmentValues);
                        }
                        
                        //Get generic behavior values and store behaviorGroup
                        EnsureGenericIntBehaviorValue(dimmingAdjustmentValues, SettingType.ChannelDimmingValue, 1, settingValues);
                        // Because of the fill-once rule, the first pole reaching a group with a
                        // matching setting decides each slot. If the first pole has
                        // SceneApplyDelay 5 and a later one has 10, Microphonics keeps 5.
                        EnsureGenericIntBehaviorValue(behaviorValue, SettingType.OccupancyEnableAfterSceneChange, 0, settingValues);
                        EnsureGenericIntBehaviorValue(microphonicsValues, SettingType.SceneApplyDelay, 0, settingValues);
                        break;
                    }
                // Builds DaylightHarvesting. Unlike the other cases, its BroadcastId and
                // isDaylightEnabled are overwritten by every device that reaches the group, so the
                // last one processed wins.
                case SettingType.BroadcastSceneDataSceneSetFile:
                    {
                        //Get the behavior associated with daylight harvesting
                        BehaviorValues behaviorValue;
                        //See if these behaviors exist, if they do grab their behavior values
                        if (behaviorGroup.Behaviors.ContainsKey(BehaviorType.DaylightHarvesting))
                        {
                            behaviorValue = behaviorGroup.Behaviors[BehaviorType.DaylightHarvesting];
                        }
                        else
                        {
                            behaviorValue = new BehaviorValues();
                        }

                        // Reads the device's whole default payload, not only this pole's settings.
                        var behaviorValueSettings = device.DefaultSettingsPayload.GetValues();
                        var broadCastchannel = behaviorValueSettings.FirstOrDefault(v => v.Type == SettingType.BroadcastSceneDataSceneSetFile);
                        // Without a scene set file setting, the behavior is neither updated nor
                        // added. break only leaves the switch, so OnBy is still applied.
                        if (broadCastchannel == null)
                            break;
                        behaviorValue.BroadcastId = deviceId;

                        //check wheter channel enabled
                        var occLatching = behaviorValueSettings.FirstOrDefault(v => v.Type == SettingType.DimmingOccupancyEnableAfterDiyChange);
                        // Enabled only when three things hold: the scene set file value is 2, the
                        // device's DIY-file broadcast channels include this group, and the
                        // occupancy-after-DIY-change flag is set. GetBroadCastingChannels adds 1
                        // to each value, so groupIndex + 1 matches a master value equal to
                        // groupIndex; group 4 matches a stored 4, which is returned as 5. That
                        // helper gives scene selectors no DIY channels, so this is false for them.
                        behaviorValue.isDaylightEnabled =
                            broadCastchannel.GetValueInt32() == 2 &&
                            GetBroadCastingChannels(SettingType.BroadcastSceneDataSceneDiyFile, device).
                            Contains(groupIndex + 1) && 
                            occLatching != null &&
                            occLatching.GetValueBool();

                        // Added only once per group; a reused behavior is already in the
                        // dictionary and is updated in place.
                        if (!behaviorGroup.Behaviors.ContainsKey(BehaviorType.DaylightHarvesting))
                        {
                            behaviorGroup.Behaviors.Add(BehaviorType.DaylightHarvesting,
                                behaviorValue);
                           
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }


            var onByValues = !behaviorGroup.Behaviors.ContainsKey(BehaviorType.OnBy) ? new BehaviorValues() : behaviorGroup.Behaviors[BehaviorType.OnBy];
            // A missing OnBy entry is created with a single -1 slot and registered in the group.
            if (onByValues.Values == null || onByValues.Values.Count == 0)
            {
                onByValues.Values = new List<int> { -1 };
                behaviorGroup.Behaviors.Add(BehaviorType.OnBy, onByValues);
            }

            // An unset OnBy slot defaults to 1 before the pole's own setting is considered.
            if (onByValues.Values[0] == -1)
            {
                onByValues.Values[0] = 1;
            }
            //now the on by value has either 1 or 0, default is 1
            //Now read the on By value from settings
            var val = settingValues.Find(sv => sv.Type == SettingType.OccupancyAutoOnChannelByPole);
            if (val != null)
            {
                // A pole's OccupancyAutoOnChannelByPole setting overrides the slot each time, so
                // the last pole processed for a group decides OnBy. A value of 2 selects
                // OccupancySensor and any other value selects Switch.
                var onBy = val.GetValueInt32() == 2
                    ? OccupancyVacancyOnBy.OccupancySensor
                    : OccupancyVacancyOnBy.Switch;
                onByValues.Values[0] = (int)onBy ;
            }


            //Get generic behavior values and store behaviorGroup
            EnsureGenericIntBehaviorValue(onByValues, SettingType.OccupancyAutoOnChannelByPole, 0, settingValues);
        }

        /// <summary>
        /// Fills one slot from the matching setting only while the slot still holds -1. A filled
        /// slot is never changed, and a missing setting leaves -1 in place. valueIndex must lie
        /// within Values.
        /// </summary>
        private static void EnsureGenericIntBehaviorValue(BehaviorValues behaviorValues, SettingType settingType, int valueIndex, List<SettingValue> settingValues)
        {
            //Ensure that behavior group contains the value and if not then initialize it in the group
            if (behaviorValues.Values[valueIndex] == -1)
            {
                var settingValue = settingValues.Find(sv => sv.Type == settingType);
                if (settingValue != null)
                {
                    behaviorValues.Values[valueIndex] = settingValue.GetValueInt32();
                }
            }
        }

        /// <summary>
        /// Parses a comma-separated list of channel numbers and inclusive ranges; for example,
        /// "1,3-5" gives 1, 3, 4, 5. Duplicates are kept, and channels must not be null.
        /// Convert.ToInt32 throws FormatException on an entry that is not a number.
        /// </summary>
        public static List<int> ParseChannels(string channels)
        {
            var ret = new List<int>();
            var channelList = channels.Split(',');
            foreach (var c in channelList)
            {
                var cs = c.Split('-');
                // A single part is a plain channel number.
                if (cs.Length == 1)
                {
                    ret.Add(Convert.ToInt32(cs[0]));
                    continue;
                }

                // With more than one dash only the first and last parts are used. A range whose
                // first value exceeds its last adds nothing, so "7-5" yields no channels.
                var f = Convert.ToInt32(cs[0]);
                var l = Convert.ToInt32(cs[cs.Length - 1]);
                for (var i = f; i <= l; i++)
                {
                    ret.Add(i);
                }
            }

            return ret;
        }

        /// <summary>
        /// Collects the channels named by a device's occupancy channel, tracking scene set and
        /// by-pole occupancy settings in its master payload. A device without a master payload
        /// gives an empty list.
        /// </summary>
        public static List<int> GetChanels(ZoneDevice device)
        {
            var listRet = new List<int>();
            try
            {
                if (device.MasterSettingsPayload != null)
                {
                    var masterSettingsValues = device.MasterSettingsPayload.GetValues();
                    foreach (var sv in masterSettingsValues.Where(v => v.Type == SettingType.OccupancyChannel))
                    {
                        if (sv != null && !string.IsNullOrEmpty(sv.GetValueString()))
                        {
                            listRet.AddRange(ParseChannels(sv.GetValueString()));
                        }
                    }

                    foreach (var sv in masterSettingsValues.Where(v => v.Type == SettingType.TrackingSceneSetDataValue))
                    {
                        if (sv != null && !string.IsNullOrEmpty(sv.GetValueString()))
                        {
                            listRet.AddRange(ParseChannels(sv.GetValueString()));
                        }

                    }

                    foreach (var sv in masterSettingsValues.Where(v => v.Type == SettingType.OccupancyChannelByPole))
                    {
                        if (sv != null && !string.IsNullOrEmpty(sv.GetValueString()))
                        {
                            listRet.AddRange(ParseChannels(sv.GetValueString()));
                        }
                    }

                }
            }
            catch (Exception)
            {
                // If any step throws, the channels gathered so far are returned as they are,
                // without removing duplicates.
                return listRet;
            }
            // On success duplicates are removed, so "1-3" together with "2,4" gives the channels
            // 1, 2, 3 and 4 once each.
            return listRet.Distinct().ToList();
        }

        /// <summary>
        /// Returns 1-based channel numbers for a broadcast setting type: each non-empty master
        /// setting of that type adds its integer value plus 1. Scene selectors contribute master
        /// values only for BroadcastChannelByPole. Duplicates are kept.
        /// </summary>
        public static List<int> GetBroadCastingChannels(SettingType type, ZoneDevice device)
		{
            var listRet = new List<int>();
            if (device.MasterSettingsPayload != null)
            {
                if (!device.IsSceneSelector || device.IsSceneSelector && type == SettingType.BroadcastChannelByPole)
                {
                    foreach (var sv in device.MasterSettingsPayload.GetValues().FindAll(v => v.Type == type))
                    {
                        if (sv != null && !string.IsNullOrEmpty(sv.GetValueString()))
                        {
                            // A master value of 0, the first group index, is returned as channel
                            // 1.
                            listRet.Add(sv.GetValueInt32() + 1);
                        }
                    }
                }
            }
            // Graphic wallpods also add the ChannelNumber of each wallpod whose type is not None,
            // without the +1 offset.
            if (device.IsGraphicWallpod && type == SettingType.BroadcastChannelByPole)
            {
                foreach (var wallPodLine in device.GfxWallPodFileInfo.WallPods.Where(item => item.WallPodType != GfxWallPodType.None).ToList())
                {
                    listRet.Add(wallPodLine.ChannelNumber);
                }
            }

            return listRet;
        }

		/// <summary>
		/// Maps each device id to its GetChanels result. Unlike GetBehaviors, it keeps unsupported
		/// devices, and a repeated device id makes Add throw.
		/// </summary>
		internal static Dictionary<string, List<int>> GetTrackingChannels(ZoneDevice[] devicesInZone)
		{
            var behaviorTrackerDict = new Dictionary<string, List<int>>();
            foreach (var device in devicesInZone)
            {
                behaviorTrackerDict.Add(device.DeviceId.ToString(), GetChanels(device));
            }

            return behaviorTrackerDict;
        }

        /// <summary>
        /// Applies the daylight test from EnsureBehaviorValue without a group, so any DIY-file
        /// broadcast channel is enough. Any exception, such as one from a missing default payload,
        /// yields false.
        /// </summary>
        internal static bool GetDaylightHarvestStatus(ZoneDevice device)
        {
            try
            {
                var values = device.DefaultSettingsPayload.GetValues();
                var broadCastChannel = values.FirstOrDefault(v => v.Type == SettingType.BroadcastSceneDataSceneSetFile);
                var occLatching = values.FirstOrDefault(v => v.Type == SettingType.DimmingOccupancyEnableAfterDiyChange);
                return broadCastChannel != null && (occLatching != null && (broadCastChannel.GetValueInt32() == 2 && occLatching.GetValueBool() && 
                    GetBroadCastingChannels(SettingType.BroadcastSceneDataSceneDiyFile, device).Count > 0));
            }
            catch (Exception )
            {
                return false;

            }

        }
    }


}
