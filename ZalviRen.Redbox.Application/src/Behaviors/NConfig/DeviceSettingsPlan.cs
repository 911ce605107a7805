/*
 * Builds the settings payloads for a zone's devices by compositing plans of setting values over
 * each device's default and master payloads. The constructor seeds one persistent master plan per
 * device pole. ApplyBaseline writes the standard values onto every pole, and the OverlayBehaviors
 * overloads then walk the channels, building broadcaster and tracker plans per behavior type and
 * compositing them onto the listed poles. Default payload values are simply overwritten, while the
 * master plans in MasterPoles keep tracking channels as OR-ed bit masks, so each overlay rewrites
 * everything gathered so far for that pole. Some plan builders also replace graphic wallpod lines
 * on the device. ApplyBaseline overwrites the standard values on every pole, so calling it after
 * the overlays would replace the values they set.
 */
namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    using ZalviRen.BluetoothLE.Zone;
    using ZalviRen.BluetoothLE.Zone.Helpers;
    using ZalviRen.Utils.Logging;
    using ZalviRen.nLight.Ids;
    using ZalviRen.nLight.SensorNet.Packets.Settings;
    using ZalviRen.nLight.SensorNet.Scenes;
    using ZalviRen.nLight.SensorNet.Settings;
    using Microsoft.AppCenter.Analytics;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    ///      A plan of settings for devices.
    /// </summary>
    public class DeviceSettingsPlan
    {
        #region Logging
        /// <summary>
        /// One logger shared by all instances; in this class it only records channels that have no
        /// behaviors.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<DeviceSettingsPlan>();
        #endregion

        /// <summary>
        ///     Group devices by their IDs rather than by pole number. Masters and default zone settings (except buttons) are pole-independent.
        /// </summary>
        public Dictionary<DeviceId, ZoneDevice> Devices { get; private set;}
        /// <summary>
        /// Keeps the caller's dictionary itself, so the payloads replaced later land on the same
        /// ZoneDevice objects the caller holds. MasterPoles already exists from its property
        /// initializer when this body runs.
        /// </summary>
        public DeviceSettingsPlan(Dictionary<DeviceId, ZoneDevice> zoneDevices)
        {
            Devices = zoneDevices;
            foreach(KeyValuePair<DeviceId,ZoneDevice> entry in Devices)
            {
                DeviceId id = entry.Key;
                ZoneDevice device = entry.Value;
                MasterPoles.Add(id, new Dictionary<int, SettingsPlan>());

                // Pole keys run from 0 to PoleCount - 1, the zero-based form that the composite
                // step compares against PoleNumber - 1. A device with PoleCount 0 gets an empty
                // inner map.
                for(int i = 0; i < device.PoleCount; i++)
                {
                    // MasterBehaviorSettingsBase builds a new plan on every read, so no two poles
                    // are seeded from the same instance. Each seed starts with its tracking masks
                    // at 0.
                    MasterPoles[id].Add(i, new SettingsPlan(MasterBehaviorSettingsBase));
                }
            }
        }

        /// <summary>
        ///      Group master settings by pole number. Same devices may have different master settings per pole (for example, on a LegendR fixture with sensors on all four poles, the master settings on pole 1 will point new sensors to pole 1 as the master, the ones on pole 2 to pole2 sensors, etc.)
        /// </summary>
        public Dictionary<DeviceId, Dictionary<int, SettingsPlan>> MasterPoles { get; private set; } = new Dictionary<DeviceId, Dictionary<int, SettingsPlan>>();

        /// <summary>
        ///     The baseline is a set of sensor settings that ensures that the default behavior is triggered when no zone is activated.
        /// </summary>
        public void ApplyBaseline()
        {
            // For every device, the default payload gets the standard values on all poles. The
            // master payload gets pole 0's current master plan on all poles, which requires every
            // device to have a pole 0; otherwise the lookup throws KeyNotFoundException.
            foreach (KeyValuePair<DeviceId, ZoneDevice> entry in Devices)
            {
                DeviceId id = entry.Key;
                ZoneDevice device = entry.Value;
                device.DefaultSettingsPayload = CompositeSettingsForAllPoles(device.DefaultSettingsPayload, new SettingsPlan(StandardBehaviorSettingsBase));

                device.MasterSettingsPayload = CompositeSettingsForAllPoles(device.MasterSettingsPayload, MasterPoles[id][0]);
            }
        }

        /// <summary>
        ///     Applies the behaviors assigned to each channel to the devices they reference.
        /// </summary>
        public void OverlayBehaviors(List<Behavior> behaviors, List<ZoneDevice> devices)
        {
            // Channels run from 0 to 15 in order, and behaviors within a channel in list order.
            // For default payloads, a later behavior on the same pole overwrites earlier values,
            // while the master tracking masks keep every channel. Each device passed in must also
            // be a key of Devices, because the master composite looks up MasterPoles by its ID.
            for (int channelIndex = 0; channelIndex < 16; channelIndex++)
            {
                List<Behavior> channelBehaviors = behaviors.FindAll(b => b.ChannelIndex == channelIndex);
                // A channel with no behaviors is only logged; its devices keep what the baseline
                // and earlier channels wrote.
                if (!channelBehaviors.Any())
                {
                    Log.Info(string.Format("No behaviors assigned to channel index {0}", channelIndex));
                }
                else
                {
                    foreach (Behavior behavior in channelBehaviors)
                    {
                        // Behaviors that are not ControllerAndOutputBehavior are skipped silently.
                        // A ControllerAndOutputBehavior of any type other than the three handled
                        // here throws.
                        if (behavior is ControllerAndOutputBehavior controllerAndOutputBehavior)
                        {
                            switch (controllerAndOutputBehavior.Type)
                            {
                                case BehaviorType.BroadcastOccupancy:
                                    OverlayBroadcastOccupancyBehavior(controllerAndOutputBehavior, devices, channelIndex);
                                    break;
                                case BehaviorType.BroadcastDaylighting:
                                    OverlayBroadcastDaylightBehavior(controllerAndOutputBehavior, devices, channelIndex);
                                    break;
                                case BehaviorType.SwitchControl:
                                    OverlaySwitchBehavior(controllerAndOutputBehavior, devices, channelIndex);
                                    break;
                                default:
                                    throw new NotImplementedException("New controller and output behavior type?");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Takes a user-defined zone (behavior group) and makes zone-specific settings to make that behavior happen. These settings will then be composited over the baseline.
        /// </summary>
        [Obsolete]
        public void OverlayBehaviors(List<BehaviorGroup> behaviorGroups, ZoneDevice[] devicesPresentInZone)
        {
            // The channel index is the group's position in the list, so the first group drives
            // channel 0. Device-pole entries whose device is not in Devices are skipped.
            for (int channelIndex = 0; channelIndex < behaviorGroups.Count; channelIndex++)
            {
                BehaviorGroup group = behaviorGroups[channelIndex];
                foreach (var entry in group.Poles)
                {
                    DeviceId deviceId = entry.Key;
                    List<int> poleIndices = entry.Value;

                    ZoneDevice device = null;
                    if (Devices.ContainsKey(deviceId)) device = Devices[deviceId];
                    if (device != null)
                    {
                        // A device listed among the group's DeletedDevices gets switch settings
                        // without a tracking channel.
                        bool isTrackingDisabled = false;
                        if (group.DeletedDevices != null && group.DeletedDevices.Count > 0)
                        {
                            isTrackingDisabled = group.DeletedDevices.Any(item => item.Key == device.DeviceId);
                        }

                        // Scene selectors go through OverlayWallPodSwitch, which does not take
                        // isTrackingDisabled and always tracks the channel.
                        if (!device.IsSceneSelector)
                        {
                            OverlaySwitch(device, poleIndices, channelIndex, isTrackingDisabled);
                        }
                        else
                        {
                            OverlayWallPodSwitch(device, poleIndices, channelIndex);
                        }

                        // Overlay wallpod settings on the last loop.
                        if (channelIndex + 1 == behaviorGroups.Count && device.IsGraphicWallpod)
                        {
                            // This runs only for the last group. Wallpod lines numbered above the
                            // group count, other than NoButtons, are copied into a list before the
                            // loop replaces WallPods entries. Line numbers are one-based, hence ch
                            // - 1. With an empty pole list, OverlaySwitch changes no payload value
                            // and only turns the line into NoButtons. Example: with 3 groups and
                            // lines on channels 2, 4 and 5, the lines for channels 4 and 5 become
                            // NoButtons.
                            List<int> remainingChannels = new List<int>(
                                device.GfxWallPodFileInfo.WallPods
                                    .Where(item => item.ChannelNumber > behaviorGroups.Count && item.WallPodType != GfxWallPodType.NoButtons)
                                    .Select(item => item.ChannelNumber));

                            foreach (int ch in remainingChannels)
                            {
                                OverlaySwitch(device, new List<int>(), ch - 1, true);
                            }
                        }


                        // Behaviors is keyed by type, so each behavior type is overlaid at most
                        // once per group.
                        foreach (var entry2 in group.Behaviors)
                        {
                            BehaviorType behaviorType = entry2.Key;
                            BehaviorValues behaviorValues = entry2.Value;

                            // Check if there is a dimmable photocelll device
                            bool isDimmablePhotocell = false;
                            // The flag is true only when daylighting is enabled and a dimmable
                            // device in devicesPresentInZone has the behavior's BroadcastId.
                            if (behaviorValues.isDaylightEnabled)
                            {
                                isDimmablePhotocell = devicesPresentInZone.FirstOrDefault(p => p.DeviceId == behaviorValues.BroadcastId && p.IsDimmable) != null;
                            }

                            OverlayBehavior(device, poleIndices, behaviorType, behaviorValues, channelIndex, isTrackingDisabled, isDimmablePhotocell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Composites the master payload first, then the default one, onto the given zero-based
        /// poles. The master step also merges the plan into the persistent per-pole plans in
        /// MasterPoles. Every pole index must exist in MasterPoles for that device.
        /// </summary>
        public void OverlayDeviceSettings(ZoneDevice device, SettingsPlan settingsPlan, List<int> poleIndices)
        {

            device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId, device.MasterSettingsPayload, settingsPlan, poleIndices);
            device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, settingsPlan, poleIndices);
        }

        /// <summary>
        /// Touches only the default payload; the master payload and MasterPoles are left as they
        /// are.
        /// </summary>
        public void OverlayDefaultSettingsAllPoles(ZoneDevice device, SettingsPlan settingsPlan)
        {
            device.DefaultSettingsPayload = CompositeSettingsForAllPoles(device.DefaultSettingsPayload, settingsPlan);
        }

        /// <summary>
        /// The previous dim level is read once, before any device of this behavior is changed.
        /// Every output device therefore gets the same fallback level, taken from the payloads as
        /// earlier channels left them.
        /// </summary>
        private void OverlayBroadcastOccupancyBehavior(ControllerAndOutputBehavior behavior, List<ZoneDevice> devices, int channelIndex)
        {
            // This is known at the time of execution: UTSv4 sensors are the slave zone, while previous generation sensors are the master zone.

            int previousDimLevel = GetPreviousDimmingValue(devices);

            //we loop through controller zones first (there should always be exactly one... maybe), then we loop through output zones (should not be more than 2).
            //so far, we build the previous ZoneSettings object, and later we take the settings from that and modify them as needed using our fancier methods.


            foreach (var controllerZone in behavior.ControllerZones)
            {

                // For a controller zone, [0] is the broadcast hold time and [1] the motion
                // sensitivity, as GetOccupancyBroadcasterSettings reads them.
                List<int> behaviorValues = controllerZone.BehaviorValues;

                foreach (var item in controllerZone.DevicePoles)
                {

                    // DevicePoles maps a device ID string, matched against DeviceId.ToString(), to
                    // a list of zero-based poles. IDs that match no device are skipped.
                    var deviceIdString = item.Key;
                    var pole = item.Value;
                    //the devices are listed in behavior.  I want to use the deviceid and poles in those to determine whether or not they
                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);



                    if (device != null)
                    {
                        SettingsPlan settingsPlan = GetOccupancyBroadcasterSettings(behaviorValues, device, channelIndex);

                        OverlayDeviceSettings(device, settingsPlan, pole);
                    }
                }
            }

            foreach (var outputZone in behavior.OutputZones)
            {

                // For an output zone, [0] picks the control mode, [1] is the dim level (0 meaning
                // keep the previous level) and [2] is the fade time, as
                // GetOccupancyTrackerSettings reads them.
                List<int> behaviorValues = outputZone.BehaviorValues;

                foreach (var item in outputZone.DevicePoles)
                {

                    var deviceIdString = item.Key;
                    var pole = item.Value;
                    //the devices are listed in behavior.  I want to use the deviceid and poles in those to determine whether or not they
                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);

                    if (device != null)
                    {
                        SettingsPlan settingsPlan = GetOccupancyTrackerSettings(behaviorValues, device, channelIndex, previousDimLevel);
                        //since we've taken this to a channel-by-channel basis, we need to make sure there is a default lighting level control for a device that is NOT being assigned to a channel
                        SettingsPlan smoothingPlan = new SettingsPlan(new Dictionary<SettingType, int>
                        {
                            {
                                SettingType.WS_LightingLevelControl_Enumerated,
                                settingsPlan[SettingType.WS_LightingLevelControl_Enumerated]
                            }
                        });
                        // The lighting level control value is written to every pole of the default
                        // payload first, and then the full plan to the listed poles only. Poles
                        // outside the list still end up with the same level control mode. Example:
                        // dim level 0 writes 1 on all poles, and the listed poles also get the
                        // other tracker values.
                        OverlayDefaultSettingsAllPoles(device, smoothingPlan);
                        OverlayDeviceSettings(device, settingsPlan, pole);
                    }

                }
            }
        }

       

        /// <summary>
        /// Controller-zone devices are set up as daylight broadcasters and output-zone devices as
        /// trackers.
        /// </summary>
        private void OverlayBroadcastDaylightBehavior(ControllerAndOutputBehavior behavior, List<ZoneDevice> devices, int channelIndex)
        {
            bool canOutputDevicesDim = false;

            foreach (var controllerZone in behavior.ControllerZones)
            {
                foreach (var item in controllerZone.DevicePoles)
                {

                    var deviceIdString = item.Key;
                    var pole = item.Value;

                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);

                    if (device != null)
                    {
                        canOutputDevicesDim = device.IsDimmable;
                        SettingsPlan settingsPlan = GetDaylightBroadcasterSettings(device, channelIndex);

                        OverlayDeviceSettings(device, settingsPlan, pole);
                    }

                }
            }

            foreach (var outputZone in behavior.OutputZones)
            {
                // Each output zone needs at least one behavior value. Element 0 is the dual zone
                // offset, shared by all devices of that zone.
                int dualZoneOffset = outputZone.BehaviorValues[0];

                foreach (var item in outputZone.DevicePoles)
                {

                    var deviceIdString = item.Key;
                    var pole = item.Value;

                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);

                    if (device != null)
                    {
                        // The dimmability flag given to the tracker plan is this output device's
                        // own IsDimmable, assigned just before the call.
                        canOutputDevicesDim = device.IsDimmable;
                        SettingsPlan settingsPlan = GetDaylightTrackerSettings(dualZoneOffset, channelIndex, canOutputDevicesDim);

                        OverlayDeviceSettings(device, settingsPlan, pole);
                    }

                }
            }
        }

        /// <summary>
        /// Controller devices broadcast switch state on the channel and output devices track it.
        /// Neither plan depends on the device.
        /// </summary>
        private void OverlaySwitchBehavior(ControllerAndOutputBehavior behavior, List<ZoneDevice> devices, int channelIndex)
        {
            foreach (var controllerZone in behavior.ControllerZones)
            {
                foreach (var item in controllerZone.DevicePoles)
                {

                    var deviceIdString = item.Key;
                    var pole = item.Value;


                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);

                    if (device != null)
                    {
                        SettingsPlan settings = GetSwitchBroadcasterSettings(channelIndex);

                        OverlayDeviceSettings(device, settings, pole);
                    }
                }
            }


            foreach (var outputZone in behavior.OutputZones)
            {
                foreach (var item in outputZone.DevicePoles)
                {

                    var deviceIdString = item.Key;
                    var pole = item.Value;


                    ZoneDevice device = devices.FirstOrDefault(d => d.DeviceId.ToString() == deviceIdString);

                    if (device != null)
                    {
                        SettingsPlan settings = GetSwitchTrackerSettings(channelIndex);

                        OverlayDeviceSettings(device, settings, pole);
                    }
                }
            }
        }

        /// <summary>
        ///     Get settings to configure a wall switch with tracking enabled/disabled. Switches are enabled/disabled individually from one another.
        /// </summary>
        /// <param name="poleIndices"></param>
        /// <param name="channelNumber"></param>
        /// <param name="isTrackingDisabled"></param>
        private void OverlaySwitch(ZoneDevice device, List<int> poleIndices, int channelNumber, bool isTrackingDisabled = false)
        {
            // When tracking is disabled, the plan carries no tracking channel, so no bit is added
            // to the master masks.
            SettingsPlan settingsPlan = GetSwitchSettings(channelNumber, isTrackingDisabled);

            if (device.IsGraphicWallpod)
            {
                // Wallpod lines use one-based channel numbers. The matched line is rebuilt with
                // the same index, format version and label: TriggerWallPod when poles are given,
                // NoButtons for an empty list. When no line matches, only the payloads change.
                GfxWallPodLine wallpod = device.GfxWallPodFileInfo.WallPods.FirstOrDefault(item => item.ChannelNumber == channelNumber + 1);

                if (wallpod != null)
                {
                    GfxWallPodType wallpodType = GfxWallPodType.TriggerWallPod;
                    if (poleIndices.Count == 0) wallpodType = GfxWallPodType.NoButtons;

                    device.GfxWallPodFileInfo.WallPods[wallpod.WallPodIndex] =
                        GfxWallPodLine.FromValues(device.HasUtsApiVersion, wallpod.FormatVersion, wallpod.WallPodIndex,
                            wallpodType, wallpod.GetLabel(), 0);
                }
            }

            device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId, device.MasterSettingsPayload, settingsPlan, poleIndices);
            device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, settingsPlan, poleIndices);
        }

        [Obsolete]
        private void OverlayBehavior(ZoneDevice device, List<int> poleIndices, BehaviorType behaviorType, BehaviorValues behaviorValues, int channelNumber, bool isDisableTracking, bool isDimmablePhotocell)
        {
            SettingsPlan settingsPlan = GetBehaviorSettings(behaviorType, behaviorValues, device, channelNumber, isDisableTracking, isDimmablePhotocell);
            device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId, device.MasterSettingsPayload, settingsPlan, poleIndices);
            device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, settingsPlan, poleIndices);
        }

        /// <summary>
        /// Static, but it changes the device: for a graphic wallpod, the line for channel
        /// channelIndex + 1 becomes an OccupancyWallPod line. behaviorValues needs at least two
        /// entries. Attribute broadcast is set to 2, where the baseline has 1.
        /// </summary>
        public static SettingsPlan GetOccupancyBroadcasterSettings(List<int> behaviorValues, ZoneDevice device, int channelIndex)
        {
            SettingsPlan settingsPlan = new SettingsPlan();
            settingsPlan[SettingType.WS_EnableAttributeBroadcast_Boolean] = 2;
            settingsPlan[SettingType.WS_OccupancyBroadcastChannel_Enumerated] = channelIndex;
            settingsPlan[SettingType.WS_BA1BroadcastHoldTime_Seconds_x10] = behaviorValues[0];
            settingsPlan[SettingType.WS_OccupiedMotionSensitivity_SensitivityPercent] = behaviorValues[1];

            if (device.IsGraphicWallpod)
            {
                GfxWallPodLine wallpod = device.GfxWallPodFileInfo.WallPods.FirstOrDefault(item => item.ChannelNumber == channelIndex + 1);

                if (wallpod != null)
                {
                    device.GfxWallPodFileInfo.WallPods[wallpod.WallPodIndex] =
                        GfxWallPodLine.FromValues(device.HasUtsApiVersion, wallpod.FormatVersion, wallpod.WallPodIndex,
                            GfxWallPodType.OccupancyWallPod, wallpod.GetLabel(), 0);
                }
            }

            return settingsPlan;
        }

        /// <summary>
        /// behaviorValues needs three entries. Example: [1, 0, 50] on a device without a photocell,
        /// with prevDimLevel 70, gives mode 2, level control 1, light level 70 and fade 50. [0, 40,
        /// 50] gives mode 1, level control 3 and light level 40.
        /// </summary>
        public static SettingsPlan GetOccupancyTrackerSettings(List<int> behaviorValues, ZoneDevice device, int channelIndex, int prevDimLevel)
        {
            SettingsPlan settingsPlan = new SettingsPlan();

            //if dim on vacancy is true, but there is no photocell, then there's no reason to use dim on vacancy, so we just switch off on vacancy instead
            if (behaviorValues[0] == 1 && !device.HasPhotocell)
            {
                settingsPlan[SettingType.WS_LIPOccCtrlMode_Enumerated] = 2; // OnOnly
            }
            else
            {
                settingsPlan[SettingType.WS_LIPOccCtrlMode_Enumerated] = 1; // Normal
            }

            int dimLevel = behaviorValues[1];

            if (dimLevel == 0)
            {
                settingsPlan[SettingType.WS_LightingLevelControl_Enumerated] = 1;// SwitchOnly
                settingsPlan[SettingType.WS_CurrentLightLevel_Percent] = prevDimLevel;
            }
            else
            {
                settingsPlan[SettingType.WS_LightingLevelControl_Enumerated] = 3;// HardCap
                settingsPlan[SettingType.WS_CurrentLightLevel_Percent] = dimLevel;
            }



            // EnableTracking receives the channel index, not a flag. The default payload stores it
            // as is, while CompositeMasterSettings turns it into bit 2^channelIndex in the pole's
            // master mask; for example, channel 3 adds 8.
            settingsPlan[SettingType.WS_EnableTracking_Boolean] = channelIndex;
            settingsPlan[SettingType.WS_FadeToOffTime_Seconds_x10] = behaviorValues[2];

            settingsPlan[SettingType.WS_LightingSmoothing_Enumerated] = 1; // FullSmoothing step enabled.

            return settingsPlan;
        }

        /// <summary>
        /// Returns the lowest current light level among the dimmable devices, using the first
        /// WS_CurrentLightLevel_Percent entry in each default payload, or 100 when no device is
        /// dimmable. Example: 80 and 60 give 60. Every dimmable device's payload must hold that
        /// setting, because a missing one gives null before GetValueInt32 is called.
        /// </summary>
        private static int GetPreviousDimmingValue(List<ZoneDevice> zoneDevices)
        {
            IEnumerable<ZoneDevice> dimmableSensors = zoneDevices.Where(d => d.IsDimmable);
            if (dimmableSensors.Any()) return dimmableSensors
                .Select(d => d.DefaultSettingsPayload.GetValues().Find(v => v.Type == SettingType.WS_CurrentLightLevel_Percent))
                .Select(v => v.GetValueInt32())
                .Min();
            else return 100;
        }

        /// <summary>
        /// Only a device with both a photocell and dimming gets the extra output, switch tracking
        /// and light level values. Without them, those keys are absent from the plan and the
        /// payload keeps its current values for them.
        /// </summary>
        public static SettingsPlan GetDaylightBroadcasterSettings(ZoneDevice device, int channelIndex)
        {
            /*
             * The other options for WA2Mode do not add any additional settings on the fixtures for daylight.
             na, LS3Global, WallPod, GSceneAll
            */

            SettingsPlan settingsPlan = new SettingsPlan();
            settingsPlan[SettingType.WA2Mode_Enumerated] = 4;
            settingsPlan[SettingType.AE_EnableBroadcast_Boolean] = 2;
            settingsPlan[SettingType.AE_BroadcastChannel_Enumerated] = channelIndex;
            settingsPlan[SettingType.AE_BroadcastInterval_Seconds_x10] = 50; //default from sensor guru

            // We chek for IsDimmable to be sure we set the right settings on broadcaster zone on Wallpod even if the values are passed from behavior tab

            if (device.HasPhotocell && device.IsDimmable)
            {
                settingsPlan[SettingType.AE_BroadcastOutput_Enumerated] = 1;//LS_Env_7800_EmOnly
                settingsPlan[SettingType.WS_EnableSwitchTracking_Boolean] = 1;
                settingsPlan[SettingType.WS_CurrentLightLevel_Percent] = 100;
            }

            return settingsPlan;
        }

        /// <summary>
        /// ReceiveChannel holds a channel index and becomes a bit in the master mask. Broadcast
        /// output 3 is written only when the flag is true; otherwise the existing value stays.
        /// </summary>
        public static SettingsPlan GetDaylightTrackerSettings(int dualZoneOffsetSetting, int channelIndex, bool isBroadcasterDimmable)
        {
            SettingsPlan settingsPlan = new SettingsPlan();
            settingsPlan[SettingType.AE_ListenAmbientEnable_Boolean] = 2;
            settingsPlan[SettingType.AE_ReceiveChannel_Enumerated] = channelIndex;
            settingsPlan[SettingType.AE_DualZoneOffset_Integer] = dualZoneOffsetSetting;
            if (isBroadcasterDimmable)
            {
                settingsPlan[SettingType.AE_BroadcastOutput_Enumerated] = 3; //WA2 ( photocell functionality ) 
            }

            return settingsPlan;
        }

        /// <summary>
        /// The broadcast channel is not one of the masked types, so in master plans it is
        /// overwritten and the last channel composited on a pole wins.
        /// </summary>
        public static SettingsPlan GetSwitchBroadcasterSettings(int channelIndex)
        {
            return new SettingsPlan
            {
                { SettingType.WS_EnableSwitchBroadcast_Boolean, 2 },
                { SettingType.WS_SwitchBroadcastChannel_Enumerated, channelIndex }
            };
        }

        /// <summary>
        /// The tracking channel is stored as is in the default payload and OR-ed in as a bit in the
        /// master plans.
        /// </summary>
        public static SettingsPlan GetSwitchTrackerSettings(int channelIndex)
        {
            return new SettingsPlan
            {
                { SettingType.WS_EnableSwitchTracking_Boolean, 2 },
                { SettingType.WS_SwitchTrackingChannel_Enumerated, channelIndex }
            };
        }

        /// <summary>
        ///     Settings that make a wall switch broadcast on a channel and, unless tracking is disabled, track that channel.
        /// </summary>
        private static SettingsPlan GetSwitchSettings(int channelNumber, bool isTrackingDisabled = false)
        {
            // When tracking is disabled, the tracking channel is left out entirely. The pole keeps
            // its earlier tracking value in the default payload, and no bit is added to its master
            // mask.
            SettingsPlan settingsPlan = new SettingsPlan
            {
                { SettingType.WS_EnableSwitchBroadcast_Boolean, 2 },
                { SettingType.WS_SwitchBroadcastChannel_Enumerated, channelNumber }
            };

            if (!isTrackingDisabled)
            {
                settingsPlan[SettingType.WS_SwitchTrackingChannel_Enumerated] = channelNumber;
            }

            return settingsPlan;
        }

        #region Behavior Settings Overlay

        /// <summary>
        ///     Enable a wall switch to control a particular group. Wall switches are enabled/disabled as a group: all or none are controlled by a group.
        /// </summary>
        /// <param name="poleIndices"></param>
        /// <param name="channelNumber"></param>


        private void OverlayWallPodSwitch(ZoneDevice device, List<int> poleIndices, int channelNumber)
        {
            // pole is one-based here; it is turned to the zero-based index that both composite
            // calls expect.
            void ComposeDefaultAndMasterSettings(int pole)
            {
                // Tracking is always enabled on this path.
                SettingsPlan settings = GetSwitchSettings(channelNumber, false);

                List<int> wallpodPoles = new List<int> { pole - 1 };

                device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId, device.MasterSettingsPayload, settings, wallpodPoles);
                // This int overload treats its pole argument as zero-based.
                device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, settings, pole - 1);
            }

            // Button settings are read once, from the default payload as it stands on entry.
            List<SettingValue> settingValues = device.DefaultSettingsPayload.GetValues();


            // First pass: each zero-based pole p whose button action, looked up under the
            // one-based pole p + 1, is SceneSelector gets switch settings for this channel.
            foreach (int p in poleIndices)
            {
                ButtonAction action;
                SettingsHelpers.TryGetButtonActionsWithDisable(settingValues, p + 1, out action);
                if (action == ButtonAction.SceneSelector) ComposeDefaultAndMasterSettings(p + 1);
            }

            // Second pass, every setting value against every pole. On an SDX scene selector's last
            // pole, each button assignment value of either type, on any pole, calls OverlaySwitch
            // for that pole and skips the AC check. Otherwise, an AC buttons assignment of 2 on
            // the matching one-based pole gets switch settings. Repeats are harmless: OR-ing a bit
            // twice leaves the master mask unchanged, and default values are just rewritten.
            for (int i = 0; i < settingValues.Count; i++)
            {
                SettingValue val = settingValues[i];

                foreach (int p in poleIndices)
                {
                    // Keeping this because sceneselector_sdx not be visible as a wallpod, pressure sensor, photocell etc. 
                    //Internal Logic updated for sceneselector_sdx
                    if (device.IsSceneSelectorSdx && p == device.PoleCount - 1)
                    {
                        if (val.Type == SettingType.WS_BA3ButtonAssignment_Enumerated ||
                        val.Type == SettingType.WS_ButtonAssignment_Enumerated)
                        {
                            OverlaySwitch(device, new List<int> { p }, channelNumber, false);
                            continue;
                        }
                    }
                    if (val.Type == SettingType.AC_ButtonsAssignment_Enumerated &&
                        val.PoleNumber == p + 1 && val.GetValueInt32() == 2)
                    {
                        ComposeDefaultAndMasterSettings(p + 1);
                    }
                }
            }
        }

        #endregion Behavior Settings Overlay

        #region Common Methods
        /// <summary>
        /// A missing key starts at 0, and then bit 2^channelNumber is OR-ed in. Example: 1 (channel
        /// 0) plus channel 3 gives 1 | 8 = 9, and adding channel 3 again leaves 9. For channels 0
        /// to 15 the mask stays within 0 to 65535.
        /// </summary>
        private void AddTrackingChannel(SettingsPlan poleValues, SettingType type, int channelNumber)
        {
            if (!poleValues.ContainsKey(type))
            {
                poleValues[type] = 0;
            }

            poleValues[type] = (int)Math.Pow(2, channelNumber) | poleValues[type];
        }

        /// <summary>
        /// Passes null for the pole list. The allPoles test comes first in the condition, so the
        /// list is never read.
        /// </summary>
        private SettingsPayload CompositeSettingsForAllPoles(
            SettingsPayload originalPayload,
            SettingsPlan newValues)
        {
            return

                CompositeSettings(originalPayload, newValues, null, true);
        }

        /// <summary>
        /// An empty list changes no value, though the payload is still rebuilt.
        /// </summary>
        private SettingsPayload CompositeSettings(
            SettingsPayload originalPayload,
            SettingsPlan newValues,
            List<int> poleIndices)
        {
            return
                CompositeSettings(originalPayload, newValues, poleIndices, false);
        }

        /// <summary>
        /// For each zero-based pole, merges newValues into that pole's persistent plan: the three
        /// tracking types OR their value in as a channel bit, and all other types overwrite. The
        /// whole accumulated plan, not just newValues, is then composited onto that pole, so
        /// earlier channels stay on the payload. Example: tracking channels 2 and then 5 on pole 0
        /// leave a master mask of 4 | 32 = 36, while the default payload holds 5. A pole missing
        /// from MasterPoles throws KeyNotFoundException.
        /// </summary>
        private SettingsPayload CompositeMasterSettings(DeviceId deviceId, SettingsPayload payload, SettingsPlan newValues, List<int> poleIndices)
        {
            Dictionary<int, SettingsPlan> thisDevicesMasterPoleSettings = MasterPoles[deviceId];
            foreach (int i in poleIndices)
            {
                SettingsPlan poleValues = thisDevicesMasterPoleSettings[i];
                foreach (KeyValuePair<SettingType, int> entry in newValues)
                {
                    SettingType type = entry.Key;
                    int channelNumber = entry.Value;
                    switch (type)
                    {
                        case SettingType.WS_EnableTracking_Boolean:
                        case SettingType.AE_ReceiveChannel_Enumerated:
                        case SettingType.WS_SwitchTrackingChannel_Enumerated:
                            AddTrackingChannel(poleValues, type, channelNumber);
                            break;

                        default:
                            poleValues[type] = channelNumber;
                            break;
                    }
                }

                payload = CompositeSettings(payload, poleValues, i);
            }

            return payload;
        }

        /// <summary>
        /// Wraps a single zero-based pole index in a list.
        /// </summary>
        private SettingsPayload CompositeSettings(
            SettingsPayload originalPayload,
            SettingsPlan newValues,
            int poleIndex)
        {
            List<int> poleIndices = new List<int> { poleIndex };
            return CompositeSettings(originalPayload, newValues, poleIndices, false);
        }

        /// <summary>
        /// Replaces a value only when its type is in the plan and either allPoles is set or its
        /// one-based PoleNumber minus 1 is in the list. Plan entries that match no setting are
        /// ignored, and nothing is added. Example: poles [1] replace values whose PoleNumber is 2.
        /// The result is a new payload with the original namespace and format key.
        /// </summary>
        private SettingsPayload CompositeSettings(
            SettingsPayload originalPayload,
            SettingsPlan newValues,
            List<int> poleIndices,
            bool allPoles)
        {
            List<SettingValue> values = originalPayload.GetValues();

            for (int i = 0; i < values.Count; i++)
            {
                SettingValue v = values[i];

                if ((allPoles || poleIndices.Contains(v.PoleNumber - 1)) && newValues.ContainsKey(v.Type))
                {
                    values[i] = ReplicateWithNewValue(v, newValues[v.Type]);
                }
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, values);
        }

        /// <summary>
        /// Keeps the encoding and pole number of the original; only the value changes.
        /// </summary>
        private SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
        {
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        #endregion Common Methods


        #region Obsolete Behavior Settings

        [Obsolete]
        private SettingsPlan GetBehaviorSettings(
            BehaviorType type,
            BehaviorValues behaviorValues,
            ZoneDevice device,
            int channelNumber,
            bool isDisableTracking,
            bool isDimmablePhotocell
        )
        {
            // empty body method to avoid compilation error
            return new SettingsPlan();
        }

        #endregion Obsolete Behavior Settings


        #region Defaults

        /// <summary>
        /// Built anew on every read. ApplyBaseline writes these onto every pole of the default
        /// payload. Several enable flags start at 1 and behavior plans set them to 2, while
        /// WS_EnableSwitchTracking_Boolean already starts at 2.
        /// </summary>
        private SettingsPlan StandardBehaviorSettingsBase
        {
            get
            {

                return new SettingsPlan
                {
                    { SettingType.WS_BroadcastStandardFormat_Enumerated, 1 },
                    { SettingType.WS_RecvPacketForSwitchState_Boolean, 1 },
                    { SettingType.WS_OccCtrl_Enumerated, 1 },
                    { SettingType.WS_TrackingDisable_Boolean, 0 },
                    { SettingType.WS_IsOnOnly_Boolean, 0},
                    { SettingType.WS_HoldOff_Seconds_x10,  0},
                    { SettingType.WS_TimerHoldTime_Seconds_x10, 0},
                    { SettingType.WS_LIPOccCtrlMode_Enumerated, 1},
                    { SettingType.WS_EnableNLightAll_Boolean, 1},
                    { SettingType.WS_EnableSwitchBroadcast_Boolean, 1},
                    { SettingType.WS_EnableAttributeBroadcast_Boolean, 1},
                    { SettingType.AE_EnableBroadcast_Boolean, 1},
                    { SettingType.WS_EnableSwitchTracking_Boolean, 2},
                    { SettingType.WS_BroadcastAttribute_BM, 1},
                    { SettingType.AE_ListenAmbientEnable_Boolean, 1},
                    { SettingType.WS_CurrentLightLevel_Percent, 100},
                };
            }
        }
        /// <summary>
        /// Seed for each pole's master plan, built anew on every read. The three tracking masks
        /// start at 0 so that CompositeMasterSettings can OR channel bits into them.
        /// </summary>
        private SettingsPlan MasterBehaviorSettingsBase
        {
            get
            {
                return new SettingsPlan
                {
                    {SettingType.WS_SwitchTrackingChannel_Enumerated, 0},
                    {SettingType.WS_EnableTracking_Boolean, 0 },
                    {SettingType.AE_ReceiveChannel_Enumerated, 0},
                    {SettingType.AC_RecvPacketsForSwitching_Boolean,  1}
                 };
            }
        }
        #endregion // Defaults
    }
}
