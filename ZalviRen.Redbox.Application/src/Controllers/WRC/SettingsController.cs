/*
 * Saves trim, photocell setpoint and microphonics settings to WRC devices in a group and reports
 * one overall result. Save matches the incoming settings, keyed by cloud id, against the stored
 * devices. Through OnWrcConfigurator it writes each property that has a value, using the group's
 * smartphone address as source, copies accepted values into the device's settings and persists the
 * device before moving on. A shared failed flag, set by refused writes, the no-response handler or
 * the link failure callback, decides the success value sent on settings:saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class SettingsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<BehaviorsController>(); 

        public SettingsController(App app) : base(app)
        { 
        }

        public async Task Save(string groupId, Dictionary<string, WrcDeviceSettings> settings)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>
                {{"groupId", groupId}, {"deviceCount", settings.Keys.Count.ToString()}});
            void NotifyUI(bool success)
            {
                Respond("settings:saved", new { success });
            }

            WrcGroup groupForSetting = Models.WrcGroups.ById(groupId);
            // Lookup is by CloudId and takes the first match; for keys a and x where only a is
            // stored, devices ends with one entry and x is logged and skipped.
            List<WrcDevice> unregisteredDevices = Models.WrcDevices.ToList();
            List<WrcDevice> devices = new List<WrcDevice>();
            foreach (KeyValuePair<string, WrcDeviceSettings> kvp in settings)
            {
                string deviceId = kvp.Key;

                WrcDevice device = unregisteredDevices.FirstOrDefault(d => d.CloudId == deviceId);
                if (device == null)
                {
                    Log.Error($"Unknown device ID {deviceId} provided to save settings");
                    continue;
                }

                devices.Add(device);
            }

            // Only an empty match list reports failure here; a partial match, such as one of two
            // ids, goes on with the known devices and can still report success.
            if(devices.Count == 0)
            {
                Log.Warn($"None of the devices provided to save settings are valid");
                NotifyUI(false);
                return;
            }

            bool failed = false;
            Address smartphoneDeviceAddress = groupForSetting.SmartphoneUnicastAddress;
            await OnWrcConfigurator(groupForSetting, async (client, configuratorAddress) =>
            {
                foreach (WrcDevice device in devices)
                {

                    // Returns the acknowledgement so the caller stores the value only when
                    // accepted, and records any refusal in the captured flag, which is never
                    // cleared, so one refusal marks the whole batch failed while later properties
                    // are still sent.
                    async Task<bool> SetDeviceProperty(Address destination, DeviceProperty property, int q)
                    {
                        bool accepted = await client.SetDeviceProperty(smartphoneDeviceAddress, destination, property, q)
                            .ConfigureAwait(false);
                        if (!accepted)
                        {
                            failed = true;
                        }
                        return accepted;
                    }
                    try
                    {
                        // The key exists because the device was found by this same cloud id.
                        WrcDeviceSettings deviceSettings = settings[device.CloudId];
                        int callValue;
                        // Only properties with a value are sent, and the local copy is updated
                        // just after its write returns, so a value is stored only once the
                        // device acknowledged it.
                        if (deviceSettings.HighEndTrim != null)
                        {
                            callValue = deviceSettings.HighEndTrim.Value;
                            if (await SetDeviceProperty(device.PrimaryUnicastAddress,
                                DeviceProperty.HighEndTrim,
                                callValue).ConfigureAwait(false))
                            {
                                device.Settings.SettingsValue[DeviceProperty.HighEndTrim] = callValue;
                            }
                        }

                        if (deviceSettings.LowEndTrim != null)
                        {
                            callValue = deviceSettings.LowEndTrim.Value;
                            if (await SetDeviceProperty(device.PrimaryUnicastAddress,
                                DeviceProperty.LowEndTrim,
                                callValue).ConfigureAwait(false))
                            {
                                device.Settings.SettingsValue[DeviceProperty.LowEndTrim] = callValue;
                            }
                        }

                        if (deviceSettings.PhotocellSetpoint != null)
                        {
                            callValue = deviceSettings.PhotocellSetpoint.Value;
                            if (await SetDeviceProperty(device.PrimaryUnicastAddress,
                                DeviceProperty.AmbientSetpoint,
                                callValue).ConfigureAwait(false))
                            {
                                device.Settings.SettingsValue[DeviceProperty.AmbientSetpoint] = callValue;
                            }
                        }

                        if (deviceSettings.MicrophonicsSensitivity != null)
                        {
                            callValue = deviceSettings.MicrophonicsSensitivity.Value;
                            if (await SetDeviceProperty(device.PrimaryUnicastAddress,
                                DeviceProperty.MicrophonicsSensitivity,
                                callValue).ConfigureAwait(false))
                            {
                                device.Settings.SettingsValue[DeviceProperty.MicrophonicsSensitivity] = callValue;
                            }
                        }

                        // Persisted even when some writes were refused; only accepted properties
                        // changed in the stored settings.
                        await Models.WrcDevices.UpdateAsync(device).ConfigureAwait(false);
                        
                    }
                    catch (ArgumentNullException exNullDevList)
                    {
                        AppAnalytics.TrackException(exNullDevList,
                            $"Failed to get a response while saving device settings",
                            new Dictionary<string, string>(){{"groupId", groupId}});
                        Log.Error("No response during saving device settings");
                        failed = true;
                        device.SetWrcDeviceStatusFlag(WrcDeviceStatus.FailedToRespond);
                        await Models.WrcDevices.UpdateAsync(device).ConfigureAwait(false);
                        return;
                    }
                }
            }, _ =>
            {
                failed = true;
                // Nothing to clean up on link failure, so a completed task is returned after
                // setting the flag.
                return TaskTools.NoOp();
            }).ConfigureAwait(false);
            // A single flag for the batch: true only if no write was refused and neither the
            // per-device handler nor the link failure handler ran.
            NotifyUI(!failed);
        }
    }
}
