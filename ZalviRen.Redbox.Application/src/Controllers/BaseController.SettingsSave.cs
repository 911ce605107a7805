/*
 * Saves edited settings for a group of devices over a BLE client and reports progress as it goes.
 * First it re-reads each device's master, default and active settings, then projects the pending
 * overlays onto those payloads. It then writes back only the payloads that differ from the earlier
 * snapshots and stores the changed devices. Each device's success or failure goes out through
 * SettingsUpdated, and both the normal and the cancelled path finish with RespondAccessPointsFree.
 * CancelOperations separately tears down active-mode state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application.Controllers {
    public abstract partial class BaseController : CommonBaseController {
        /// <summary>
        /// Handlers receive the same failed and successful lists that the save loop keeps appending
        /// to, so each call sees the running totals rather than a snapshot.
        /// </summary>
        public delegate void SettingsUpdatedProgress(string groupId, int totalDevices, List<string> failedDevices, List<string> successfulDevices);

        public delegate void SettingsChangedProgress(ProgressState state, string succeededDeviceKey, string failedDeviceKey);

        /// <summary>
        /// Cancels the token before disconnecting so that pending active-mode work sees
        /// cancellation, and disposes it last. Calling Cancel on an already disposed source throws
        /// ObjectDisposedException, which is swallowed here so the method can run more than once.
        /// </summary>
        async Task CancelOperations() {
            try {
                _activeModeCancellationTokenSource?.Cancel();
            } catch( ObjectDisposedException ) {
            }

            // force cancel client connection attempt, while it is still in progress
            await Ble.CancelCurrentConnectionAttempt().ConfigureAwait(false);

            if( IsClientInActiveState ) {
                await((NlightBleClient<RedboxDeviceLink>) ActiveStateClient).DisconnectAsync().ConfigureAwait(false);
            }

            // The client reference is cleared whether or not a disconnect was performed.
            ActiveStateClient = null;

            try {
                _activeModeCancellationTokenSource?.Dispose();
            } catch( ObjectDisposedException ) {

            }
        }

        async Task SaveSettings(RedboxBleClient client, string groupKey, int totalDevices,
            Dictionary<string,
            Device> devicesById, List<string> failedDevices,
            List<string> successfulDevices,
            Dictionary<string, SettingsOverlay> settingsOverlays,
            Dictionary<string, SettingsPayload> oldMasterSettings,
            Dictionary<string, SettingsPayload> oldDefaultSettings) {

            // The access point for the group is the scanned Redbox device in that group flagged
            // WasAccessPointOriginal; First throws InvalidOperationException if no such device was
            // scanned.
            var currentGroup = Models.Groups.ById(groupKey);
            var sr =
                (from d in
                    Models.ScanResponses.Where<IBleDevice>(d => d is RedboxDevice)
                    .Cast<RedboxDevice>()
                    where
                        d.GroupId == currentGroup.GroupId &&
                        d.Flags.HasFlag(RedboxDeviceFlags.WasAccessPointOriginal)
                    select d)
                .First();

            foreach( var d in devicesById.Values ) {

                // The device the client is connected through is addressed with RedboxConnectedId;
                // every other device is addressed by its network address.
                DeviceId deviceId = d.NetworkAddress == sr.NetworkAddress
                    ? DeviceId.RedboxConnectedId
                    : d.NetworkAddress.ToDeviceId();

                // If any of the three reads gets no response, the device is marked failed and
                // excluded from writing. Payloads read before the failure stay assigned, and other
                // exception types propagate out of the method.
                try {
                    
                    // Get new settings so we can compare to the ones in the database.
                    d.MasterSettingsPayload = await client.ReadMasterSettingsAsync(deviceId, false).ConfigureAwait(false);
                    d.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(deviceId, false).ConfigureAwait(false);
                    d.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(deviceId, false).ConfigureAwait(false);

                } catch( NoPacketResponseReceivedException ex ) {
                    AppAnalytics.TrackException(ex, "Failed to read device settings", new Dictionary<string, string>() {
                        ["groupKey"] = groupKey,
                        ["deviceId"] = d.CloudId
                    });
                    Log.Error(ex.ToString());
                    failedDevices.Add(d.CloudId);

                    SettingsUpdated(groupKey, totalDevices, failedDevices, successfulDevices);
                    continue;
                }
            }

            // Performs transformation assuming devicesById is a replicate of the devices as per the cache
            BehaviorTransform.ProjectOverlayOntoSettingsByPayloads(settingsOverlays, devicesById, true);

            // This second pass runs only after all overlays are projected, and it skips devices
            // whose settings could not be read.
            foreach (var d in devicesById.Values
                .Where( d => !failedDevices.Contains( d.CloudId ) ) ) {
                
                DeviceId deviceId = d.NetworkAddress == sr.NetworkAddress
                    ? DeviceId.RedboxConnectedId
                    : d.NetworkAddress.ToDeviceId();

                // The snapshot dictionaries are keyed by the device's real network-address id,
                // even for the access point, so a device missing from them throws
                // KeyNotFoundException.
                bool isSavedToServer = false;
                bool isSettingsDirty = false;
                bool isDefaultSettingsDirty = false;

                // Check that the settings being put in the database are not the same values.
                if( !d.MasterSettingsPayload.SequenceEqual( oldMasterSettings[d.NetworkAddress.ToDeviceId().ToString()] )) {
                    isSettingsDirty = true;
                }

                // Do the same for default settings.
                if( !d.DefaultSettingsPayload.SequenceEqual( oldDefaultSettings[d.NetworkAddress.ToDeviceId().ToString()] ) ) {
                    isDefaultSettingsDirty = true;
                }

                try {
                    // Only payloads that changed are written, which avoids needless radio traffic.
                    if( isSettingsDirty ) {
                        await client.WriteMasterSettingsAsync(deviceId, d.MasterSettingsPayload).ConfigureAwait(false);
                    }

                    if (isDefaultSettingsDirty) {
                        await client.WriteDefaultSettingsAsync(deviceId, d.DefaultSettingsPayload, true).ConfigureAwait(false);
                    }

                    // The local record is updated only when at least one payload was written.
                    if( isSettingsDirty || isDefaultSettingsDirty ) {
                        await Models.Devices.UpdateAsync(d).ConfigureAwait(false);
                    }

                    // A device with no changes still counts as successful, so unchanged devices
                    // add to the success total.
                    successfulDevices.Add(d.CloudId);
                    SettingsUpdated(groupKey, totalDevices, failedDevices, successfulDevices);
                } catch( NoPacketResponseReceivedException ex ) {
                    AppAnalytics.TrackException(ex, "Failed to write device settings", new Dictionary<string, string>() {
                        ["groupKey"] = groupKey,
                        ["deviceId"] = d.CloudId
                    });
                    Log.Error(ex.ToString());
                    failedDevices.Add(d.CloudId);
                    SettingsUpdated(groupKey, totalDevices, failedDevices, successfulDevices);
                }
            }

            // Reached only after every device has been tried.
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Treats every device not yet in the successful list as failed, including any already
        /// failed earlier, and reports that through a single SettingsUpdated call. It then frees
        /// the access points and returns an already completed task.
        /// </summary>
        Task SaveSettingsCancelled(bool taskCancelled, string groupKey, int totalDevices,
            Dictionary<string, Device> devicesById, List<string> successfulDevices) {

            SettingsUpdated(groupKey, totalDevices,
                devicesById.Select(x => x.Value.CloudId)
                    .Where(x => !successfulDevices.Contains(x))
                    .ToList(),
                successfulDevices);

            RespondAccessPointsFree();

            return TaskTools.NoOp();
        }
    }
}
