/*
 * Builds a lighting "controls" view for one access point's zone and sends test commands to its
 * devices. GetControls first runs GetDeviceData, which fills two shared fields: devicesInZone
 * holds the fetched zone devices, and deviceDimmingValue holds one normalized level and state per
 * device pole. GetControls then walks the cached behavior groups, matches each group's device
 * poles to channels, and rolls their states and levels into ControlPole entries and one overall
 * Control. Levels are rounded down to multiples of 5, with anything under 5 shown as 1. TestScene
 * and TestAllScenes turn a requested change into virtual wallpod writes for each listed device
 * pole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.OnRamp.Application.BehaviorProgramming;
using ZalviRen.OnRamp.Application.Interfaces;
using Newtonsoft.Json;

namespace ZalviRen.OnRamp.Application.Controllers
{
    public class ControlsController : IController
    {
        private App App { get; set; }

        public ControlsController(App app)
        {
            this.App = app;
        }

        /// <summary>
        /// Last device list fetched by GetDeviceData, holding every zone device before filtering;
        /// it is null before the first load and after a failed load, which makes GetControls stop
        /// early.
        /// </summary>
        private ZoneDevice[] devicesInZone = null;

        /// <summary>
        /// One entry per device pole, cleared and rebuilt on each GetDeviceData call; GetControls
        /// only shows poles that have an entry here.
        /// </summary>
        private List<DimmingDeviceInfo> deviceDimmingValue = new List<DimmingDeviceInfo>();
        public async Task GetControls(Guid accessPointId)
        {
            this.App.Respond("controls:updateShowSpinner", new { showSpinner = true, id = accessPointId });
            await Task.Delay(1000);

            // DimValue starts at 1, and each pole's level is added to it, so the final average
            // includes that extra 1.
            Control controlItem = new Control { DimValue = 1 };

            // Get device information
            await GetDeviceData(accessPointId);

            if (this.devicesInZone == null)
            {
                return;
            }

            //Get Behavior
            if(Behaviors.Behaviours==null)
                Behaviors.GetBehaviors(this.devicesInZone);

            var behaviours = Behaviors.Behaviours;
            for (int groupNumber = 0; groupNumber < behaviours.Count; groupNumber++)
            {
                var groupBehaviorItem = behaviours[groupNumber];
                ControlPole controlPoleItem = new ControlPole { DimState = ControlState.On };
                List<int> dim = new List<int>();

                //Processing device poles based on behavior group
                foreach (var poleItem in groupBehaviorItem.Poles)
                {
                    var device = this.devicesInZone.FirstOrDefault(dev => dev.DeviceId.ToString() == poleItem.Key);
                    try
                    {
                        //Get supported channels list based on output, photocell, announciator
                        var channels = GetSupportedChannels(device);
                        foreach (int pole in poleItem.Value)
                        {
                            // Behavior group at index i maps to channel i + 1, and a pole is
                            // listed only if the device reports that channel.
                            if (channels.Distinct<int>().Any(channelItem => channelItem == (groupNumber + 1))) //device supports the output
                            {
                                var deviceItem = new Device();
                                controlPoleItem.ChannelNumber = groupNumber + 1;

                                //Get the latest dim value for the device
                                var poleDimmingValue = this.deviceDimmingValue.FirstOrDefault(p => p.DeviceID == device.DeviceId.ToString() && p.PoleNumber == pole + 1);
                                if (poleDimmingValue != null)
                                {
                                    deviceItem.DimState = poleDimmingValue.State;
                                    deviceItem.IsDimmable = poleDimmingValue.IsDimmable;

                                    if (poleDimmingValue.IsDimmable)
                                        dim.Add(poleDimmingValue.DimValue);

                                    deviceItem.DeviceID = poleItem.Key;
                                    deviceItem.PoleNumber = pole + 1;
                                    deviceItem.DeviceModelName = device.PoleCount > 1 ? device.ModelName + " " + "P" + (pole + 1) : device.ModelName;
                                    // Identify is offered for output devices unless they are both
                                    // dimmable and have a photocell.
                                    deviceItem.IsIdentitySupport = device.HasOutput && (!device.HasPhotocell || !device.IsDimmable);
                                    controlPoleItem.Devices.Add(deviceItem);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                if (controlPoleItem.Devices.Count > 0)
                {
                    controlPoleItem.DimmingValue = 1;
                    var dimValue = 1;
                    // Group is Off when every pole is off, On when every pole is on, otherwise
                    // Intermediate; an all-Off group keeps dimValue 1.
                    if (controlPoleItem.Devices.Count(p => p.DimState == ControlState.Off) == controlPoleItem.Devices.Count)
                        controlPoleItem.DimState = ControlState.Off;
                    else if (controlPoleItem.Devices.Count(p => p.DimState == ControlState.On) == controlPoleItem.Devices.Count)
                    {
                        controlPoleItem.DimState = ControlState.On;
                        dimValue = dim.Count > 0 ? (int)dim.Average() : 1;
                    }
                    else
                    {
                        controlPoleItem.DimState = ControlState.Intermediate;
                        dimValue = dim.Count > 0 ? (int)dim.Average() : 1;
                    }
                    // IsAverage marks a group whose dimmable poles report different levels.
                    if (dim.Count > 0) controlPoleItem.IsAverage = dim.Distinct().Count() != 1;
                    // Example: poles at 40 and 57 average 48.5, giving dimValue 48; 48.5 / 5 = 9.7
                    // truncates to 9, so DimmingValue is 45. A dimValue under 5 shows as 1.
                    controlPoleItem.DimmingValue = (dimValue < 5 && dimValue >= 0) ? 1 : (int)Math.Abs(dim.Average() / 5) * 5;
                    controlItem.DimValue += controlPoleItem.DimmingValue;
                    controlItem.DevicePoles.Add(controlPoleItem);
                }
            }

            controlItem.DimState = ControlState.Intermediate;
            // All() is true on an empty list, so with no poles the overall state is Off, DimValue
            // becomes 1 and IsAverage stays false.
            if (controlItem.DevicePoles.All(item => item.DimState == ControlState.Off))
                controlItem.DimState = ControlState.Off;
            else if (controlItem.DevicePoles.All(item => item.DimState == ControlState.On))
                controlItem.DimState = ControlState.On;

            // Example: poles at 45 and 80 give DimValue 1 + 45 + 80 = 126; 126 / 2 / 5 truncates
            // to 12, so DimValue is 60.
            controlItem.DimValue = controlItem.DevicePoles.Count > 0 ? (int)Math.Abs(controlItem.DimValue / controlItem.DevicePoles.Count / 5) * 5 : 1;
            controlItem.DimValue = controlItem.DimValue < 1 ? 1 : controlItem.DimValue;

            // Overall IsAverage is set when any pole's level differs from the rounded overall
            // level.
            if (controlItem.DevicePoles.Count > 0 && controlItem.DevicePoles.Exists(p => (int)p.DimmingValue != (int)controlItem.DimValue))
            {
                controlItem.IsAverage = true;
            }

            this.App.Respond("controls:updateShowSpinner", new { showSpinner = false, id = accessPointId });
            this.App.Respond("controlsLoaded", new { item = controlItem });
            this.App.FireLogData("controlsLoaded", JsonConvert.SerializeObject(controlItem, Formatting.Indented));
        }

        /// <summary>
        /// Fetches zone devices and reads each remaining device's status. A failure inside the try
        /// sets the devicesInZone field to null and reports an error, while a failure getting the
        /// client is not caught here.
        /// </summary>
        private async Task GetDeviceData(Guid accessPointId)
        {
            var client = await this.App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);
            try
            {
                // Field gets the full list, but only the filtered devices below have their status
                // read.
                var devicesList = this.devicesInZone = await client.GetZoneDevicesAsync(true).ConfigureAwait(false);

                // Keeps devices that have an output or are dimmable, and drops those that are both
                // dimmable and have a photocell.
                var devicesInZone = devicesList.Where(p => (p.HasOutput || p.IsDimmable) && (!p.IsDimmable || !p.HasPhotocell));

                this.deviceDimmingValue.Clear();

                foreach (ZoneDevice device in devicesInZone)
                {
                    device.DimmingValue.Clear();
                    StatusValueCollection deviceStatus = new StatusValueCollection();
                    bool dimmable = true;
                    deviceStatus = await client.ReadDeviceStatusInfoAsync(device.DeviceId);

                    int poleDimValue = 0;
                    // Dimming-level statuses come first; if there are none, switch-state statuses
                    // are used and the device counts as not dimmable.
                    List<StatusValue> statusList = deviceStatus.FindAll(s => s.Type == StatusType.OutputDimmingLevel);
                    if (statusList == null || statusList.Count == 0)
                    {
                        dimmable = false;
                        statusList = deviceStatus.FindAll(s => s.Type == StatusType.SwitchState);
                    }
                    if (statusList != null && statusList.Count > 0)
                    {
                        foreach (StatusValue dimmingPole in statusList)
                        {
                            // In the switch-state path this value stays 0 and then normalizes to
                            // 1.
                            if (dimmingPole.Type == StatusType.OutputDimmingLevel)
                                poleDimValue = dimmingPole.GetValueInt32();

                            StatusValue photocellStatus = deviceStatus.FirstOrDefault(s => s.Type == StatusType.SwitchState
                                && s.PoleNumber == dimmingPole.PoleNumber);

                            ControlState state = ControlState.Off;

                            // On when the pole's switch state is true, or, with no switch state,
                            // when its dim level is above 0.
                            if ((photocellStatus != null && photocellStatus.GetValueBool()) || (photocellStatus == null && poleDimValue > 0))
                            {
                                state = ControlState.On;
                            }

                            // Example: 37 becomes 35 and 3 becomes 1; the same rounded value goes
                            // into both collections.
                            poleDimValue = (poleDimValue < 5 && poleDimValue >= 0) ? 1 : (int)(Math.Abs(poleDimValue / 5) * 5);
                            deviceDimmingValue.Add(new DimmingDeviceInfo(device.DeviceId.ToString(), dimmingPole.PoleNumber, poleDimValue, state, dimmable));
                            device.DimmingValue.Add(dimmingPole.PoleNumber, poleDimValue);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                devicesInZone = null;
                this.App.Respond("controls:updateShowSpinner", new { showSpinner = false, id = client.AccessPointId });
                this.App.RespondWithError("Failed to retrieve device information");
            }
        }

        /// <summary>
        /// Collects channels from four sources into one list that may contain duplicates, which
        /// GetControls removes with Distinct.
        /// </summary>
        private List<int> GetSupportedChannels(ZoneDevice zoneDevice)
        {
            var supportedChannels = new List<int>();
            //Get channels based on photocell
            supportedChannels.AddRange(Behaviors.GetChanels(zoneDevice));
            //Get channels based on scene setting
            supportedChannels.AddRange(Behaviors.GetBroadCastingChannels(SettingType.Scene, zoneDevice));
            //Get channels based on announciator
            supportedChannels.AddRange(Behaviors.GetBroadCastingChannels(SettingType.WallpodBehavior, zoneDevice));
            //Get channels based on relay control
            supportedChannels.AddRange(Behaviors.GetBroadCastingChannels(SettingType.RelayControlState, zoneDevice));

            return supportedChannels;
        }

        //Verify the devices
        public async Task TestScene(ControlPole controlPoles, int dimmingValue, int changeType, Guid accessPointId)
        {
            this.App.Respond("controls:updateButtonStatus", new { showSpinner = true, id = accessPointId });

            // Wraps the single pole in a list so it goes through the same path as a full test.
            List<ControlPole> sp = new List<ControlPole>();
            sp.Add(controlPoles);

            var listOfList = sp;
            await TestAllScenes(listOfList, dimmingValue, changeType, accessPointId);
        }

        public async Task TestAllScenes(List<ControlPole> devicePoles, int dimmingValue, int changeType, Guid accessPointId)
        {
            this.App.Respond("controls:updateButtonStatus", new { showSpinner = true, id = accessPointId });
            // Devices are fetched again here instead of using the devicesInZone field.
            var client = await this.App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);
            var devicesList = await client.GetZoneDevicesAsync(true).ConfigureAwait(false);

            foreach (ControlPole controlPoleItem in devicePoles)
            {
                foreach (Device Zdevice in controlPoleItem.Devices)
                {
                    var device = devicesList.FirstOrDefault(dvc => dvc.DeviceId.ToString() == Zdevice.DeviceID);
                    try
                    {
                        OnOffUpDown onOff = OnOffUpDown.TripleTap;
                        int dim = 0;
                        // changeType 2 sends On and 1 sends Off with dim 0; any other value sends
                        // a dim step toward dimmingValue.
                        if (changeType == 2)
                        {
                            onOff = OnOffUpDown.On;
                        }
                        else if (changeType == 1)
                        {
                            onOff = OnOffUpDown.Off;
                        }
                        else
                        {
                            // Current level for this pole comes from the device's DimmingValue
                            // collection, which GetDeviceData fills with normalized levels.
                            var currentdimvalue = device.DimmingValue[Zdevice.PoleNumber];
                            if (currentdimvalue < dimmingValue)
                            {
                                onOff = OnOffUpDown.TapDimUp;
                            }

                            // Step count is the difference in 5% steps. Example: current 30,
                            // target 50 gives TapDimUp and 20 / 5 = 4; current 50, target 30 keeps
                            // TripleTap and Abs(-20 / 5) = 4; a current of 1 uses the full target;
                            // a target of 1 uses current / 5.
                            dim = currentdimvalue == 1 ? dim = dimmingValue : dim = dimmingValue - currentdimvalue;
                            dim = dimmingValue == 1 ? currentdimvalue / 5 : (int)Math.Abs(dim / 5);
                        }

                        // Non-dimmable devices only receive On or Off commands; dim steps are
                        // skipped for them.
                        if (device.IsDimmable || onOff == OnOffUpDown.On || onOff == OnOffUpDown.Off)
                        {
                            await client.WriteVirtualWallpod(device.DeviceId, Zdevice.PoleNumber, (byte)dim, onOff);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.App.Respond("controls:updateButtonStatus", new { showSpinner = false, id = accessPointId });
                        this.App.RespondWithError("Test failed for the device " + device?.ModelName + "-" + Zdevice.DeviceID);
                        // break leaves only the inner loop, so devices in later control poles are
                        // still tested after an error.
                        break;
                    }
                }
            }
            this.App.Respond("controls:updateButtonStatus", new { showSpinner = false, id = accessPointId });
        }
    }

    /// <summary>
    /// Snapshot of one device pole's normalized level, on/off state and whether it reported a
    /// dimming level.
    /// </summary>
    public class DimmingDeviceInfo
    {
        public DimmingDeviceInfo(string deviceId, int poleNumber, int dimValue, ControlState state, bool isDimmable)
        {
            this.DeviceID = deviceId;
            this.PoleNumber = poleNumber;
            this.DimValue = dimValue;
            this.State = state;
            this.IsDimmable = isDimmable;
        }

        public string DeviceID { get; set; }

        public int PoleNumber { get; set; }

        public int DimValue { get; set; }

        public ControlState State { get; set; }

        public bool IsDimmable { get; set; }
    }
}
