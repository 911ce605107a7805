/*
 * Reads the behavior setup of the devices in a zone reached through an access point, and saves a
 * new setup by rewriting each device's default and master settings payloads. Save runs a read
 * pass, writes wall-pod mode changes, and lays a fixed baseline and then every behavior group over
 * the read payloads through the nested DeviceSettingsPlan. It then writes the devices and reads
 * them back to check. CurrentProgress and TotalPossibleProgress are shared by every pass and
 * reported after each device. A list of failed device-ID strings is passed from pass to pass so
 * that later passes skip those devices.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.OnRamp.Application.BehaviorProgramming;
using ZalviRen.OnRamp.Application.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Conditions;

namespace ZalviRen.OnRamp.Application.Controllers
{
    /// <summary>
    /// Holds the App used to reach access point clients and send responses, and the progress
    /// counters that Save resets at the start of each run.
    /// </summary>
    public class BehaviorsController : IController
    {
        private App App { get; set; }

        /// <summary>
        /// Number of per-device steps finished in the current save. Each read, restore or write
        /// helper adds one per device it visits, whether or not it talks to that device.
        /// </summary>
        private int CurrentProgress { get; set; }
        /// <summary>
        /// Denominator for progress percentages. Save sets it to three steps per device, and
        /// WriteWallPodMode raises it by one for each extra device it writes.
        /// </summary>
        private int TotalPossibleProgress { get; set; }

        public BehaviorsController(App app)
        {
            App = app;
        }

        /// <summary>
        /// Fetches the zone's devices through the access point client. If they don't answer, it
        /// sends an error response and stops. Otherwise it builds the behavior and tracking-channel
        /// views from the device array and responds under "behaviors".
        /// </summary>
        public async Task GetCurrent (Guid accessPointId)
        {
            var accessPointClient = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait (false);

            ZoneDevice[] devicesPresentInZone;
            try
            {
                devicesPresentInZone = await accessPointClient.GetZoneDevicesAsync(true, false).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                App.RespondWithError("Failed to retrieve device information");
                return;
            }
            // Runs before the response is built. Its return value is discarded, and the payload
            // below reads Behaviors.Behaviours instead.
            Behaviors.GetBehaviors(devicesPresentInZone);
            var positionDictionary = Behaviors.GetTrackingChannels(devicesPresentInZone);
            App.Respond("behaviors", new { accessPointId, Behaviors.Behaviours, positionDictionary});
        }

        /// <summary>
        /// Maps a setting type to the integer value to apply. The copy constructor gives each
        /// device or pole its own dictionary, so editing one plan does not change another built
        /// from the same base.
        /// </summary>
        public class SettingsPlan : Dictionary<SettingType, int>
        {
            public SettingsPlan()
            {
            }

            public SettingsPlan(Dictionary<SettingType, int> settingsPlan)

                : base(settingsPlan)
            {
            }
        }

        /// <summary>
        /// Plans settings for one save, keyed by device-ID string. Standard holds one baseline plan
        /// per device for the default namespace. MasterPoles holds one accumulating plan per pole
        /// for the master namespace. Call ApplyBaseline before OverlayBehaviors. Both replace the
        /// payloads on the ZoneDevice objects in Devices.
        /// </summary>
        private class DeviceSettingsPlan : Dictionary<string, Dictionary<DataFieldNamespace, SettingsPlan>>
        {
            //Sets up the dictionaries to plan out the settings to explicitly apply each time to dance around the lack of Go To behaviors
            public Dictionary<string, SettingsPlan> Standard { get; set; }

            /// <summary>
            /// Inner keys are 0-based pole indices. Tracking values in these plans grow as bitmasks
            /// across behavior groups, and other values are overwritten by the last group that sets
            /// them.
            /// </summary>
            public Dictionary<string, Dictionary<int, SettingsPlan>> MasterPoles { get; set; }

            /// <summary>
            /// Holds the same dictionary and ZoneDevice objects the caller passed in, so payloads
            /// replaced here are the ones the caller later writes.
            /// </summary>
            public Dictionary<string, ZoneDevice> Devices { get; set; }

            public DeviceSettingsPlan(Dictionary<string, ZoneDevice> zoneDevices)
            {
                Devices = zoneDevices;
                Standard = new Dictionary<string, SettingsPlan>();
                MasterPoles = new Dictionary<string, Dictionary<int, SettingsPlan>>();

                foreach (var zoneDevice in Devices)
                {
                    var deviceKey = zoneDevice.Key;
                    var device = zoneDevice.Value;

                    // Each device gets its own copy of the standard base. Every read of
                    // StandardBehaviorSettingsBase builds a new plan.
                    Standard.Add(deviceKey, new SettingsPlan(StandardBehaviorSettingsBase));
                    MasterPoles.Add(deviceKey, new Dictionary<int, SettingsPlan>());

                    // A device with PoleCount 3 gets master plans for indices 0, 1 and 2.
                    // ApplyBaseline later reads the plan at index 0 for every device.
                    for (var i = 0; i < device.PoleCount; i++)
                    {
                        MasterPoles[deviceKey].Add(i, new SettingsPlan(MasterBehaviorSettingsBase));
                    }
                }
            }

            /// <summary>
            /// Overwrites every pole of each default payload with the device's standard baseline.
            /// It also overwrites every pole of each master payload with pole 0's plan, which at
            /// this point holds only zeroed tracking masks. It has to run after the settings are
            /// read and before OverlayBehaviors, because the overlays compose on top of these
            /// payloads.
            /// </summary>
            public void ApplyBaseline ()
            {
                foreach (var zoneDevice in Devices)
                {
                    var deviceKey = zoneDevice.Key;
                    var device = zoneDevice.Value;
                    device.DefaultSettingsPayload = CompositeSettingsForAllPoles(device.DefaultSettingsPayload, Standard[deviceKey]);
                    device.MasterSettingsPayload = CompositeSettingsForAllPoles(device.MasterSettingsPayload, MasterPoles[deviceKey][0]);
                }
            }

            /// <summary>
            /// Uses each group's list index as its channel number, so the group at index 2
            /// broadcasts on channel 2, which is tracking bit 4. Devices named in a group but
            /// missing from Devices are passed over, such as those Save filtered out.
            /// </summary>
            public void OverlayBehaviors(List<BehaviorGroup> behaviorGroups, ZoneDevice[] devicesPresentInZone)
            {
                for (var i = 0; i < behaviorGroups.Count; i++)
                {
                    var bh = behaviorGroups[i];
                    foreach (var devicePole in bh.Poles)
                    {
                        var deviceKey = devicePole.Key;
                        var poleIndices = devicePole.Value;

                        ZoneDevice device = null;
                        if (Devices.ContainsKey(deviceKey))
                        {
                            device = Devices[deviceKey];
                        }

                        if (device != null)
                        {
                            // A device listed in the group's DeletedDevices gets its switch and
                            // behavior settings with tracking left out of the master plan and
                            // written as zero in the default payload.
                            var isChannelDeleted = false;
                            if (bh.DeletedDevices != null && bh.DeletedDevices.Count > 0)
                            {
                                isChannelDeleted = bh.DeletedDevices.Any(item => item.Key == device.DeviceId.ToString());
                            }

                            // Scene selectors don't get a plain switch overlay.
                            // OverlayWallPodSwitch changes only the poles whose LED mode value
                            // reads 2, plus the last pole of an SDX selector.
                            if ((!device.IsSceneSelector))
                            {
                                OverlaySwitch(device, poleIndices, i, isChannelDeleted);
                            }
                            else
                            {
                                OverlayWallPodSwitch(device, poleIndices, i);
                            }

                            //handle the case for the current version of NIO-BT where master mode must always be set
                            if (i + 1 == behaviorGroups.Count)
                            {
                                // WallPods channel numbers are 1-based, hence the minus one. With
                                // 2 groups, an active line with ChannelNumber 4 becomes channel
                                // index 3, and the overlay below marks it Unused with tracking
                                // disabled.
                                if (device.IsGraphicWallpod)
                                {
                                    var gfxWallPodLines =
                                        device.GfxWallPodFileInfo.WallPods.Where(
                                            item => item.ChannelNumber > behaviorGroups.Count && item.WallPodType != GfxWallPodType.Unused)
                                            .Select(item => item.ChannelNumber - 1);

                                    // Copying into a list makes the Where query run fully before
                                    // OverlaySwitch replaces entries in WallPods, the collection
                                    // that query reads.
                                    foreach (var gfxWallPodLine in new List<int>(gfxWallPodLines))
                                    {
                                        OverlaySwitch(device, new List<int>(), gfxWallPodLine, true);
                                    }
                                }
                            }

                            foreach (var behavior in bh.Behaviors)
                            {
                                var behaviorType = behavior.Key;
                                var behaviorValues = behavior.Value;

                                // Only when daylight harvesting is enabled does this look for the
                                // broadcasting device in devicesPresentInZone. It reports whether
                                // that device is dimmable, so a device excluded from Devices can
                                // still set the flag.
                                var isDimmablePhotocell = false;
                                if (behaviorValues.isDaylightEnabled)
                                {
                                    isDimmablePhotocell = devicesPresentInZone.FirstOrDefault(p => p.DeviceId.ToString() == behaviorValues.BroadcastId && p.IsDimmable) != null;
                                }

                                // Every behavior in the group is applied to the same poles on the
                                // same channel. For each setting that several behaviors share, the
                                // last behavior applied sets its value in the plan.
                                OverlayBehavior(device, poleIndices, behaviorType, behaviorValues, i, isChannelDeleted, isDimmablePhotocell);
                            }
                        }

                    }
                }
            }

            /// <summary>
            /// Builds the switch plan. For a graphic wall pod, it also rewrites the line whose
            /// ChannelNumber is channelNumber + 1: as Relay, or as Unused when no poles are given.
            /// With an empty pole list, neither payload composite changes any value; only the wall
            /// pod line changes.
            /// </summary>
            void OverlaySwitch(ZoneDevice device, List<int> poleIndices, int channelNumber, bool isTrackingDisabled = false)
            {
                var switchSettings = GetSwitchSettings(channelNumber, isTrackingDisabled);
                if (device.IsGraphicWallpod)
                {
                    var gfxWallPodLine = device.GfxWallPodFileInfo.WallPods.FirstOrDefault(item => item.ChannelNumber == channelNumber + 1);
                    if (gfxWallPodLine != null)
                    {
                        GfxWallPodType wallPodType = GfxWallPodType.Relay;
                        if (poleIndices.Count == 0)
                        {
                            wallPodType = GfxWallPodType.Unused;
                        }
                        // Replaces the line at its own WallPodIndex and keeps its label and format
                        // version.
                        device.GfxWallPodFileInfo.WallPods[gfxWallPodLine.WallPodIndex] = GfxWallPodLine.FromValues(device.HasUtsApiVersion, gfxWallPodLine.FormatVersion, gfxWallPodLine.WallPodIndex, wallPodType, gfxWallPodLine.GetLabel(), 0);
                    }
                }
                // Master comes first because it also merges the switch values into the per-pole
                // plans in MasterPoles. Later groups build on those plans.
                device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId.ToString(), device.MasterSettingsPayload, switchSettings, poleIndices, false);
                device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, switchSettings, poleIndices);
            }

            /// <summary>
            /// Apply the calculated settings for the given behaviors type to one or more poles of a device
            /// </summary>
            void OverlayBehavior(ZoneDevice device, List<int> poleIndices, BehaviorType behaviorType, BehaviorValues behaviorValues, int channelNumber, bool isDisableTracking, bool isDimmablePhotocell)
            {
                // Besides returning a plan, a dimming behavior on a graphic wall pod also rewrites
                // that device's wall pod line.
                var behaviorSettings = GetBehaviorSettings(behaviorType, behaviorValues, device, channelNumber, isDisableTracking, isDimmablePhotocell);
                device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId.ToString(), device.MasterSettingsPayload, behaviorSettings, poleIndices, isDisableTracking);
                device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, behaviorSettings, poleIndices);
            }

            static SettingsPlan GetSwitchSettings(int channelNumber, bool isTrackingDisabled = false)
            {
                // Override is set to 2 and Override_CH to the channel. In the master plan, the
                // tracking override below is ORed in as bit 2^channel rather than stored as the
                // channel number.
                var switchSettings = new SettingsPlan
                {
                    {SettingType.Override, 2},
                    {SettingType.Override_CH, channelNumber}
                };
                if (!isTrackingDisabled)
                {
                    switchSettings[SettingType.MediaMaskTrackingOverride] = channelNumber;
                }
                return switchSettings;
            }

            /// <summary>
            /// Walks the values of the default payload once for each listed pole. Pole numbers in
            /// the payload are 1-based and poleIndices are 0-based, hence the + 1 below. Example:
            /// pole index 0 with an LedSdxMode value on pole 1 that reads 2 gets the switch overlay
            /// on channelNumber.
            /// </summary>
            void OverlayWallPodSwitch (ZoneDevice device, List<int> poleIndices, int channelNumber)
            {
                // Snapshot taken once. The composites below replace the device's payloads, but the
                // loop keeps reading this original list.
                var originalValues = device.DefaultSettingsPayload.GetValues();

                for (var j = 0; j < originalValues.Count; j++)
                {
                    var originalValue = originalValues[j];
                    foreach (var poleNumber in poleIndices)
                    {
                        // On an SDX scene selector, the last pole (PoleCount - 1) is driven by its
                        // OnOccupied or Override values instead of an LED mode.
                        if (device.IsSceneSelectorSdx && poleNumber == device.PoleCount - 1)
                        {
                            if (originalValue.Type == SettingType.OnOccupied || originalValue.Type == SettingType.Override)
                            {
                                // This can run once for every OnOccupied or Override value in the
                                // payload. Each repeat writes the same values again, and ORing the
                                // same tracking bit leaves the mask as it was.
                                OverlaySwitch(device, new List<int> {poleNumber}, channelNumber);
                                // Skips the LED mode check for this value and pole.
                                continue;
                            }
                        }
                        if (originalValue.Type == SettingType.LedSdxMode || originalValue.Type == SettingType.LedSdx2Mode)
                        {
                            // Only poles whose LED mode already reads 2 get switch settings, and
                            // tracking is always kept here.
                            if (originalValue.PoleNumber == poleNumber + 1 && originalValue.GetValueInt32() == 2)
                            {
                                var switchSettings = GetSwitchSettings(channelNumber);
                                var poleList = new List<int> { poleNumber };

                                device.MasterSettingsPayload = CompositeMasterSettings(device.DeviceId.ToString(), device.MasterSettingsPayload, switchSettings, poleList, false);
                                device.DefaultSettingsPayload = CompositeSettings(device.DefaultSettingsPayload, switchSettings, poleNumber);
                            }
                        }
                    }
                }
            }

            #region Building up the master settings plan

            /// <summary>
            /// ORs bit 2^channelNumber into the plan's value for this type, starting from 0 if the
            /// type is absent. Example: an existing value of 1 (channel 0) with channelNumber 2
            /// gives 1 | 4 = 5.
            /// </summary>
            static void AddTrackingChannel(SettingsPlan poleValues, SettingType type, int channelNumber)
            {
                if (!poleValues.ContainsKey(type))
                {
                    poleValues[type] = 0;
                }
                poleValues[type] = ((int)Math.Pow(2, channelNumber)) | poleValues[type];
            }

            #endregion

            #region Building up the settings plan

            /// <summary>
            /// Apply settings to the specified settings namespace (usually "Default"), applying to all poles
            /// </summary>
            /// <param name="originalPayload"></param>
            /// <param name="newValues"></param>
            /// <returns></returns>
            static SettingsPayload CompositeSettingsForAllPoles(SettingsPayload originalPayload, SettingsPlan newValues)
            {
                // With allPoles true, the || in the main overload short-circuits, so the null pole
                // list is never read.
                return CompositeSettings(originalPayload, newValues, null, true);
            }

            /// <summary>
            /// Apply settings to one or more poles, overwriting any pre-existing key/value combinations
            /// </summary>
            /// <param name="originalPayload">The original default settings namespace</param>
            /// <param name="newValues">The new values to apply</param>
            /// <param name="poleIndex">The 0-based index of the pole to change</param>
            /// <returns>The resulting Default Settings Namespace</returns>
            static SettingsPayload CompositeSettings(SettingsPayload originalPayload, SettingsPlan newValues, int poleIndex)
            {
                // Wraps the single index so the list-based overload can be reused.
                var poleIndices = new List<int>() { poleIndex };
                return CompositeSettings(originalPayload, newValues, poleIndices, false);
            }

            static SettingsPayload CompositeSettings(SettingsPayload originalPayload, SettingsPlan newValues, List<int> poleIndices)
            {
                return CompositeSettings(originalPayload, newValues, poleIndices, false);
            }

            /// <summary>
            /// Copies the payload's values and replaces each one whose type is in the plan and
            /// whose 1-based PoleNumber, minus one, is in poleIndices. The replacement keeps the
            /// value's encoding and pole. Plan entries with no matching value in the payload are
            /// dropped, never added. Example: poleIndices {0} with Mode values on poles 1 and 2
            /// replaces only pole 1's value.
            /// </summary>
            static SettingsPayload CompositeSettings(SettingsPayload originalPayload, SettingsPlan newValues, List<int> poleIndices, bool allPoles)
            {
                var newSettingsValues = originalPayload.GetValues();

                for (var i = 0; i < newSettingsValues.Count; i++)
                {
                    var sv = newSettingsValues[i];
                    if ((allPoles || poleIndices.Contains(sv.PoleNumber - 1)) && newValues.ContainsKey(sv.Type))
                    {
                        newSettingsValues[i] = ReplicateWithNewValue(sv, newValues[sv.Type]);
                    }
                }

                // Rebuilds the payload with the original namespace and format key, so only the
                // values differ.
                return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, newSettingsValues);
            }

            /// <summary>
            /// Builds a settings plan for the master settings namespace tied to a given device and master pole number, given a plan
            /// </summary>
            /// <param name="deviceId">The ID of the device to overlay</param>
            /// <param name="payload"></param>
            /// <param name="newValues">The behavior configuration</param>
            /// <param name="poleIndices"></param>
            /// <param name="isDisableTracking"></param>
            /// <returns></returns>
            SettingsPayload CompositeMasterSettings(string deviceId, SettingsPayload payload, SettingsPlan newValues, List<int> poleIndices, bool isDisableTracking)
            {
                // For each pole, merges newValues into that pole's plan kept in MasterPoles, then
                // writes the whole accumulated plan onto that pole of the payload. Values from
                // earlier groups stay in place when later groups overlay the same pole. Each index
                // in poleIndices must exist in the device's MasterPoles plans.
                var masterSettingsPlan = MasterPoles[deviceId];
                foreach (var poleIndex in poleIndices)
                {
                    var settingsPlan = masterSettingsPlan[poleIndex];

                    foreach (var kvp in newValues)
                    {
                        var settingType = kvp.Key;
                        var channel = kvp.Value;

                        switch (settingType)
                        {
                            //tracking for master mode should be added as OR and not overwrite existing values
                            case SettingType.MediaMaskTracking:
                            // When tracking is disabled, the tracking entries are skipped, so bits
                            // set by earlier groups remain. Otherwise they are ORed in: group 0 on
                            // channel 0 and group 1 on channel 1 leave MediaMaskTracking at 1 | 2
                            // = 3.
                            case SettingType.MediaMaskTrackingLUX:
                            case SettingType.MediaMaskTrackingOverride:
                                if (isDisableTracking)
                                {
                                    continue;
                                }
                                AddTrackingChannel(settingsPlan, settingType, channel);

                                continue;
                        }
                        // Settings other than tracking are overwritten, so the last group to touch
                        // a pole decides them.
                        settingsPlan[settingType] = channel;
                    }

                    ///We have to build on the composite settings for the pole because we apply each settings namespace one pole at a time.
                    payload = CompositeSettings(payload, settingsPlan, poleIndex);
                }
                // The payload is reassigned pole by pole inside the loop, so each pole's composite
                // builds on the previous one. An empty pole list returns the input unchanged.
                return payload;
            }

            static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
            {
                // Creates a new value that keeps the original's encoding and pole number and
                // carries the new integer.
                return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
            }

            /// <summary>
            /// Builds one behavior's plan on the given channel. Each type reads different slots of
            /// behaviorValues.Values: OnBy, OccupancyVacancy and Microphonics read [0], and
            /// DimmingAdjustments reads [1]. A type with no case gets an empty plan, apart from the
            /// tracking zeros added at the end.
            /// </summary>
            static SettingsPlan GetBehaviorSettings(BehaviorType type, BehaviorValues behaviorValues, ZoneDevice device, int channelNumber, bool isDisableTracking, bool isDimmablePhotocell)
            {
                var behaviorSettingsPlan = new SettingsPlan();

                var newBehaviorValues = behaviorValues.Values;
                switch (type)
                {
                    case BehaviorType.DaylightHarvesting:

                        // The device whose ID equals BroadcastId is treated as the daylight
                        // source. Other devices with an output and no photocell are set up to
                        // follow it.
                        string receptacle = behaviorValues.BroadcastId;
                        if (behaviorValues.isDaylightEnabled)
                        {
                            // The steps inside run only when both the capabilities payload and the
                            // default payload exist. Without them, the plan holds only this value.
                            behaviorSettingsPlan[SettingType.DH_forward_OR_standby] = 4;

                            if (device.CapabilitiesPayload != null && device.DefaultSettingsPayload != null)
                            {
                                // The source device broadcasts on channelNumber with a trim of 50.
                                // If it is also a dimmable photocell device,
                                // occupancy-from-daylight is turned on and the time clock fade
                                // level is set to 100.
                                if (device.DeviceId.ToString() == receptacle)
                                {
                                    behaviorSettingsPlan[SettingType.DH_channel_override_subarea_zero] = 2; //2 = Subarea 0
                                    behaviorSettingsPlan[SettingType.DH_broadcast_position] = channelNumber;
                                    behaviorSettingsPlan[SettingType.DH_trim] = 50;

                                    if (device.HasPhotocell && device.IsDimmable)
                                    {
                                        // Turn on daylight harvest occopancy
                                        behaviorSettingsPlan[SettingType.Enable_DH_AS_OCC] = 1;
                                        // Turn off On when occupied: break the 1-to-1 relationship with the physical sensor
                                        behaviorSettingsPlan.Add(SettingType.OnOccupied, 1);

                                        //Set Timer dimming to 100% "Full Load"
                                        behaviorSettingsPlan[SettingType.TimeClockFadeLevel] = 100;
                                    }
                                }
                                else if (device.HasOutput && device.HasPhotocell == false)
                                {
                                    // Followers get LUX tracking on the channel, which becomes an
                                    // ORed bit in the master plan. Enable_DH_AS_OCC is set to 3
                                    // only when the source device is a dimmable photocell.
                                    behaviorSettingsPlan[SettingType.DH_apply_to_broadcast_position] = 2; //2 = Daylight harvest only
                                    behaviorSettingsPlan[SettingType.MediaMaskTrackingLUX] = channelNumber;

                                    if (isDimmablePhotocell)
                                    {
                                        // Fixture only applies DH, doesn't turn on/off with OCC app
                                        behaviorSettingsPlan[SettingType.Enable_DH_AS_OCC] = 3;
                                    }
                                }
                                else
                                {
                                    //Do nothing for: non-Photocell Wallpods or non-Output Wallpods
                                }
                            }
                        }
                        else
                        {
                            // With daylight harvesting off, the source device is set to subarea
                            // value 1, and followers are set to apply-to-broadcast value 1.
                            if (device.DeviceId.ToString() == receptacle)
                            {
                                behaviorSettingsPlan[SettingType.DH_channel_override_subarea_zero] = 1; //1 = subarea 1
                            }
                            else if (device.HasOutput && device.HasPhotocell == false)
                            {
                                // Fixture will turn on with OCC app
                                behaviorSettingsPlan[SettingType.DH_apply_to_broadcast_position] = 1;
                            }
                            else
                            {
                                //Do nothing for: non-Photocell Wallpods or non-Output Wallpods
                            }
                        }
                        break;

                    case BehaviorType.OnBy:

                        // Mode becomes 2 only when Values[0] is 1 and the device has no photocell.
                        // Every other case sets Mode 1 together with the on/off timer mode.
                        if (newBehaviorValues[0] == 1 && device.HasPhotocell == false)
                        {
                            //Fixture behavor will always be Standard when no Photocell is present
                            behaviorSettingsPlan[SettingType.Mode] = 2; //2 = Standard (fixture determines on/off)
                        }
                        else
                        {
                            behaviorSettingsPlan[SettingType.Mode] = 1; //1 = on/off (per occupancy app)
                            behaviorSettingsPlan[SettingType.OnOffTimerMode] = 1;
                        }

                        // Every device also gets MediaMaskTracking on the channel, and devices
                        // with an occupancy sensor also get sensor mode 2 and the channel.
                        behaviorSettingsPlan[SettingType.MediaMaskTracking] = channelNumber; //Broadcast Channel Assignment

                        //Slave Send Example per Pole
                        if (device.HasOccupancySensor)
                        {
                            behaviorSettingsPlan[SettingType.OccupancySensorEnable] = 2;
                            behaviorSettingsPlan[SettingType.OccupancyChannelNumber] = channelNumber; //Broadcast Channel Assignment
                        }
                        break;
                    case BehaviorType.OccupancyVacancy:
                        //Generate the namespace contents for OCC/VAC behavior configuration in device

                        behaviorSettingsPlan[SettingType.VirtualPCPlusMaster] = 1; //Enable behavioral pole control
                        // Values[0] is passed straight through as AutoPowerAllPercent.
                        behaviorSettingsPlan[SettingType.AutoPowerAllPercent] = newBehaviorValues[0];

                        behaviorSettingsPlan[SettingType.OccupancySensorEnable] = 2; //Mode: Independent
                        behaviorSettingsPlan[SettingType.OccupancyChannelNumber] = channelNumber; //Broadcast Channel Assignment  (slave)
                        behaviorSettingsPlan[SettingType.MediaMaskTracking] = channelNumber; //Slave Send Example per Pole (master)

                        break;
                    case BehaviorType.DimmingAdjustments:
                        behaviorSettingsPlan[SettingType.TimeClockMode] = 3;
                        behaviorSettingsPlan[SettingType.VirtualPCPlusMaster] = 1;
                        // Reads Values[1], whereas Save reads Values[0] of the same behavior as
                        // the dim adjustment level.
                        behaviorSettingsPlan[SettingType.MaxOutput] = newBehaviorValues[1];
                        behaviorSettingsPlan[SettingType.OccupancySensorEnable] = 2;
                        behaviorSettingsPlan[SettingType.OccupancyChannelNumber] = channelNumber;
                        behaviorSettingsPlan[SettingType.MediaMaskTracking] = channelNumber;
                        if (device.IsGraphicWallpod)
                        {
                            var gfxWallPodLine =
                                device.GfxWallPodFileInfo.WallPods.FirstOrDefault(
                                    item => item.ChannelNumber == channelNumber + 1);
                            if (gfxWallPodLine != null)
                            {
                                // Rewrites the graphic wall pod line for this channel as a
                                // DimmingPanel while the plan is being built, so the change to the
                                // device happens even before any payload composite.
                                device.GfxWallPodFileInfo.WallPods[gfxWallPodLine.WallPodIndex] =
                                    GfxWallPodLine.FromValues(device.HasUtsApiVersion, gfxWallPodLine.FormatVersion, gfxWallPodLine.WallPodIndex,
                                        GfxWallPodType.DimmingPanel,
                                        gfxWallPodLine.GetLabel(), 0);
                            }

                        }
                        break;
                    case BehaviorType.Microphonics:
                        //Namespace contents for Microphonics
                        behaviorSettingsPlan[SettingType.VirtualPCPlusMaster] = 1; //Enable behavioral pole control
                        behaviorSettingsPlan[SettingType.Microphonics] = newBehaviorValues[0]; //Amount

                        behaviorSettingsPlan[SettingType.OccupancySensorEnable] = 2;
                        behaviorSettingsPlan[SettingType.OccupancyChannelNumber] = channelNumber; //Broadcast Channel Assignment
                        behaviorSettingsPlan[SettingType.MediaMaskTracking] = channelNumber; //Broadcast Position

                        break;
                }
                if (isDisableTracking)
                {
                    // These zeros reach the default payload. CompositeMasterSettings skips
                    // tracking types whenever tracking is disabled, so the master plans keep their
                    // bits.
                    behaviorSettingsPlan[SettingType.MediaMaskTrackingOverride] = 0;
                    behaviorSettingsPlan[SettingType.MediaMaskTracking] = 0;
                    behaviorSettingsPlan[SettingType.MediaMaskTrackingLUX] = 0;
                }
                return behaviorSettingsPlan;
            }

            #endregion

            #region Specific Behavior Settings

            private static SettingsPlan StandardBehaviorSettingsBase
            {
                get
                {
                    // Built fresh on each read, so callers never share one instance. ApplyBaseline
                    // writes it over every pole of the default namespace before any behavior is
                    // laid on.
                    var standardBehaviorSettingsBase = new SettingsPlan();
                    standardBehaviorSettingsBase.Add(SettingType.RelayMode, 1);
                    standardBehaviorSettingsBase.Add(SettingType.PIR_Timer_Refresh, 1);
                    standardBehaviorSettingsBase.Add(SettingType.OnOffPolicy, 1);
                    standardBehaviorSettingsBase.Add(SettingType.PIR_ignore_after_off, 0);
                    standardBehaviorSettingsBase.Add(SettingType.PIR_Standby_Percent, 0);
                    standardBehaviorSettingsBase.Add(SettingType.PIR_standby_timer, 0);
                    standardBehaviorSettingsBase.Add(SettingType.Policy, 0);
                    standardBehaviorSettingsBase.Add(SettingType.Mode, 1);
                    standardBehaviorSettingsBase.Add(SettingType.RelayOnOffMode, 1);
                    standardBehaviorSettingsBase.Add(SettingType.Override, 1);
                    standardBehaviorSettingsBase.Add(SettingType.OccupancySensorEnable, 1);
                    standardBehaviorSettingsBase.Add(SettingType.DH_channel_override_subarea_zero, 1);
                    return standardBehaviorSettingsBase;
                }
            }

            private static SettingsPlan MasterBehaviorSettingsBase
            {
                get
                {
                    // The three tracking masks start at 0, so ORing across behavior groups starts
                    // empty in each save.
                    var masterBehaviorSettingsBase = new SettingsPlan();
                    masterBehaviorSettingsBase.Add(SettingType.MediaMaskTrackingOverride, 0);
                    masterBehaviorSettingsBase.Add(SettingType.MediaMaskTracking, 0);
                    masterBehaviorSettingsBase.Add(SettingType.MediaMaskTrackingLUX, 0);
                    return masterBehaviorSettingsBase;
                }
            }

            #endregion
        }

        private void NotifyProgressDiscoveryFailed(Guid accessPointId)
        {
            var failedDevices = new List<string>();
            var successfulDevices = new List<string>();

            // One of one gives a completed report at 100 percent, with discoveryFailed set and
            // both device lists empty.
            NotifyProgress(accessPointId, 1, 1, failedDevices, successfulDevices, true);
        }
        void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices)
        {
            NotifyProgress(accessPointId, currentProgress, totalProgressPossible, failedDevices, new List<string>(), false);
        }
        void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
        {
            // A total of zero or less fails this precondition and throws. In Save, that exception
            // is caught and reported as a discovery failure.
            totalProgressPossible.Requires(nameof(totalProgressPossible)).IsGreaterThan(0);

            var complete = currentProgress == totalProgressPossible;
            // Integer division rounds down: 7 of 12 gives 58. complete is true only when the
            // counts are exactly equal.
            var progressPercent = currentProgress*100/totalProgressPossible;
            App.Respond("behaviors:progressSaving", new {accessPointId, saveComplete = complete, saveProgress = progressPercent, discoveryFailed, failedDevices, successfulDevices});
        }
        
        /// <summary>
        /// Iterates over all devices and performs a restore to factory settings
        /// </summary>
        /// <param name="zoneDevices"></param>
        /// <param name="accessPointId"></param>
        /// <returns></returns>
        private async Task<List<string>> RestoreFactoryDefaultsAsync(Dictionary<string, ZoneDevice> zoneDevices, Guid accessPointId)
        {
            // Uses the last client App handed out rather than fetching one by accessPointId, so
            // this relies on an earlier client request.
            var accessPointClient = App.LastUsedClient;
            var failedDevices = new List<string>();

            foreach (var zoneDevice in zoneDevices)
            {
                var deviceId = zoneDevice.Key;
                try
                {
                    var device = zoneDevice.Value;
                    // Null entries and scene selectors are not restored, but they still count one
                    // progress step.
                    if (device != null && !device.IsSceneSelector)
                    {
                        await accessPointClient.RestoreFactorySettingsAsync(accessPointClient.GetDeviceId(deviceId)).ConfigureAwait(false);
                    }
                }
                catch (NoPacketResponseReceivedException)
                {
                    // A device that gives no response is recorded and the loop moves on. Other
                    // exceptions leave the method.
                    failedDevices.Add(deviceId);
                }
                //notify that a device devices done processing. 
                CurrentProgress += 1;

                NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices);
            }
            return failedDevices;
        }

        private async Task ReadSettingsAsync (Dictionary<string, ZoneDevice> zoneDevices, Guid accessPointId)
        {
            foreach (var device in zoneDevices.Values)
            {
                // Reads each device in turn. Its result is discarded, and accessPointId is not
                // used.
                await ReadDeviceSettingsAsync(device).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Verification pass. Devices that already failed are skipped but still count one step. The
        /// result is false if any read fails.
        /// </summary>
        private async Task<bool> ReadSettingsAsync(Guid accessPointId, Dictionary<string, ZoneDevice> zoneDevices, List<string> failedDevices, List<string> successfulDevices)
        {
            bool success = true;

            foreach (var zoneDevice in zoneDevices)
            {
                var deviceId = zoneDevice.Key;
                CurrentProgress += 1;
                // Stays silent on the step that reaches the total, leaving the completed report to
                // the caller.
                if (CurrentProgress != TotalPossibleProgress)
                {
                    NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);
                }
                if (!failedDevices.Contains(deviceId))
                {
                    // & does not short-circuit, so every remaining device is still read after a
                    // failure.
                    success = success & await ReadDeviceSettingsAsync(zoneDevice.Value).ConfigureAwait(false);
                }
            }
            return success;
        }

        //Read behavior information
        private async Task<List<string>> ReadSettingsAsync(Dictionary<string, ZoneDevice> zoneDevices, List<string> failedDevices, Guid accessPointId)
        {
            // First read pass. Devices whose read fails are appended to failedDevices, and
            // progress is reported only for devices actually read.
            foreach (var zoneDevice in zoneDevices)
            {
                var deviceId = zoneDevice.Key;
                var device = zoneDevice.Value;
                CurrentProgress += 1;
                if (failedDevices.Contains(deviceId) == false)
                {
                    if (await ReadDeviceSettingsAsync(device).ConfigureAwait(false) == false)
                    {
                        failedDevices.Add(deviceId);
                    }
                    NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress,failedDevices);
                }
            }
            return failedDevices;
        }

        private async Task<bool> ReadDeviceSettingsAsync(ZoneDevice device)
        {
            // Reads default, master, and model/date-code payloads in that order. If a later read
            // gets no response, the payloads already read stay on the device and the result is
            // false.
            var accessPointClient = App.LastUsedClient;
            var deviceId = device.DeviceId.ToString();
            try
            {
                device.DefaultSettingsPayload =
                        await accessPointClient.ReadDefaultSettingsAsync(accessPointClient.GetDeviceId(deviceId)).ConfigureAwait(false);
                device.MasterSettingsPayload =
                        await accessPointClient.ReadMasterSettingsAsync(accessPointClient.GetDeviceId(deviceId)).ConfigureAwait(false);
                device.ModelNameAndDateCodePayload = await
                        accessPointClient.ReadModelNameAndDateCodeAsync(accessPointClient.GetDeviceId(deviceId)).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
            return true;
        }

        private async Task<List<string>> WriteGFXDevice(ZoneDevice device, List<string> failedDevices)
        {
            var accessPointClient = App.LastUsedClient;
            try
            {
                // A false return and a missing response are both recorded as failures. The same
                // list instance is returned, so callers that ignore the result still see the
                // change.
                if (await accessPointClient.WriteGFXWallpodSettingsAsync(device.DeviceId, device.GfxWallPodFileInfo).ConfigureAwait(false) == false)
                {
                    failedDevices.Add(device.DeviceId.ToString());
                }
            }
            catch (NoPacketResponseReceivedException)
            {
                failedDevices.Add(device.DeviceId.ToString());
            }
            return failedDevices;
        }

        //Write settings information into devices
        private async Task<List<string>> WriteSettingsAsync(Dictionary<string, ZoneDevice> zoneDevices, List<string> failedDevices, Guid accessPointId)
        {
            // For each device not yet failed, it writes master settings, but only when that
            // payload exists and holds values. It then writes default settings and, for graphic
            // wall pods, the wall pod file. Progress goes up for every device, but is reported
            // only for devices it tries.
            var accessPointClient = App.LastUsedClient;
            foreach (var zoneDevice in zoneDevices)
            {
                var deviceId = zoneDevice.Key;
                var device = zoneDevice.Value;
                CurrentProgress += 1;
                if (failedDevices.Contains(deviceId) == false)
                {
                    try
                    {
                        if (device.MasterSettingsPayload != null)
                        {
                            var values = device.MasterSettingsPayload.GetValues();
                            if (values.Count > 0)
                            {
                                await accessPointClient.WriteMasterSettingsAsync((accessPointClient.GetDeviceId(deviceId)), device.MasterSettingsPayload).ConfigureAwait(false);
                            }

                        }
                        await accessPointClient.WriteDefaultSettingsAsync((accessPointClient.GetDeviceId(deviceId)), device.DefaultSettingsPayload, true).ConfigureAwait(false);
                        if (device.IsGraphicWallpod)
                        {
                            // Adds any wall pod file failure straight into failedDevices. The
                            // returned list is that same instance.
                            await WriteGFXDevice(device, failedDevices);
                        }
                    }
                    catch (NoPacketResponseReceivedException)
                    {
                        failedDevices.Add(deviceId);
                    }
                    NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices);
                }

            }
            return failedDevices;
        }

        /// <summary>
        /// Set pole enablement flag to true or false based on the passed wall pod mode value
        /// </summary>
        /// <param name="isEnable"></param>
        /// <returns></returns>
        private static SettingsPlan GetWallPodModeSettings(bool isEnable)
        {
            var wallPodModeSetting = new SettingsPlan();
            // Maps the flag to 2 when enabled and to 5 otherwise.
            wallPodModeSetting[SettingType.PoleAware_Master_Ctrl] = isEnable ? 2 : 5;
            return wallPodModeSetting;
        }

        private static bool WallPodModeSettings(ref ZoneDevice device, SettingsPayload payload, SettingsPlan newValues,
            List<int> PolePair)
        {
            // Works on a copy of the given payload's values. The rebuilt payload is always stored
            // as the device's default payload, even when nothing changed.
            var originalValues = payload.GetValues();

            var isUpdated = false;
            for (var j = 0; j < originalValues.Count; j++)
            {
                var originalValue = originalValues[j];
                if (PolePair.Count > 0)
                {
                    foreach (var poleNumber in PolePair)
                    {
                        // The last pole of an SDX scene selector is never changed here.
                        if (device.IsSceneSelectorSdx && poleNumber == device.PoleCount - 1)
                        {
                            continue;
                        }
                        if (originalValue.Type == SettingType.LedSdxMode || originalValue.Type == SettingType.LedSdx2Mode)
                        {
                            // Only LED mode values on a listed pole (1-based PoleNumber equal to
                            // index + 1) that don't already read 2 are replaced using newValues.
                            // Each replacement marks the result as updated.
                            if (originalValue.PoleNumber == poleNumber + 1 && originalValue.GetValueInt32() != 2)
                            {
                                originalValues[j] = ReplicateWithNewValue(originalValue, newValues[originalValue.Type]);
                                isUpdated = true;
                            }
                        }
                    }
                }
            }
            device.DefaultSettingsPayload = SettingsPayload.FromValues(payload.Namespace, payload.SettingFormatKey,
                originalValues);
            return isUpdated;
        }

        /// <summary>
        /// Update device with enablement flag.
        /// </summary>
        /// <param name="devicesPresent"></param>
        /// <param name="behaviorGroups"></param>
        /// <param name="failedDevices"></param>
        /// <param name="accessPointId"></param>
        /// <returns></returns>
        public async Task<List<string>> WriteWallPodMode(ZoneDevice[] devicesPresent, List<BehaviorGroup> behaviorGroups, List<string> failedDevices, Guid accessPointId)
        {
            // Collects the scene selectors and devices flagged IsNio1S whose LED modes changed,
            // keyed by device ID so each is written once. It raises the progress total by that
            // count and writes them with WriteSettingsAsync.
            var settingGroup = new Dictionary<string, ZoneDevice>();
            foreach (var behaviorGroup in behaviorGroups)
            {
                //For Switch, WallMode is set to false always.
                var wallPodModeSetting = GetWallPodModeSettings(false);
                // The plan is reset to disabled at the start of each group. Once a device with a
                // non-empty pole list switches it to enabled, later devices in the same group also
                // get enabled.
                foreach (var devicePole in behaviorGroup.Poles)
                {
                    var deviceKey = devicePole.Key;
                    var pole = devicePole.Value;
                    if (pole.Count > 0)
                    {
                        //if pole list is not empty then it should be wallpod.
                        wallPodModeSetting = GetWallPodModeSettings(true);
                    }

                    // Devices are found in the full discovered array, so this pass can reach
                    // devices that Save left out of zoneDevices.
                    var device = devicesPresent.FirstOrDefault(x => x.DeviceId.ToString() == deviceKey);
                    if (device != null && (device.IsSceneSelector || device.IsNio1S))
                    {
                        if (WallPodModeSettings(ref device, device.DefaultSettingsPayload,
                            wallPodModeSetting, pole))
                        {
                            if (!settingGroup.ContainsKey(device.DeviceId.ToString()))
                            {
                                settingGroup.Add(device.DeviceId.ToString(), device);
                            }
                        }
                    }

                }
            }

            // Widens the total before writing, so each extra write adds its own step.
            TotalPossibleProgress += settingGroup.Count;
            failedDevices = await WriteSettingsAsync(settingGroup, failedDevices, accessPointId).ConfigureAwait(false);

            return failedDevices;
        }

        public static int GetPreviousDimmingValue(Dictionary<string, ZoneDevice> zoneDevices)
        {
            // Returns the TimeClockFadeLevel of the last dimmable device in enumeration order, or
            // 0 when there are none. Save calls this before pass 1, so it reads the payloads that
            // came with discovery.
            var timeClockPreviousFadeLevel = 0;

            foreach (var zoneDevice in zoneDevices)
            {
                var device = zoneDevice.Value;
                if (device.IsDimmable)
                {
                    timeClockPreviousFadeLevel =
                        device.DefaultSettingsPayload.GetValues().Find(v => v.Type == SettingType.TimeClockFadeLevel).
                            GetValueInt32();
                }
            }

            return timeClockPreviousFadeLevel;
        }

        public void ApplydimLevels(ref Dictionary<string, ZoneDevice> aDict, int dimAdjustmentValue, int prevDimLevel,
            Dictionary<string, List<int>> poles)
        {
            // Builds one dim plan and applies it to every pole of the default payload on each
            // dimmable device listed in poles.
            var settings = GetdimSettings(dimAdjustmentValue, prevDimLevel);

            foreach (var poleDevice in aDict)
            {
                var device = poleDevice.Value;
                if (poles.ContainsKey(device.DeviceId.ToString()) && device.IsDimmable == true)
                    device.DefaultSettingsPayload = DimSettings(device.DefaultSettingsPayload, settings);
            }
        }

        static SettingsPlan GetdimSettings(int dimAdjustmentValue, int prevDimLevel)
        {
            var newValues = new SettingsPlan();

            // Zero means no adjustment: time clock mode 1, with the fade level restored to
            // prevDimLevel. Any other value, for example 40, gives mode 3 with fade level 40.
            if (dimAdjustmentValue == 0)
            {
                newValues[SettingType.TimeClockMode] = 1;
                newValues[SettingType.TimeClockFadeLevel] = prevDimLevel;
            }
            else
            {
                newValues[SettingType.TimeClockMode] = 3;
                newValues[SettingType.TimeClockFadeLevel] = dimAdjustmentValue;
            }
            return newValues;
        }

        private static SettingsPayload DimSettings(SettingsPayload originalPayload,
            SettingsPlan newValues)
        {
            // Same replacement as the nested CompositeSettings with all poles, keeping each
            // value's encoding and pole.
            var newSettingsValues = originalPayload.GetValues();

            for (var i = 0; i < newSettingsValues.Count; i++)
            {
                var sv = newSettingsValues[i];
                if (newValues.ContainsKey(sv.Type))
                {
                    newSettingsValues[i] = ReplicateWithNewValue(sv, newValues[sv.Type]);
                }
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, newSettingsValues);
        }

        static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
        {
            // Same as the nested planner's helper, for the static methods of the controller.
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        #region Saving the currently specified behaviors

        /// <summary>
        /// Reads the current behavior settings from any zone devices.  Saves the current behaviors to the master and default settings of all devices.
        /// </summary>
        /// <param name="accessPointId">The ID of the Access Point for the zone</param>
        /// <param name="behaviorGroups"></param>
        /// <param name="previouslySuccessfulDevices"></param>
        /// <returns></returns>
        public async Task Save(Guid accessPointId, List<BehaviorGroup> behaviorGroups, List<string> previouslySuccessfulDevices)
        {
            // Drops devices already listed as successful, unsupported devices, and those flagged
            // IsNioBt or IsNps80, then runs the passes. Any exception during the passes is
            // reported as a discovery failure.
            App.TrackEvent($"Save changes to OnRamp Zone {accessPointId}");
            var accessPointClient = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);

            ZoneDevice[] devicesPresentInZone;
            try
            {
                //retrieve the zone devices to start
                devicesPresentInZone = await accessPointClient.GetZoneDevicesAsync(true, false).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                NotifyProgressDiscoveryFailed(accessPointId);
                return;
            }
            
            var zoneDevices = new Dictionary<string, ZoneDevice>();
            foreach (var device in devicesPresentInZone)
            {
                // On a retry, devices that succeeded before are left untouched.
                if (!(previouslySuccessfulDevices.Contains(device.DeviceId.ToString())))
                {
                    if (device.IsSupported)
                    {
                        //removing NIO-BTs for now, they will not be supported to get behaviors (except enablement).
                        if (!device.IsNioBt && !device.IsNps80)
                        {
                            zoneDevices.Add(device.DeviceId.ToString(), device);
                        }
                    }
                }
            }

            // The planner holds the same ZoneDevice objects as zoneDevices and
            // devicesPresentInZone, so payload changes show through all three.
            var deviceSettingsPlan = new DeviceSettingsPlan(zoneDevices);
            try
            {
                // Needs three passes to complete.
                // Pass 1: Read all device settings to generate subsequent write requests
                // Pass 2: Write new configuration to devices using settings from pass #1
                // Pass 3: Read new configuration of device to verify settings were applied
                TotalPossibleProgress = zoneDevices.Count * 3;

                CurrentProgress = 0;
                // Taken before pass 1, so it reflects the payloads returned by discovery.
                int prevDimmingValue = GetPreviousDimmingValue(zoneDevices);

                var failedDevices = new List<string>();

                // Pass 1: Read all device default and master settings
                failedDevices = await ReadSettingsAsync(zoneDevices, failedDevices, accessPointId).ConfigureAwait(false);

                // Wall-pod mode changes are written between the read pass and the baseline, on
                // payloads fresh from pass 1.
                failedDevices = await WriteWallPodMode(devicesPresentInZone, behaviorGroups, failedDevices, accessPointId);

                // Pass 2: Apply the saved behaviors (settings plan) to the temp settings in progress (if it just waited to write this, we would lose some config options on device)
                deviceSettingsPlan.ApplyBaseline();

                var dimAdjustmentValue = 0;

                // Dim levels are applied after the baseline and before behaviors are overlaid. A
                // dimming behavior in OverlayBehaviors can then override TimeClockMode on its
                // poles.
                foreach (var behaviorGroup in behaviorGroups)
                {
                    if (behaviorGroup.Behaviors.Values != null)
                    {
                        if (behaviorGroup.Behaviors.Values.Count > 0)
                        {
                            // The loop body doesn't use i, so each group with DimmingAdjustments
                            // applies the same levels once per behavior in the group, with the
                            // same result each time.
                            for (int i = 0; i < behaviorGroup.Behaviors.Values.Count; i++)
                            {
                                if (behaviorGroup.Behaviors.ContainsKey(BehaviorType.DimmingAdjustments))
                                {
                                    dimAdjustmentValue = behaviorGroup.Behaviors[BehaviorType.DimmingAdjustments].Values[0];
                                    ApplydimLevels(ref zoneDevices, dimAdjustmentValue, prevDimmingValue, behaviorGroup.Poles);
                                }
                            }
                        }
                    }

                }
                // Lays every group over the baseline, writing both payloads on each device.
                deviceSettingsPlan.OverlayBehaviors(behaviorGroups, devicesPresentInZone);

                // Need to write settings for wallpods in two passes. Writing them only in one pass seems to not get WallPodMode updated properly. This does the trick
                failedDevices = await WriteSettingsAsync(zoneDevices, failedDevices, accessPointId).ConfigureAwait(false);
                // Successful devices are those in zoneDevices that the read and write passes did
                // not mark as failed.
                var successfulDevices = new List<string>();
                foreach (var device in zoneDevices)
                {
                    var deviceId = device.Key;
                    if (!failedDevices.Contains(deviceId))
                    {
                        successfulDevices.Add(deviceId);
                    }
                }

                // Reported before verification, so the client sees the success and failure lists
                // even if the read-back fails.
                NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);
                //using failed devices to be able to notify read fail events about which devices actually failed
                var success = await ReadSettingsAsync(accessPointId, zoneDevices, failedDevices, successfulDevices).ConfigureAwait(false);
                if (!success)
                {
                    // If any check read fails, progress jumps to the total, so the report below
                    // shows the save as complete.
                    CurrentProgress = TotalPossibleProgress;
                }
                // Rebuilds behaviors from the discovered devices. The zoneDevices entries are
                // those same objects, so the read-back payloads are used.
                Behaviors.GetBehaviors(devicesPresentInZone);
                NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);
            }
            catch (NoPacketResponseReceivedException)
            {
                // A missing response anywhere in the passes ends the save with a discovery-failure
                // report.
                NotifyProgressDiscoveryFailed(accessPointId);
            }
            catch (Exception) 
            {
                // Any other exception is reported the same way, including the precondition failure
                // a zero total raises in NotifyProgress.
                NotifyProgressDiscoveryFailed(accessPointId);
            }
        }

        #endregion
    }
}
