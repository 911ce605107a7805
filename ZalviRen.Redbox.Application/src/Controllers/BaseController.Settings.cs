/*
 * Formats firmware versions as display pairs, reads and saves per-device setting values, checks
 * whether the group's stored configuration is stale and rediscovers it, and handles BLE rekeying
 * and key validation. UpdateSettings relies on ReadSettings, which takes each value from a
 * device's master payload and falls back to its default payload. SaveSettings first runs
 * RediscoverDeviceConfigurationIfChanged, then snapshots every device's payloads and hands the
 * write to an overload run on the group master client. The rediscovery compares a group CRC
 * reported by a line-powered device with one built by CalcGroupCrc, and reports progress through
 * SettingsChanged.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public abstract partial class BaseController : CommonBaseController
    {
        /// <summary>
        /// The "900 Mhz" and "BLE" rows are always added and the "Meter" row only when an extended
        /// version exists; numberOfSections caps the parts shown, so a version of 1,2,3,4 with the
        /// default 3 becomes "1.2.3".
        /// </summary>
        protected void FormatFirmwareVersions(Dictionary<VersionType, NumericVersion> firmwareVersions, List<KeyValuePair<string, string>> deviceInfo, int numberOfSections = 3)
        {
            string appStr, bleStr, extStr;
            ParseFirmwareVersions(firmwareVersions, numberOfSections, out appStr, out bleStr, out extStr);

            deviceInfo.Add(new KeyValuePair<string, string>("900 Mhz", appStr));
            deviceInfo.Add(new KeyValuePair<string, string>("BLE", bleStr));
            if (!string.IsNullOrEmpty(extStr))
            {
                deviceInfo.Add(new KeyValuePair<string, string>("Meter", extStr));
            }
        }

        /// <summary>
        /// App and BLE strings default to "0.0.0" when their keys are missing, and the extended
        /// string defaults to empty, which is how the caller knows to skip the Meter row.
        /// </summary>
        private void ParseFirmwareVersions(Dictionary<VersionType, NumericVersion> firmwareVersions, int numberOfSections, out string appStr, out string bleStr, out string extStr)
        {
            appStr = "0.0.0";
            bleStr = "0.0.0";
            extStr = string.Empty;

            NumericVersion nLightAppVersion, extVersion;
            // AppImage picks the first key scheme, where BLE comes from BleController; without it,
            // AppAssembly and BldAssembly supply the app and BLE strings instead.
            if (firmwareVersions.TryGetValue(VersionType.AppImage, out nLightAppVersion))
            {
                appStr = string.Join(".", nLightAppVersion.Version.Take(numberOfSections));

                NumericVersion nLightBleVersion;
                if (firmwareVersions.TryGetValue(VersionType.BleController, out nLightBleVersion))
                {
                    bleStr = string.Join(".", nLightBleVersion.Version.Take(numberOfSections));
                }
            }
            else
            {
                NumericVersion bleVersion;
                if (firmwareVersions.TryGetValue(VersionType.AppAssembly, out bleVersion))
                {
                    appStr = string.Join(".", bleVersion.Version.Take(numberOfSections));
                }

                NumericVersion blD01Version;
                if (firmwareVersions.TryGetValue(VersionType.BldAssembly, out blD01Version))
                {
                    bleStr = string.Join(".", blD01Version.Version.Take(numberOfSections));
                }
            }
            // Extended wins over AppAssemblyExtended when both are present.
            if (firmwareVersions.TryGetValue(VersionType.Extended, out extVersion))
            {
                extStr = string.Join(".", extVersion.Version.Take(numberOfSections));
            }
            else if (firmwareVersions.TryGetValue(VersionType.AppAssemblyExtended, out extVersion))
            {
                extStr = string.Join(".", extVersion.Version.Take(numberOfSections));
            }
        }

        /// <summary>
        /// Builds one anonymous object per device key with seven setting fields, reporting any
        /// setting the device does not hold as -1.
        /// </summary>
        public List<object> UpdateSettings(List<string> deviceKeys, bool sendToFrontEnd = true)
        {
            List<object> settingsList = new List<object>();

            // Serves both as the list of encodings to request and as a per-device scratch buffer;
            // every key is reassigned for each device, so no value carries over from the previous
            // device.
            var settingEncodingDefaultValues = new Dictionary<SettingEncoding, int>();

            settingEncodingDefaultValues.Add(SettingEncoding.StrobeMask, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.Timezone, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.AnchorClaimAge, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.NetworkMaxClaimationAge, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.GatewaySelectionMode, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.GatewayHubTimeout, -1);
            settingEncodingDefaultValues.Add(SettingEncoding.CommRadioSelectionMode, -1);


            var settings = ReadSettings(deviceKeys, settingEncodingDefaultValues.Keys.ToList());

            foreach (var value in deviceKeys)
            {
                // The keys are copied so the loop body can write into the same dictionary it draws
                // its keys from.
                foreach (var pair in settingEncodingDefaultValues.Keys.ToList())
                {
                    var setting = -1;
                    // ReadSettings adds an entry for every device key, so this lookup finds the
                    // device; only the setting itself may be absent, which yields -1.
                    if (!settings[value].TryGetValue(pair, out setting))
                        setting = -1;
                    settingEncodingDefaultValues[pair] = setting;
                }

                settingsList.Add(new { deviceKey = value, strobeMask = settingEncodingDefaultValues[SettingEncoding.StrobeMask], timezone = settingEncodingDefaultValues[SettingEncoding.Timezone], anchorClaimAge = settingEncodingDefaultValues[SettingEncoding.AnchorClaimAge], networkMaxClaimationAge = settingEncodingDefaultValues[SettingEncoding.NetworkMaxClaimationAge], gatewaySelectionMode = settingEncodingDefaultValues[SettingEncoding.GatewaySelectionMode], commRadioSelectionMode = settingEncodingDefaultValues[SettingEncoding.CommRadioSelectionMode], gatewayHubTimeout = settingEncodingDefaultValues[SettingEncoding.GatewayHubTimeout] });
            }

            // With sendToFrontEnd, the same list is also pushed to the front end under
            // "settings:updated", wrapped in a devices property.
            if (sendToFrontEnd)
                Respond("settings:updated", new { devices = settingsList });

            return settingsList;
        }

        public Dictionary<string, Dictionary<SettingEncoding, int>> ReadSettings(List<string> deviceKeys, List<SettingEncoding> settingEncodings)
        {
            var groupKey = Models.Devices.ById(deviceKeys.First()).GroupCloudId;
            var groupId = Models.Groups.ById(groupKey).GroupId;

            Dictionary<string, Dictionary<SettingEncoding, int>> settingsValues = new Dictionary<string, Dictionary<SettingEncoding, int>>();

            foreach (var value in deviceKeys)
            {
                var deviceSettings = new Dictionary<SettingEncoding, int>();
                var device = Models.Devices.ById(value);
                SettingsPayload settings = null;

                // The payload is chosen per encoding: the master payload is used when it holds
                // that encoding, otherwise the default payload, so master values override defaults
                // one setting at a time.
                foreach (var settingEncoding in settingEncodings)
                {
                    if (device.MasterSettingsPayload.GetValues().Any(s => s.Encoding == settingEncoding))
                    {
                        settings = device.MasterSettingsPayload;
                    }
                    else
                    {
                        settings = device.DefaultSettingsPayload;
                    }

                    // Null when the chosen payload lacks the encoding; such encodings are left out
                    // of the device's dictionary, and UpdateSettings turns them into -1.
                    var setting = settings.GetValues().FirstOrDefault(s => s.Encoding == settingEncoding)?.GetValueInt32();

                    if (setting != null)
                        deviceSettings.Add(settingEncoding, setting.Value);
                }

                // A device key listed twice makes Add throw, so deviceKeys must hold each key only
                // once.
                settingsValues.Add(value, deviceSettings);
            }

            RespondAccessPointsFree();

            return settingsValues;
        }

        /// <summary>
        /// devicesById must be non-empty, since the group is resolved from its first device with
        /// First.
        /// </summary>
        public async Task SaveSettings(Dictionary<string, Device> devicesById, Dictionary<string, SettingsOverlay> settingsOverlays)
        {
            var groupKey = Models.Groups.ById(devicesById.First().Value.GroupCloudId).CloudId;
            var groupId = Models.Groups.ById(devicesById.First().Value.GroupCloudId).GroupId;

            List<string> successfulDevices = new List<string>();
            List<string> failedDevices = new List<string>();

            int totalDevices = devicesById.Count();

            Dictionary<string, SettingsPayload> oldMasterSettings = new Dictionary<string, SettingsPayload>();
            Dictionary<string, SettingsPayload> oldDefaultSettings = new Dictionary<string, SettingsPayload>();

            // Rediscovery runs before the snapshot below, so the saved old payloads are those
            // present after any reload it triggers.
            await RediscoverDeviceConfigurationIfChanged(groupKey).ConfigureAwait(false);

            foreach (var pair in devicesById)
            {
                oldMasterSettings.Add(pair.Key, pair.Value.MasterSettingsPayload);
                oldDefaultSettings.Add(pair.Key, pair.Value.DefaultSettingsPayload);
            }

            // The work callback fills the shared successfulDevices and failedDevices lists; the
            // cancellation callback receives the successful list as it stands at that point.
            await OnGroupMasterOf(groupKey,
                client => SaveSettings(client, groupKey, totalDevices, devicesById, failedDevices, successfulDevices, settingsOverlays, oldMasterSettings, oldDefaultSettings),
                taskCancelled => SaveSettingsCancelled(taskCancelled, groupKey, totalDevices, devicesById, successfulDevices)).ConfigureAwait(false);
        }

        /// <summary>
        /// Reload group configuration if CRC changed
        /// </summary>
        public async Task RediscoverDeviceConfigurationIfChanged(string groupKey, RedboxDevice gc = null)
        {
            // First throws if no group has this cloud id.
            var currentGroup = Models.Groups.First(g => g.CloudId == groupKey);
            // Starts as IsNetworked so that a networked group is treated as changed and fully
            // rediscovered when the CRC callback never runs, as on cancellation, which just
            // returns a no-op task.
            bool changed = currentGroup.IsNetworked;
            bool hasFailures = false;

            // Reports each device: a success key goes in the second argument and a failure key in
            // the third; hasFailures is captured by the closure and read after DiscoverGroup
            // completes.
            Action<string, bool> discoverGroupDeviceNotifyAction = (string deviceKey, bool success) =>
            {
                if (success)
                {
                    SettingsChanged?.Invoke(ProgressState.InProgress, deviceKey, null);
                }
                else
                {
                    hasFailures = true;
                    SettingsChanged?.Invoke(ProgressState.InProgress, null, deviceKey);
                }
            };

            if (currentGroup.IsNetworked)
            {
                SettingsChanged?.Invoke(ProgressState.InProgress, null, null);

                // If group has devices - try a device - CRC check by groupId
                await OnAnyLinePoweredDeviceOf(groupKey, async client =>
                {
                    // The CRC a device reports for the group is hex-decoded and compared byte by
                    // byte with the locally computed one; equal bytes leave changed false and skip
                    // the full discovery.
                    var groupCrc = await client.GetGroupCrc(currentGroup.GroupId).ConfigureAwait(false);

                    string crcResult = groupCrc.GetGroupCrc();
                    byte[] calculatedCrc = CalcGroupCrc();
                    Log.Debug("CRC check: received = " + crcResult + ", calculated = " + BitHelper.BytesToHex(calculatedCrc));
                    changed = !calculatedCrc.SequenceEqual(BitHelper.HexToBytes(crcResult));
                },
                taskCanceled =>
                {
                    return TaskTools.NoOp();
                },
                gc).ConfigureAwait(false);

                if (changed)
                {
                    // Full discovery reports per-device progress, and the final state is Failed if
                    // any device failed.
                    await DiscoverGroup(groupKey, false, (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId), discoverGroupDeviceNotifyAction, false, false, gc).ConfigureAwait(false);
                    SettingsChanged?.Invoke(hasFailures ? ProgressState.Failed : ProgressState.Succeeded, null, null);
                }
                else
                {
                    SettingsChanged?.Invoke(ProgressState.Succeeded, null, null);
                }                

                // An unstable group whose CRC matched still gets a quick discovery, run without
                // the progress callback and without gc, and its outcome is not reported through
                // SettingsChanged.
                if (!currentGroup.IsStable && !changed)
                {
                    // Checks every device in Models.Devices for one that is both line-powered and
                    // commissioned.
                    bool hasLinePoweredDevices = Models.Devices.ToList().Any(d => d.IsLinePowered && d.IsCommissioned);
                    await DiscoverGroup(groupKey, hasLinePoweredDevices, (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId), null, false, false, null, quickDiscover: true).ConfigureAwait(false);
                }
            }
            else if (!currentGroup.IsStable)
            {
                SettingsChanged?.Invoke(ProgressState.InProgress, null, null);
                bool hasLinePoweredDevices = Models.Devices.ToList().Any(d => d.IsLinePowered && d.IsCommissioned);
                await DiscoverGroup(groupKey, hasLinePoweredDevices, (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId), discoverGroupDeviceNotifyAction, false, false, gc, quickDiscover: true).ConfigureAwait(false);
                SettingsChanged?.Invoke(hasFailures ? ProgressState.Failed : ProgressState.Succeeded, null, null);
            }
            else
            {
                // No Network
                SettingsChanged?.Invoke(ProgressState.NotApplicable, null, null);
            }
        }

        /// <summary>
        /// Send Redbox rekey commands with unlock token
        /// </summary>
        protected async Task<bool> RekeyClient(RedboxBleClient client, SiteTokensPackage tokens)
        {
            // RF is rekeyed first and BLE only if RF succeeded; the result is true only when both
            // writes succeed.
            bool keyWriteSucceeded = true;

            keyWriteSucceeded &= await client.RekeyRedboxRf(DeviceId.RedboxConnectedId, tokens.GetRfToken("default")).ConfigureAwait(false);
            if (!keyWriteSucceeded)
            {
                AppAnalytics.TrackError("RekeyRedboxRf", "Failed to rekey Redbox RF", new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } });
                Log.Error("Failed to rekey Redbox RF");
            }
            else
            {
                keyWriteSucceeded &= await client.RekeyRedboxBle(DeviceId.RedboxConnectedId, tokens.GetBleToken("default")).ConfigureAwait(false);
                if (!keyWriteSucceeded)
                {
                    AppAnalytics.TrackError("RekeyRedboxBle", "Failed to rekey Redbox BLE", new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } });
                    Log.Error("Failed to rekey Redbox BLE");
                }
            }
                        
            if (!keyWriteSucceeded)
            {
                RespondWithError(AppResources.DeviceRekeyFailed);
                // On either failure the device is restored to factory settings after the error is
                // sent; the restore's own result is not checked.
                await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, false).ConfigureAwait(false);
            }

            return keyWriteSucceeded;
        }
        
        /// <summary>
        /// Used only for internal comparison with the value reported by group
        /// </summary>
        private byte[] CalcGroupCrc()
        {
            // Concatenates the DeviceCrc bytes of every line-powered device in Models.Devices,
            // ordered by network address descending, so a different order would give a different
            // CRC.
            var linePoweredDevices = Models.Devices.Where(d => d.IsLinePowered).OrderByDescending(d => d.NetworkAddress);

            List<byte> crcBytes = new List<byte>();

            foreach (var device in linePoweredDevices)
            {
                crcBytes.AddRange(device.DeviceCrc);
            }

            // 0xEDB88320 is the reflected CRC-32 polynomial; GetBytes returns the host's byte
            // order, and the reversal gives big-endian order on little-endian hosts, e.g.
            // 0x12345678 becomes 12 34 56 78 to match the reported hex string.
            byte[] calcCrc = BitConverter.GetBytes(BitHelper.ComputeCrc32(crcBytes.ToArray(), 0xEDB8_8320));

            return calcCrc.Reverse().ToArray();
        }

        protected void DebugPrintDeviceList()
        {
        }

        protected async Task ResetOnDisconnectIfNecessary(RedboxBleClient client)
        {
            // The reset is skipped only when the list is non-empty and every device's
            // nLaApiVersion is at least Firmware_Redbox_LP; the count check runs first because Min
            // throws on an empty sequence, so an empty list always resets.
            if (Models.Devices.Count() > 0 && Models.Devices.Select(d => d.nLaApiVersion).Min() >= AirApiVersion.Firmware_Redbox_LP)
            {
                return;
            }
            await client.ResetOnDisconnect().ConfigureAwait(false);
        }

        // Error message for the 'Group device density too low' error
        protected string GenerateInvalidSampleCountErrorMessage()
        {
            // Sample time is three seconds per required result, and the wait is 120 seconds below
            // 30 seconds of sampling, otherwise twice the sampling time; e.g. a count of 5 gives
            // "15 seconds" and "2 minutes", and a count of 20 gives "1 minute" and "2 minutes".
            var sampleSeconds = 3 * Models.MinimumRfChannelScanResultsSampleCount;
            var sampleMinutes = SecsToMins(sampleSeconds);

            var waitTimeSeconds = (sampleSeconds < 30) ? 120 : 2 * sampleSeconds;
            var waitTimeMinutes = SecsToMins(waitTimeSeconds);

            return String.Format(AppResources.GatheringDataRetryInAbout, sampleMinutes, waitTimeMinutes);
        }

        protected string SecsToMins(int seconds)
        {
            var result = String.Format("{0} seconds", seconds); // default - seconds

            // Minutes are truncated, with the plural only above one: 119 gives "1 minute" and 150
            // gives "2 minutes".
            if (seconds > 59) // if time needs minutes
            {
                var minutesValue = (seconds / 60);
                var s = (minutesValue > 1 ? "s" : "");
                result = String.Format("{0} minute{1}", minutesValue, s);
            }

            return result;
        }

        /// <summary>
        /// Any exception is caught, logged and tracked, so a failed validation never reaches the
        /// caller.
        /// </summary>
        protected async Task ValidateBleKey(RedboxBleClient client, string groupKey = null) {
    try {
      // With a null groupKey only a warning and an analytics event marked "unknown" are produced.
      if (groupKey == null) {
        Log.Warn("Unknown groupkey, unable to validate BLE key");
        AppAnalytics.TrackEvent(new Dictionary<string, string>{{"siteKey", Models.CurrentSiteId}, {"groupKey", "unknown"}});
        return;
      }

      // Acts only when the stored authentication object is an AuthenticationAttemptPayload, whose
      // string form is matched against the TokenHex of the site's auth tokens.
      if (client.SuccessfulAuthenticationObject != null
          && client.SuccessfulAuthenticationObject is AuthenticationAttemptPayload) {
        var authResult = client.SuccessfulAuthenticationObject as AuthenticationAttemptPayload;

        string successfulPayloadHex = authResult.ToString();
        var token = Models.CurrentSiteTokens.AuthTokens.Find(t => t.TokenHex == successfulPayloadHex);

        // Nothing happens when no token matches or the matching token's crypto is "sitekey",
        // compared case-insensitively.
        if (token != null && token.TokenCrypto.ToLower() != "sitekey") {
          var tokenCrypto = token.TokenCrypto.ToLower();

          Log.Warn("BLE Authenticated with non site token type: " + tokenCrypto);

          var eventArgs = new Dictionary<string, string> {
            {"siteKey", Models.CurrentSiteId},
            {"crypto", tokenCrypto},
            {"groupKey", groupKey},
            {"deviceCount", Models.Devices.Count().ToString()},
          };

          var currentGroup = Models.Groups.ById(groupKey);
          // "default" crypto sets the defaulted-BLE flag and rekeys with the "default" BLE token;
          // any other crypto sets the defaulted-AES flag and uses "aessiterecoverykey".
          bool usingDefault = (tokenCrypto == "default");

          if (usingDefault) {
            // Default BLE key mode :
            //  aggregate flag used as a temporary signal while in the default key mode. We can only get in
            //  the default key mode by messing around with the BLE or AES keys (by config or by accident).
            //  Once recovered to the site key by a successfull AIR operation (like an LI discovery), the
            //  group's AggregateDefaultedKeyFlag will be cleared.
            currentGroup.SetDefaultedBleKeysFlag();
          }
          else {
            currentGroup.SetDefaultedAesKeyFlag();
          }
          // The group is saved before the rekey attempt, so the flag persists even if the rekey
          // fails.
          await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);

          var sensorKeyRekeySuccess = await client.RekeyRedboxBle(DeviceId.RedboxConnectedId, Models.CurrentSiteTokens.GetBleToken(usingDefault ? "default" : "aessiterecoverykey")).ConfigureAwait(false);
          eventArgs["rekeySucceeded"] = sensorKeyRekeySuccess.ToString();

          if (sensorKeyRekeySuccess) {
            Log.Info("BLE Rekey succeeded");
          } else {
            Log.Error("Failed to rekey BLE");
          }

          AppAnalytics.TrackEvent(eventArgs);

          if (sensorKeyRekeySuccess && Models.Devices.Count() == 1) {
            // Clear the default key flags when we only have the RA which we just rekeyed.
            // The default key flags will remain until rediscovery or other successfull AIR operation.
            currentGroup.ClearDefaultKeyFlags();
            await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
          }
        }
      }
    }
    catch(Exception ex) {
      AppAnalytics.TrackException(ex, "Validation failed");
      Log.Error("Miserably failed to validate BLE key: "+ex.ToString());
    }
        }
    }
}
