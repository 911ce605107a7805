using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Conditions;
using System;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{

    /// <summary>
    /// This tracks the progress of saving group behaviors: detecting settings changes,
    /// saving settings to line powered and battery powered devices, uploading to an edge
    /// device and writing the group table. Every change of a step is forwarded to the
    /// subscriber so it's easy for a client to implement and time correctly
    /// </summary>
    /// <remarks>
    /// Server responses will be confusing unless you have a consistent group ID throughout the process.
    /// Notably, it will send two different responses for a recovery if it filters through 150 ble and 150 web
    /// good ids, which would be 300 responses for 150 devices. For that reason, having a recovery page that
    /// is unique to a group is IMPERATIVE or you'll get confusing responses 
    /// </remarks>
    public class BehaviorViewModel : IDisposable
    {
        /// <summary>
        /// Per-step result sets; each holds a device count fixed at construction, which completion
        /// checks compare against.
        /// </summary>
        public ActionResults DeviceKeys { get; private set; }
        public ActionResults DeviceDiscoveredKeys { get; private set; }
        public ActionResults DeviceGroupTableKeys { get; private set; }
        public ActionResults BatteryPoweredDevicesKeys { get; private set; }
        public readonly string GroupKey;


        /// <summary>
        /// This occurs after a connection with an existing nLight edge device has taken
        /// place. It sends the group ID to an edge device, and upon validation that it
        /// can see other nLight devices to validate a full SensorNet group, it will
        /// receive 4 messages from the edge device.
        /// </summary>
        public ProgressReportBase<ActionResults> DetectSettingsChanges = new ProgressReportBase<ActionResults>("thirdPartySettingsChanges");

        /// <summary>
        /// This represents sending the behavior group to StreetScape before
        /// we send it to the edge device. For new groups it will create a UUID
        /// for the group. Previously existing groups will only update the webserver
        /// and update the behavior group to the edge device.
        /// </summary>
        public IndeterminateProgressReport<object> RecoverGroup = new IndeterminateProgressReport<object>("groupRecovery");

        /// <summary>
        /// Save the settings to the Device ( line powered devices only )
        /// </summary>
        public ProgressReportBase<ActionResults> SaveSettings = new ProgressReportBase<ActionResults>("saveBehaviors");

        /// <summary>
        /// Save settings to the Device Battery Powered Devices
        /// </summary>
        public ProgressReportBase<ActionResults> SaveBatteryPoweredSettings = new ProgressReportBase<ActionResults>("saveBatteryPoweredSettings");

        /// <summary>
        /// This will write the behavior group to the currently connected
        /// edge device. This will not use any bluetooth resources.
        /// </summary>
        public ProgressReportBase<object> UploadToEdgeDevice = new ProgressReportBase<object>("uploadToEdgeDevice");

        /// <summary>
        /// This will write the group group to all devices that support being in a group.
        /// </summary>
        public IndeterminateProgressReport<object> SaveGroupTable = new IndeterminateProgressReport<object>("writeGroupTable");

        /// <summary>
        /// Private so subscribers are only added through the constructor; Changed raises it for
        /// every step change.
        /// </summary>
        private event Action<BehaviorViewModel> OnChange;

        private BehaviorViewModel(int linePoweredDeviceCount, Action<BehaviorViewModel> onChange, int batteryPoweredDevices = 0)
        {
            this.OnChange += onChange;
            this.DeviceKeys = new ActionResults(linePoweredDeviceCount);
            this.DeviceDiscoveredKeys = new ActionResults(linePoweredDeviceCount);
            this.DeviceGroupTableKeys = new ActionResults(linePoweredDeviceCount);
            this.BatteryPoweredDevicesKeys = new ActionResults(batteryPoweredDevices);
            DetectSettingsChanges.OnChange += Changed;
            RecoverGroup.OnChange += Changed;
            SaveSettings.OnChange += Changed;
            SaveBatteryPoweredSettings.OnChange += Changed;
            UploadToEdgeDevice.OnChange += Changed;
            SaveGroupTable.OnChange += Changed;
        }

        /// <summary>
        /// GroupKey comes from the group's cloud id and stays fixed, since responses are matched to
        /// one group for the whole run.
        /// </summary>
        public BehaviorViewModel(Group group, int linePoweredDeviceCount, Action<BehaviorViewModel> onChange, int batteryPoweredDevices = 0) :
            this(linePoweredDeviceCount, onChange, batteryPoweredDevices)
        {
            GroupKey = group.CloudId;
            // Recovery is always marked not applicable here, so it never blocks completion for
            // this constructor.
            RecoverGroup.Finish(ProgressState.NotApplicable);
            if (!group.IsNetworked)
            {
                DetectSettingsChanges.Finish(ProgressState.NotApplicable);
                UploadToEdgeDevice.Finish(ProgressState.NotApplicable);
            }
            // With no battery devices the battery step could never reach a count, so it is closed
            // up front.
            if (batteryPoweredDevices ==0)
            {
                SaveBatteryPoweredSettings.Finish(ProgressState.NotApplicable);
            }
        }

        /// <summary>
        /// Any step still open on dispose is marked failed, so a subscriber never waits on a step
        /// that will not finish; completed or not applicable steps are left alone.
        /// </summary>
        public void Dispose()
        {
            if (!DetectSettingsChanges.Completed && !DetectSettingsChanges.NotApplicable)
            {
                DetectSettingsChanges.Finish(ProgressState.Failed);
            }

            if (!RecoverGroup.Completed && !RecoverGroup.NotApplicable)
            {
                RecoverGroup.Finish(ProgressState.Failed);
            }

            if (!SaveSettings.Completed && !SaveSettings.NotApplicable)
            {
                SaveSettings.Finish(ProgressState.Failed);
            }

            if (!UploadToEdgeDevice.Completed && !UploadToEdgeDevice.NotApplicable)
            {
                UploadToEdgeDevice.Finish(ProgressState.Failed);
            }

            if (!SaveGroupTable.Completed && !SaveGroupTable.NotApplicable)
            {
                SaveGroupTable.Finish(ProgressState.Failed);
            }

            if (!SaveBatteryPoweredSettings.Completed && !SaveBatteryPoweredSettings.NotApplicable)
            {
                SaveBatteryPoweredSettings.Finish(ProgressState.Failed);
            }

        }

        /// <summary>
        /// Lets anyone who has subscribed to OnChange know that something changed
        /// Pretty much trigger any active back linked ViewModel events.
        /// </summary>
        public void Changed()
        {
            OnChange?.Invoke(this);
        }

        /// <summary>
        /// Stops forwarding step changes to the subscriber; the steps themselves keep their state.
        /// </summary>
        public void DisconnectAll()
        {
            DetectSettingsChanges.OnChange -= Changed;
            RecoverGroup.OnChange -= Changed;
            SaveSettings.OnChange -= Changed;
            UploadToEdgeDevice.OnChange -= Changed;
            SaveGroupTable.OnChange -= Changed;
            SaveBatteryPoweredSettings.OnChange -= Changed;
        }

        /// <summary>
        /// Finishes only once every expected device has reported; a single failure fails the whole
        /// step. With a count of 0 it finishes on the first report.
        /// </summary>
        public void CheckSettingsCompletion(ActionResults keys, ProgressReportBase<ActionResults> progressReport )
        {
            if (keys.CompletedCount == keys.DeviceCount)
            {
                var state = keys.FailedKeys.Count > 0 ? ProgressState.Failed : ProgressState.Succeeded;
                progressReport.Finish(keys, state);
            }
        }

        /// <summary>
        /// A key lives in at most one set, so a later report for the same device overrides the
        /// earlier one and CompletedCount does not double count it. Duplicate reports of the same
        /// result do not add progress.
        /// </summary>
        private void AddGenericDevice(string deviceKey, ActionResults keys, ProgressReportBase<ActionResults> progressReport, bool successful)
        {
            if (successful == true)
            {
                // Add to successes
                keys.SucceededKeys.Add(deviceKey);
                keys.FailedKeys.Remove(deviceKey);
            }
            else
            {
                // Add to failures
                keys.FailedKeys.Add(deviceKey);
                keys.SucceededKeys.Remove(deviceKey);
            }

            // Forward progress
            progressReport.SetProgress(keys.CompletedCount, keys.DeviceCount);
        }

        public void AddSuccessfulDevice(string deviceKey)
        {
            AddGenericDevice(deviceKey, DeviceKeys, SaveSettings, true);
            CheckSettingsCompletion(DeviceKeys, SaveSettings);
        }

        public void AddFailedDevice(string deviceKey)
        {
            AddGenericDevice(deviceKey, DeviceKeys, SaveSettings, false);
            CheckSettingsCompletion(DeviceKeys, SaveSettings);
        }

        public bool DeviceHasFailures(string deviceKey)
        {
            return DeviceKeys.FailedKeys.Contains(deviceKey);
        }

        public bool HasFailures()
        {
            return DeviceKeys.FailedKeys.Count > 0;
        }

        public void AddSuccessfulBatteryPoweredDevice(string deviceKey)
        {
            AddGenericDevice(deviceKey, BatteryPoweredDevicesKeys, SaveBatteryPoweredSettings, true);
            CheckSettingsCompletion(BatteryPoweredDevicesKeys, SaveBatteryPoweredSettings);
        }

        public void AddFailedBatteryPoweredDevice(string deviceKey)
        {
            AddGenericDevice(deviceKey, BatteryPoweredDevicesKeys, SaveBatteryPoweredSettings, false);
            CheckSettingsCompletion(BatteryPoweredDevicesKeys, SaveBatteryPoweredSettings);
        }

        public bool HasBatteryFailures()
        {
            return BatteryPoweredDevicesKeys.FailedKeys.Count > 0;
        }

        /// <summary>
        /// Group table writes report in one batch, so the step finishes at once without counting
        /// against DeviceCount.
        /// </summary>
        public void AddFailedGroupTableDevices(List<string> deviceKeys)
        {
            DeviceGroupTableKeys.FailedKeys.UnionWith(deviceKeys);
            this.SaveGroupTable.Finish(ProgressState.Failed);
        }


        public void AddSuccessfulGroupTableDevices(List<string> deviceKeys)
        {
            DeviceGroupTableKeys.SucceededKeys.UnionWith(deviceKeys);
            this.SaveGroupTable.Finish(ProgressState.Succeeded);
        }

        public void AddSuccessfullyDiscoveredDevice(string deviceKey)
        {
            AddGenericDevice(deviceKey, DeviceDiscoveredKeys, DetectSettingsChanges, true);
            CheckSettingsCompletion(DeviceDiscoveredKeys, DetectSettingsChanges);
        }

        public void AddFailedDeviceDiscovery(string deviceKey)
        {
            AddGenericDevice(deviceKey, DeviceDiscoveredKeys, DetectSettingsChanges, false);
            CheckSettingsCompletion(DeviceDiscoveredKeys, DetectSettingsChanges);
        }

    }
}
