/*
 * Runs the edge devices of a site over a BLE link: commissioning, automatic RF channel choice,
 * decommissioning, renaming, pinging, troubleshooting and clearing a group. Each hardware action
 * opens a connection through Ble.WithConnectionTo or OnEdgeDevice and passes two callbacks: one
 * that works with the connected unit, always addressed as DeviceId.RedboxConnectedId, and one that
 * runs if the connection task is cancelled. Progress goes back as named events through
 * GenericProgressViewModel, and results through Respond or RespondWithError. The stored Models
 * collections are then updated to match what the device reports. Commission hands off to
 * AutomaticRfChannelSelect when given the value 255, and Troubleshoot passes its device table to
 * GenerateGroupReport. Every public action except Get calls RespondAccessPointsFree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils;
using ZalviRen.Utils.Threading;
using ChannelScores = System.Collections.Generic.Dictionary<ZalviRen.nLight.SensorNet.Packets.Redbox.RfChannel, int>;
using GroupPingResults = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ZalviRen.nLight.SensorNet.Packets.Redbox.PingResults>>;
using DeviceMap = System.Collections.Generic.Dictionary<ZalviRen.nLight.Ids.GroupId, System.Collections.Generic.HashSet<ZalviRen.nLight.Ids.NetworkAddress>>;

namespace ZalviRen.Redbox.Application.Controllers
{
    /// <summary>
    /// Controller whose public async methods are the actions the front end can invoke for edge
    /// devices; it relies on the base class for Models, Ble, App and the Respond helpers.
    /// </summary>
    public class EdgeDevicesController : BaseController
    {
        /// <summary>
        /// Value that means "choose the RF channel automatically" when passed as selectedChannel to
        /// Commission. AutomaticRfChannelSelect also returns it to signal that no channel could be
        /// chosen, so Commission checks against it a second time after selection.
        /// </summary>
        public static int UseAutomaticRfChannel = 255;
        /// <summary>
        /// Shared logger used for timeout and channel-selection diagnostics.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<EdgeDevicesController>();
        
        public EdgeDevicesController(App app) : base(app) { }
 
        /// <summary>
        /// Sends the stored edge devices whose SiteCloudId equals siteKey; when none match, no
        /// event is sent at all, so the client gets no empty list.
        /// </summary>
        public void Get(string siteKey)
        {
            // Filters the in-memory collection only; the device is not contacted.
            var devices = Models.EdgeDevices.Where(g => g.SiteCloudId == siteKey).ToList();
            if (devices.Count > 0)
                Respond("edgeDevices:updated", devices);
        }
        
        /// <summary>
        /// Cancels a pending connection task. The id must be a GUID string, or Guid.Parse throws
        /// before anything is cancelled.
        /// </summary>
        public async Task CancelConnect(string cancellationId)
        {
            // Waits for the cancelled task to finish so that the "access points free" message
            // below is not sent while that task still holds the connection.
            await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);
            RespondAccessPointsFree();
        }
        
        /// <summary>
        /// Commissions the unit behind accessPointId into a site. It checks the unit is unassigned,
        /// reserves a network address, resets it to factory settings, records its identity, rekeys
        /// it, picks and writes an RF channel, then writes the site ID. Only when all of these pass
        /// is the EdgeDevice stored. Each failure after the reset answers with an error, and most
        /// of them return the unit to factory settings again.
        /// </summary>
        public async Task Commission(Guid accessPointId, string siteKey, int selectedChannel, string deviceName = "")
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["siteKey"] = siteKey, 
                ["selectedChannel"] = selectedChannel.ToString(),
                ["deviceName"] = deviceName
            }, nameof(Commission));
            
            // Trimming happens after analytics, so the tracked event records the name exactly as
            // it was received.
            deviceName = deviceName.Trim();
            var commissionSucceeded = false;
            // deviceProgression is always reported. The dataProcessing state is added only for
            // automatic selection, because only AutomaticRfChannelSelect starts and finishes it.
            var progressStates = new Dictionary<string, bool> { { "deviceProgression", false } };
            var selectedChannelIsAuto = selectedChannel == UseAutomaticRfChannel;
            if (selectedChannelIsAuto)
                progressStates.Add("dataProcessing", true);
            
            using (var vm = new GenericProgressViewModel(progressStates, "edgeDevice:commissionProgress", siteKey))
            {
                // The first lambda runs with an open client. The second runs if the connection
                // task is cancelled and reports a connection error instead.
                await Ble.WithConnectionTo(accessPointId, async client =>
                    {
                        vm.Start("deviceProgression");
                        
                        var rfSettings = await client.ReadRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                        // A unit still holding a network address other than the default one
                        // already belongs to a site, so commissioning stops before anything is
                        // reserved or written.
                        if (rfSettings.NetworkAddress != NetworkAddress.RedboxDefaultId)
                        {
                            RespondWithError(AppResources.EdgeDeviceAlreadyAssignedToSite);
                            return;
                        }
                        
                        var networkAddress = NetworkAddress.Default;
                        try
                        {
                            // An IndexOutOfRangeException from the reservation call means the bank
                            // of device addresses is exhausted, and it is mapped to the
                            // BankDeviceEmpty error.
                            networkAddress = await Models.nLightAirReserveNetworkAddress(true).ConfigureAwait(false);
                        }
                        catch (IndexOutOfRangeException e)
                        {
                            AppAnalytics.TrackException(e, "Device ID bank is empty", new Dictionary<string, string> { ["siteKey"] = siteKey });
                            RespondWithError(AppResources.BankDeviceEmpty);
                            return;
                        }
                        
                        // Site tokens are captured before the factory reset and handed to
                        // RekeyClient further down.
                        var tokens = Models.CurrentSiteTokens;
                        try
                        {
                            // The unit is reset first so every value written afterwards starts
                            // from defaults. Firmware, manufacture block and capabilities are then
                            // read from the reset unit into the new record.
                            await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                            var edgeDevice = new EdgeDevice
                            {
                                SiteCloudId = siteKey,
                                RfChannel = selectedChannel,
                                NetworkAddress = networkAddress,
                                DongleFirmwareNumber = await client.GetFirmwareVersion(DeviceId.RedboxConnectedId).ConfigureAwait(false),
                                ManufactureBlockPayload = await client.ReadManufactureBlock(DeviceId.RedboxConnectedId).ConfigureAwait(false),
                                CapabilitiesPayload = await client.ReadCapabilitiesAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false)
                            };

                            // With no name given, the label already on the unit is kept; otherwise
                            // the new name is written to the unit before it goes into the record.
                            if (string.IsNullOrWhiteSpace(deviceName))
                            {
                                var userLabelResult = await client.ReadUserLabelAndFirmwareNumberAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                                edgeDevice.Label = userLabelResult.GetUserLabel();
                            }
                            else
                            {
                                await client.WriteUserLabelAsync(DeviceId.RedboxConnectedId, deviceName).ConfigureAwait(false);
                                edgeDevice.Label = deviceName;
                            }

                            // siteKey must be a GUID string. A FormatException here is not caught
                            // by the handler below, though the finally block still frees the
                            // access points.
                            var siteId = Guid.Parse(siteKey);
                            var sitePayload = SiteIdPayload.FromValue(siteId);
                            // If rekeying fails, the method returns without storing anything. The
                            // finally block still runs.
                            if (!await RekeyClient(client, tokens).ConfigureAwait(false))
                                return;

                            string errorMessage = string.Empty;
                            if (selectedChannelIsAuto)
                            {
                                // An InvalidOperationException carries a message for the user,
                                // such as too few scan samples. The message is kept so it can be
                                // shown instead of the generic error.
                                try
                                {
                                    selectedChannel = (int)await AutomaticRfChannelSelect(client, vm, networkAddress).ConfigureAwait(false);
                                }
                                catch (InvalidOperationException e)
                                {
                                    errorMessage = e.Message;
                                }
                            }
                            
                            // Still 255 here means automatic selection did not yield a channel.
                            // This covers a thrown message, a timeout or a wrong-channel reply.
                            // The unit is reset and the saved message, if any, is preferred over
                            // the generic one.
                            if (selectedChannel == UseAutomaticRfChannel)
                            {
                                await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(errorMessage))
                                {
                                    RespondWithError(errorMessage);
                                    return;
                                }
                                RespondWithError(AppResources.CouldNotAddEdgeDeviceToSite);
                                return;
                            }

                            // Channel values go through byte before RfChannel, so the chosen
                            // channel number is written as a one-byte channel.
                            var newSettings = BuildRfSettingsFor(GroupId.Default, networkAddress, (RfChannel)(byte)selectedChannel);
                            await client.WriteRfSettingsAsync(newSettings).ConfigureAwait(false);

                            // Takes the stored channel from the settings actually written, which
                            // replaces 255 when automatic selection was used.
                            edgeDevice.RfChannel = (int)newSettings.Channel;
                            // Despite its name, this flag ends up true when setting the site ID
                            // did not work. A false return from SetSiteId is negated to true, and
                            // a timeout sets it directly, so true leads into the failure branch
                            // below.
                            var success = false;
                            try
                            {
                                success = !await client.SetSiteId(sitePayload).ConfigureAwait(false);
                            }
                            catch (NoPacketResponseReceivedException e)
                            {
                                AppAnalytics.TrackException(e, "Failed to set site ID", new Dictionary<string, string> { ["siteKey"] = siteKey });
                                Log.Error($"{DateTime.Now} Could not set site ID. Request timed out: {e}");
                                success = true;
                            }

                            // Failure path: an error is reported and the unit is returned to
                            // factory settings so it is not left half-commissioned.
                            if (success)
                            {
                                RespondWithError(AppResources.CouldNotSetSiteId);
                                await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                                return;
                            }
                            
                            // The record is persisted only after every device write has gone
                            // through; commissionSucceeded tells code outside the lambda to finish
                            // the progress state.
                            await Models.EdgeDevices.AddAsync(edgeDevice, false).ConfigureAwait(false);
                            commissionSucceeded = true;
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Failed to assign edge device", new Dictionary<string, string> { ["siteKey"] = siteKey });
                            Log.Error($"{DateTime.Now} Could not assign edge device to site. Request timed out: {e}");
                            RespondWithError(AppResources.CouldNotAddEdgeDeviceToSite);
                        }
                        finally
                        {
                            // Runs on every exit from the connection lambda, including the early
                            // returns, so the front end always learns the connection is released.
                            RespondAccessPointsFree();
                        }
                    },
                    async taskCancelled =>
                    {
                        RespondWithError(AppResources.CouldNotConnectToDevice);
                        RespondAccessPointsFree();
                        await TaskTools.NoOp();
                    }).ConfigureAwait(false);
                    
                // The progress state is finished only after the connection has closed, and only on
                // success. On failure it is left open when the view model is disposed.
                if (commissionSucceeded)
                    vm.Finish("deviceProgression", ProgressState.Succeeded);
            }
        }

        /// <summary>
        /// Scores channels 1 to 12 and returns the best one, or the 255 sentinel on any
        /// communication problem. It first needs a channel scan from the unit with at least
        /// MinimumRfChannelScanResultsSampleCount samples. If the scan has fewer, it throws
        /// InvalidOperationException with a user-facing message instead of returning. For each
        /// channel, it moves the unit there, runs edge device discovery and combines the discovery
        /// with that channel's scan entry through ChannelScoring.
        /// </summary>
        private async Task<RfChannel> AutomaticRfChannelSelect(RedboxBleClient client, GenericProgressViewModel progressViewModel,
            NetworkAddress networkAddress)
        {
            var channelScores = new ChannelScores();
            // Starts at the sentinel, so any path that sets error returns 255 to Commission.
            var selectedChannel = (RfChannel)UseAutomaticRfChannel;
            var error = false;
            var channelScore = new ChannelScoring(Models.EdgeDeviceDiscoveryConstants);
            try
            {
                var scanResults = await client.RequestChannelScanResults(DeviceId.RedboxConnectedId);
                if (scanResults.SampleCount >= Models.MinimumRfChannelScanResultsSampleCount)
                {
                    // Set the RF channel to 1 so that the scan can actually occur
                    var settings = BuildRfSettingsFor(GroupId.Default, networkAddress, RfChannel.Channel1);
                    await client.WriteRfSettingsAsync(settings).ConfigureAwait(false);
                    progressViewModel.Start("dataProcessing");
                    // Visits the channels in enum order. A single wrong-channel reply or timeout
                    // stops the whole scan, because partial scores are never used to pick a
                    // channel.
                    for (var channel = RfChannel.Channel1; channel <= RfChannel.Channel12; channel++)
                    {
                        try
                        {
                            await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, channel).ConfigureAwait(false);
                            var edd = await client.EdgeDeviceDiscovery(DeviceId.RedboxConnectedId, channel).ConfigureAwait(false);
                            // The discovery result must report the channel just set; a mismatch
                            // means the measurement cannot be trusted for this channel.
                            if (channel != edd.RfChannel)
                            {
                                Log.Error($"{DateTime.Now} Wrong channel returned while executing Automatic Channel Select");
                                error = true;
                                break;
                            }
                            // Add would throw on a repeated key, but each channel is visited once
                            // per call.
                            channelScores.Add(channel, channelScore.ComputeChannelScore(edd, scanResults.Results[channel]));
                            Log.Info($"Number of adapters found: {edd.NumberOfAdapters}, Channel {channel} score is {channelScores[channel]}");
                            // Reports the channel's numeric value as the step, out of a fixed
                            // total of 12.
                            progressViewModel.SetProgress("dataProcessing", (int)channel, 12);
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Automatic Channel Select error");
                            Log.Error($"{DateTime.Now} Communication attempt failed while executing Automatic Channel Select: {e}");
                            error = true;
                            break;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException(GenerateInvalidSampleCountErrorMessage());
                }
            }
            catch (NoPacketResponseReceivedException e)
            {
                AppAnalytics.TrackException(e, "RF settings error");
                Log.Error($"{DateTime.Now} Could not read channel scan or set RF parameters. Request timed out: {e}");
                error = true;
            }
            
            // The best channel is picked only when every channel was scored without error.
            if (!error)
            {
                selectedChannel = SelectBestChannelFromResults(channelScores);
                progressViewModel.Finish("dataProcessing", ProgressState.Succeeded);
                Log.Info($"Selected channel: {selectedChannel}");
            }
            
            return selectedChannel;
        }
        
        /// <summary>
        /// Resets the unit to factory settings and then removes it and its links from the stored
        /// data through DecommissionOverride. If the connection task is cancelled, only a
        /// failedDecommission event with the device's CloudId is sent, and the stored data is left
        /// as it was.
        /// </summary>
        public async Task Decommission(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { ["deviceId"] = deviceKey }, nameof(Decommission));
            
            var device = Models.EdgeDevices.ById(deviceKey);
            await OnEdgeDevice(device, async client =>
                    {
                        await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                        await DecommissionOverride(deviceKey).ConfigureAwait(false);
                    },
                    async taskCanceled =>
                    {
                        Respond("edgeDevices:failedDecommission", new { device.CloudId });
                        await TaskTools.NoOp();
                    }).ConfigureAwait(false);
            
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Removes an edge device from the stored data without contacting it. Each group bound to
        /// it is unbound, its IsNotFullyNetworked flag is cleared and its devices are marked not
        /// networked. After that the edge device record itself is deleted.
        /// </summary>
        public async Task DecommissionOverride(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { ["deviceId"] = deviceKey }, nameof(DecommissionOverride));
            
            var groups = Models.Groups.Where(g => g.EdgeDeviceKey == deviceKey).ToList();
            // With no bound groups, the device record is still deleted below.
            if (groups.Count > 0)
            {
                foreach (var group in groups)
                {
                    group.EdgeDeviceKey = null;
                    group.UnsetFlag(GroupFlags.IsNotFullyNetworked);
                    await Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);

                    var devices = await Models.Devices.ReadGroupAsync(group.CloudId).ConfigureAwait(false);
                    foreach (var device in devices)
                    {
                        device.IsNetworked = false;
                        await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                    }
                }
            }
            await Models.EdgeDevices.DeleteAsync(deviceKey, false).ConfigureAwait(false);
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Writes a new label to the unit and then to the stored record; a blank or whitespace name
        /// is written as an empty string.
        /// </summary>
        public async Task Rename(string deviceKey, string deviceName)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> {
                ["deviceId"] = deviceKey,
                ["deviceName"] = deviceName
            }, nameof(Rename));
            
            if (string.IsNullOrWhiteSpace(deviceName))
                deviceName = string.Empty;
            
            var device = Models.EdgeDevices.ById(deviceKey);
            await OnEdgeDevice(device, async client =>
                    {
                        // The unit is written first, so if the write throws, the stored label is
                        // left unchanged.
                        await client.WriteUserLabelAsync(DeviceId.RedboxConnectedId, deviceName).ConfigureAwait(false);
                        device.Label = deviceName;
                        await Models.EdgeDevices.UpdateAsync(device, false).ConfigureAwait(false);
                    },
                    async taskCanceled =>
                    {
                        RespondAccessPointsFree();
                        await TaskTools.NoOp();
                    }).ConfigureAwait(false);
            
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Pings every device listed in the edge device's own device table, group by group, and
        /// sends the results keyed by group ID string. Inside each group, the key is the device's
        /// stored name when a matching local device is found, and its network address string
        /// otherwise.
        /// </summary>
        public async Task PingAllDevices(string edgeDeviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey }, nameof(PingAllDevices));
            
            var edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
            await OnEdgeDevice(edgeDevice, async client =>
            {
                var pingResults = new GroupPingResults();
                var progressStates = new Dictionary<string, bool>
                {
                    { "groupDataRead", false },
                    { "groupProgression", true },
                    { "deviceProgression", true }
                };

                using (var vm = new GenericProgressViewModel(progressStates, "edgeDevice:pingProgress", edgeDeviceKey))
                {
                    vm.Start("groupDataRead");
                    var groupIds = await client.ReadDeviceTableGroups(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    vm.Finish("groupDataRead", ProgressState.Succeeded);
                    vm.Start("groupProgression");
                    // Maps group IDs to cloud keys for the stored groups that are networked and
                    // bound to this edge device; groups found only on the unit have no entry and
                    // keep address keys.
                    var groupMap = Models.Groups.Where(g => g.IsNetworked && g.EdgeDeviceKey == edgeDeviceKey)
                        .ToDictionary(g => g.GroupId, g => g.CloudId);
                    // Units that support the nLa repeater are checked with a single network ping;
                    // others use the threshold-based Ping with allowed failures and requirements
                    // from Models.RssiThreshold.
                    var supportsNLaRepeater = edgeDevice.SupportsNLaRepeater;
                    
                    for (var i = 0; i < groupIds.Count; ++i)
                    {
                        var groupId = groupIds[i];
                        var groupKey = groupId.ToString();
                        // An entry is created before reading addresses, so a group whose address
                        // read times out still appears, with an empty result set.
                        pingResults[groupKey] = new Dictionary<string, PingResults>();
                        vm.Start("deviceProgression");
                        
                        // The stored devices are loaded while the pings run and awaited only when
                        // the keys are renamed.
                        Task<List<Device>> localDevices = null;
                        if (groupMap.TryGetValue(groupId, out var id))
                            localDevices = Models.Devices.ReadGroupAsync(id);
                        
                        try
                        {
                            var networkAddresses = await client.ReadDeviceTableAddresses(DeviceId.RedboxConnectedId, groupId).ConfigureAwait(false);
                            for (var j = 0; j < networkAddresses.Count; ++j)
                            {
                                var networkAddress = networkAddresses[j];
                                var deviceId = networkAddress.ToDeviceId();

                                PingResults result = null;
                                if (supportsNLaRepeater)
                                {
                                    NetworkPingPayload networkPingPayload = null;
                                    try
                                    {
                                        // Any exception from the network ping counts as no answer
                                        // instead of stopping the loop.
                                        networkPingPayload = await client.NetworkPing(deviceId).ConfigureAwait(false);
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }

                                    var error = networkPingPayload == null;
                                    // A repeater result has no payloads. It records one failure
                                    // and success false when no payload came back, and zero
                                    // failures and success true otherwise.
                                    result = new PingResults(new List<PingPayload>(), error ? 1 : 0, !error);
                                }
                                else
                                {
                                    result = await client.Ping(deviceId, Models.RssiThreshold.AllowedFailures,
                                        Models.RssiThreshold.PingRequirements).ConfigureAwait(false);
                                }
                                
                                pingResults[groupKey][networkAddress.ToString()] = result;
                                vm.SetProgress("deviceProgression", j + 1, networkAddresses.Count);
                            }

                            if (localDevices != null)
                            {
                                var settingsDevices = await localDevices.ConfigureAwait(false);
                                // Iterates over a copy of the keys because entries are added and
                                // removed during the loop. For example, with keys for addresses A
                                // and B where only A matches a stored device, A's result is moved
                                // under that device's name and B stays under its address.
                                foreach (var key in pingResults[groupKey].Keys.ToList())
                                {
                                    var device = settingsDevices.FirstOrDefault(d => d.NetworkAddress.ToString() == key);
                                    if (device == null)
                                        continue;
                                    
                                    pingResults[groupKey][device.Name] = pingResults[groupKey][key];
                                    pingResults[groupKey].Remove(key);
                                }
                            }
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Read device table addresses error", new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey });
                        }
                        vm.SetProgress("groupProgression", i + 1, groupIds.Count);
                    }
                    vm.Finish("groupProgression", ProgressState.Succeeded);
                    vm.Finish("deviceProgression", ProgressState.Succeeded);
                }
                    
                Respond("edgeDevice:pingResults", pingResults);
            },
            async taskCanceled =>
            {
                await TaskTools.NoOp();
            }).ConfigureAwait(false);
            RespondAccessPointsFree();
        }
        
        /// <summary>
        /// Refreshes the stored firmware, label and capabilities of the edge device, reads its
        /// device table and sends a report comparing it with stored groups and devices. A timeout
        /// while refreshing is logged and the table read still goes ahead. A failure while building
        /// the report is logged and no results event is sent.
        /// </summary>
        public async Task Troubleshoot(string edgeDeviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey }, nameof(Troubleshoot));
            
            var edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
            await OnEdgeDevice(edgeDevice, async client =>
            {
                try
                {
                    edgeDevice.DongleFirmwareNumber = await client.GetFirmwareVersion(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    var userLabelData = await client.ReadUserLabelAndFirmwareNumberAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    edgeDevice.Label = userLabelData.GetUserLabel();
                    edgeDevice.CapabilitiesPayload = await client.ReadCapabilitiesAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    await Models.EdgeDevices.UpdateAsync(edgeDevice, false).ConfigureAwait(false);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    AppAnalytics.TrackException(e, "Failed to read info from edge device", new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey });
                    Log.Error($"{DateTime.Now} Failed to read info from edge device. Request timed out: {e}");
                }

                var deviceMap = new DeviceMap();
                var progressStates = new Dictionary<string, bool>
                {
                    { "groupDataRead", false },
                    { "groupProgression", true },
                    { "dataProcessing", false }
                };
                
                using (var vm = new GenericProgressViewModel(progressStates, "edgeDevice:troubleshootProgress", edgeDeviceKey))
                {
                    vm.Start("groupDataRead");
                    var groupIds = await client.ReadDeviceTableGroups(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    // Each group gets an empty set first, so a group whose address read times out
                    // is still present in the map with no addresses.
                    foreach (var groupId in groupIds)
                        deviceMap[groupId] = new HashSet<NetworkAddress>();
                    vm.Finish("groupDataRead", ProgressState.Succeeded);
                    vm.Start("groupProgression");
                    var groupsCompleted = 0;
                    // Walks the groups by index; groupsCompleted doubles as the progress counter.
                    while (groupsCompleted < groupIds.Count)
                    {
                        var groupId = groupIds[groupsCompleted];
                        try
                        {
                            var deviceAddresses = await client.ReadDeviceTableAddresses(DeviceId.RedboxConnectedId, groupId).ConfigureAwait(false);
                            foreach (var deviceAddress in deviceAddresses)
                                deviceMap[groupId].Add(deviceAddress);
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Read device table addresses error", new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey });
                        }
                        vm.SetProgress("groupProgression", groupsCompleted + 1, groupIds.Count);
                        groupsCompleted += 1;
                    }
                    vm.Finish("groupProgression", ProgressState.Succeeded);
                    
                    try
                    {
                        vm.Start("dataProcessing");
                        var report = await GenerateGroupReport(edgeDeviceKey, deviceMap).ConfigureAwait(false);
                        vm.Finish("dataProcessing", ProgressState.Succeeded);
                        Respond("edgeDevice:troubleshootResults", report);
                    }
                    catch (Exception e)
                    {
                        AppAnalytics.TrackException(e, "Troubleshoot report error", new Dictionary<string, string> { ["edgeDeviceId"] = edgeDeviceKey });
                        Log.Error($"Failed to generate edge device troubleshoot report: {e}");
                    }
                }
            },
            async taskCanceled =>
            {
                Respond("edgeDevice:troubleshootFailed");
                await TaskTools.NoOp();
            }).ConfigureAwait(false);
            RespondAccessPointsFree();
        }
        
        /// <summary>
        /// Compares the stored networked groups bound to this edge device with the groups read from
        /// it, and updates IsNetworked on stored devices to match. It returns three lists. The
        /// first, missing, holds group IDs stored locally but absent on the unit, and all their
        /// devices are marked not networked. The second, unknown, holds group IDs found on the unit
        /// but not stored. The third, common, holds, for shared groups, each device's name, address
        /// and DeviceNetworkState.
        /// </summary>
        private async Task<object> GenerateGroupReport(string edgeDeviceKey, DeviceMap deviceMap)
        {
            var missingGroups = new List<string>();
            var unknownGroups = new List<string>();
            var commonGroups = new List<object>();

            var localGroupIds = Models.Groups
                .Where(g => g.IsNetworked && g.EdgeDeviceKey == edgeDeviceKey)
                .Select(g => g.GroupId)
                .ToList();

            var mapGroupIds = deviceMap.Keys.ToList();
            var missingEnumerable = localGroupIds.Where(g => !mapGroupIds.Contains(g)).ToList();
            
            foreach (var missingGroupId in missingEnumerable)
            {
                // Finds the stored group by GroupId alone, taking the first match in
                // Models.Groups.
                var group = Models.Groups.First(g => g.GroupId == missingGroupId);
                var devices = await Models.Devices.ReadGroupAsync(group.CloudId).ConfigureAwait(false);
                foreach (var device in devices)
                {
                    device.IsNetworked = false;
                    await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                }
                missingGroups.Add(missingGroupId.ToString());
            }

            unknownGroups = mapGroupIds.Where(g => !localGroupIds.Contains(g)).Select(g => g.ToString()).ToList();
            var commonIds = localGroupIds.Intersect(mapGroupIds).ToList();

            foreach (var commonId in commonIds)
            {
                var groupKey = Models.Groups.First(g => g.GroupId == commonId).CloudId;
                var groupDeviceObjects = new List<object>();
                var localDevices = await Models.Devices.ReadGroupAsync(groupKey).ConfigureAwait(false);
                var localAddresses = localDevices.Select(d => d.NetworkAddress).ToList();
                // Within a shared group, the stored addresses and the unit's addresses are split
                // into three sets. For example, stored {A, B, C} against unit {B, C, D} gives A as
                // missing, D as unknown and B and C as common.
                var mapNetworkAddresses = deviceMap[commonId].ToList();
                var unknownDevices = mapNetworkAddresses.Where(a => !localAddresses.Contains(a)).Select(a => a.ToString()).ToList();
                var commonDevices = localAddresses.Intersect(mapNetworkAddresses).ToList();
                var missingAdresses = localAddresses.Where(a => !mapNetworkAddresses.Contains(a)).ToList();
                foreach (var missingAdr in missingAdresses)
                {
                    var device = localDevices.First(d => d.NetworkAddress == missingAdr);
                    var deviceState = DeviceNetworkState.Missing;
                    // A missing line-powered device is marked not networked and reported as
                    // Missing. Any other missing device is reported as NotApplicable and its
                    // stored state is left unchanged.
                    if (device.IsLinePowered)
                    {
                        device.IsNetworked = false;
                        await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                    }
                    else
                    {
                        deviceState = DeviceNetworkState.NotApplicable;
                    }

                    groupDeviceObjects.Add(new { Name = device.Name, NetworkAddress = device.NetworkAddress.ToString(), State = (int)deviceState });
                }
                
                foreach (var device in unknownDevices)
                {
                    // Addresses present only on the unit have no stored device, so they are
                    // reported with a null name and the Ghost state.
                    groupDeviceObjects.Add(new { Name = (string)null, NetworkAddress = device, State = (int)DeviceNetworkState.Ghost });
                }
                
                foreach (var deviceAdr in commonDevices)
                {
                    var device = localDevices.First(d => d.NetworkAddress == deviceAdr);
                    // Devices found on both sides are marked networked and reported as Valid. Each
                    // group's list therefore runs missing first, then ghosts, then valid devices.
                    device.IsNetworked = true;
                    await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                    groupDeviceObjects.Add(new { Name = device.Name, NetworkAddress = device.NetworkAddress.ToString(), State = (int)DeviceNetworkState.Valid });
                }
                
                commonGroups.Add(new { groupKey = groupKey, devices = groupDeviceObjects });
            }
            
            // Anonymous object whose member names become the field names of the
            // troubleshootResults payload.
            return new {
                missing = missingGroups,
                unknown = unknownGroups,
                common = commonGroups
            };
        }

        /// <summary>
        /// Clears one group on the edge device. The groupId string is turned into a GroupId, the
        /// group's data is cleared, and then its network group data is deleted on the connected
        /// unit. The outcome is reported to the client as a message.
        /// </summary>
        public async Task CleanGroup(string edgeDeviceKey, string groupId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> {
                ["edgeDeviceId"] = edgeDeviceKey,
                ["groupKey"] = groupId
            }, nameof(CleanGroup));
            
            var edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
            await OnEdgeDevice(edgeDevice, async client =>
                    {
                        var realGroupId = new GroupId(groupId);
                        try
                        {
                            // A timeout clearing the group data is logged and tracked, and the
                            // network group data is still deleted afterwards.
                            await client.ClearGroupData(realGroupId).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Decommission error", new Dictionary<string, string> {
                                ["edgeDeviceId"] = edgeDeviceKey,
                                ["groupKey"] = groupId
                            });
                            Log.Error($"Failed to decommission group {groupId} on the eCY");
                        }
                        
                        await client.DeleteNetworkGroupData(DeviceId.RedboxConnectedId, realGroupId).ConfigureAwait(false);
                        // The completion message is sent through RespondWithError, the same
                        // channel used for the failure message when the connection task is
                        // cancelled.
                        RespondWithError("Clean complete");
                    },
                    async taskCanceled =>
                    {
                        RespondWithError("Failed to clean");
                        await TaskTools.NoOp();
                    }).ConfigureAwait(false);
            RespondAccessPointsFree();
        }
    }
}
