/*
 * Updates the firmware of one access point. RunSingleUpdate reads the device's capabilities,
 * product number and version set, either over the current connection or a new one. It then uses
 * those to pick application, BLE and optional ext files from the repository. Grouped, line-powered
 * devices that are not edge devices and not in maintenance mode go to UpdateCommissionedDevice,
 * which checks the result through the group master. All other devices go to
 * UpdateFirmwareSingleDevice, which uploads over direct connections and checks the result by
 * reading the versions again. Both paths push state through a FirmwareUpdateStatusViewModel wired
 * to FirmwareViewModel_Updated, and they share _updateCancellationToken, which RunSingleUpdate
 * creates just before choosing a path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using ZalviRen.Utils.XModem;
using ZalviRen.nLight.SensorNet.Packets.Metadata;

using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class FirmwareController
    {
        #region Fim210 OTA tasks

        /// <summary>
        /// Reads the firmware information of a single device and starts its firmware update
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <returns></returns>
        public async Task RunSingleUpdate(Guid accessPointId)
        {
            // Event tracked with no extra properties.
            AppAnalytics.TrackEvent();
            // The local read function fills this. It stays empty if the read never succeeds, and
            // it decides which firmware types are looked up at the file selection step.
            var firmwareVersionValues = new Dictionary<VersionType, NumericVersion>();
            // Holds the lowercased product branch from the device's firmware number. The fixed
            // RPOD or Res7 codes replace it for devices older than nLight 2.
            var product = String.Empty;
            var isNLight2Device = false;
            var isSwitch = false;
            // Gates everything after the read. It stays false when the read throws or the
            // connection callback reports a failure, so no file lookup or upload happens in those
            // cases.
            var continueUpdate = false;
            // Defaults used only if the read fails. Version values are read inside the local
            // function.
            var applicationVersionNumber = new NumericVersion("0.0.0.0", false);
            var bleVersionNumber = new NumericVersion("0.0.0.0", false);
            // Handed to UpdateCommissionedDevice so that path can skip a second version read. It
            // is only used after continueUpdate became true, by which point the read has set it.
            VersionValuePayload firmwareVersion = null;
            // When no update may start, the method returns without sending anything to the UI.
            if (CanInitiateFirmwareUpdate())
            {
                // Non-null only when this access point is already the connected one. Otherwise the
                // read goes through a fresh connection opened by WithConnectionTo below.
                RedboxBleClient bleDevice = null;
                // Guid.Empty means nothing is connected, so the target must be found among the
                // scanned Redbox devices, matched by Id.
                if (Ble.ConnectedAccessPointId == Guid.Empty)
                {
                    var scanResponse = Models.ScanResponses
                                             .Where(d => d is RedboxDevice)
                                             .Cast<RedboxDevice>()
                                             .FirstOrDefault(sr => sr.Id == accessPointId);

                    // An access point no longer in the scan responses cannot be updated.
                    if (scanResponse == null)
                    {
                        RespondWithError(AppResources.CannotContinueFW);
                        return;
                    }

                    // A battery-powered access point must be woken before it can be reached. A
                    // line-powered one is contacted directly.
                    if (!scanResponse.IsLinePowered)
                    {
                        if (!await WaitForBatteryAccessPointWakeUp(scanResponse)
                                .ConfigureAwait(false))
                        {
                            // This return sends no message to the UI.
                            return;
                        }
                    }
                }
                else if (Ble.ConnectedAccessPointId == accessPointId)
                {
                    // Reuses the live connection. If no client comes back, bleDevice stays null
                    // and the read falls through to the new-connection path below.
                    bleDevice = await Ble.GetRedboxBleClientAsync(accessPointId, true)
                                         .ConfigureAwait(false);
                    bleDevice?.PauseCurtsyAndStayConnected();
                }
                else
                {
                    // A different access point is already connected, so the request is refused and
                    // the UI is told to stop.
                    SetUiCancellation();
                    RespondWithError(AppResources.WrongConnectedID);
                    return;
                }

                // Both connection paths call this local function. It writes its results into the
                // enclosing locals, and those locals are then read after the connection has
                // closed.
                async Task readDataFromDevice(RedboxBleClient client)
                {
                    try
                    {
                        // Capabilities are read first. They supply the nLight version and the
                        // Switch flag that decide the product code when no usable branch is
                        // available.
                        var capabilities = await client
                                                 .ReadCapabilitiesAsync(DeviceId.RedboxConnectedId)
                                                 .ConfigureAwait(false);
                        var firmwareNumber = await client
                                                   .ReadUserLabelAndFirmwareNumberAsync(
                                                       DeviceId.RedboxConnectedId)
                                                   .ConfigureAwait(false);
                        // Stored so the commissioned-device path can decide its updates without
                        // reading the versions again.
                        firmwareVersion = await client
                                                .GetFirmwareVersion(DeviceId.RedboxConnectedId)
                                                .ConfigureAwait(false);
                        firmwareVersionValues = firmwareVersion.GetValues();
                        // Rev1 devices report ApplicationVersion and BleStackVersion; all others
                        // must report the rev3 keys. A missing key throws and stops the update.
                        if (firmwareVersionValues.ContainsKey(VersionType.ApplicationVersion))
                        {
                            applicationVersionNumber =
                                firmwareVersionValues[VersionType.ApplicationVersion];
                            bleVersionNumber = firmwareVersionValues[VersionType.BleStackVersion];
                        }
                        else
                        {
                            applicationVersionNumber = firmwareVersionValues[VersionType.Res7Rev3App];
                            bleVersionNumber = firmwareVersionValues[VersionType.Res7Rev3Ble];
                        }

                        // Lowercased so the code matches the repository's lookup key in the same
                        // form that RpodProductCode and Res7ProductCode replace it with.
                        product = firmwareNumber.GetFirmwareMetadata().AppCodeNumber.Branch
                                                .ToString().ToLower();
                        // GetValue can give null here, and the null check further down treats that
                        // as an older device.
                        var nLightVersion = capabilities.GetValue(CapabilityType.NlightVersion);
                        // The device counts as a switch if any of its capabilities has type
                        // Switch.
                        isSwitch = capabilities.GetValues(true)
                                               .Exists(c => c.Type == CapabilityType.Switch);
                        // A missing nLight version capability counts as a device older than nLight
                        // 2.
                        isNLight2Device = nLightVersion != null && nLightVersion.GetValueInt32() >= 2;
                        // Set last, so any failed read leaves the update from starting.
                        continueUpdate = true;
                    }
                    catch (Exception error)
                    {
                        // The failure is logged and rethrown, so the caller's catch or failure
                        // callback can report CannotContinueFW to the UI.
                        AppAnalytics.TrackException(error, "Failed to read firmware information from device");
                        Log.Error($"{DateTime.Now} Could not read firmware information from device: {error}");
                        throw error;
                    }
                    finally
                    {
                        // Runs after both success and failure, so the device's state is reset even
                        // when the read throws.
                        client.ResetCurtsy();
                    }
                }

                // On the already-connected path, a failed read only sends CannotContinueFW.
                // continueUpdate stays false, so nothing further happens.
                if (bleDevice != null)
                {
                    try
                    {
                        await readDataFromDevice(bleDevice).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        RespondWithError(AppResources.CannotContinueFW);
                    }
                }
                else
                {
                    // The second callback runs when the connection or the read fails. Its flag
                    // tells a cancellation apart from any other failure.
                    await Ble.WithConnectionTo(accessPointId,
                                               async (client) =>
                                               {
                                                   await readDataFromDevice(client)
                                                       .ConfigureAwait(false);
                                               },
                                               (taskCanceled) =>
                                               {
                                                   // A plain failure sends an error message. A
                                                   // cancellation instead pushes an Error state through
                                                   // a new view model.
                                                   if (!taskCanceled)
                                                   {
                                                       RespondWithError(AppResources.CannotContinueFW);
                                                   }
                                                   else
                                                   {
                                                       // This view model is subscribed and never
                                                       // unsubscribed, so it keeps forwarding its own
                                                       // changes.
                                                       var viewModel = new FirmwareUpdateStatusViewModel();
                                                       viewModel.Updated += FirmwareViewModel_Updated;
                                                       viewModel.State = FirmwareUploadState.Error;
                                                       viewModel.Error = AppResources.FailedToReadDeviceCurrentFirmware;
                                                   }

                                                   // Both failure branches finish synchronously, so a
                                                   // completed task is returned.
                                                   return TaskTools.NoOp();
                                               }).ConfigureAwait(false);
                }

                // Reached with true only when every read in the local function succeeded.
                if (continueUpdate)
                {
                    // Pre-nLight-2 devices have no usable product branch. Switches map to the RPOD
                    // code, all others to the Res7 code.
                    if (!isNLight2Device & isSwitch)
                    {
                        // Both operands are plain bools, so & gives the same result as &&. A
                        // nLight 2 device keeps its own branch string.
                        product = RpodProductCode;
                    }
                    else if (!isNLight2Device && !isSwitch)
                    {
                        product = Res7ProductCode;
                    }

                    // The file types follow the version keys the device reported, so a rev1 and a
                    // rev3 device get different images for the same product. Both the application
                    // file and the BLE file must exist, or the update stops with
                    // NoFirmwareFileMatch.
                    if (Models.FirmwareRepository.TryGetFirmwareData(
                            VersionHelper.GetFirmwareType(firmwareVersionValues,
                                                          VersionHelper.FirmwareCategory.Application),
                            product, out var applicationFwData) &&
                        Models.FirmwareRepository.TryGetFirmwareData(
                            VersionHelper.GetFirmwareType(firmwareVersionValues,
                                                          VersionHelper.FirmwareCategory.Ble),
                            product, out var bleFwData))
                    {
                        // The ext file is optional. It stays null when the device reports no ext
                        // type, and the update paths treat null as nothing to send.
                        FirmwareData extFwData = null;
                        if (VersionHelper.TryGetExtFirmwareType(firmwareVersionValues,
                                                                out var extFirmwareType))
                        {
                            // The lookup result is ignored. extFwData keeps whatever the lookup
                            // leaves in it, so a missing ext file does not stop the application
                            // and BLE updates.
                            Models.FirmwareRepository.TryGetFirmwareData(extFirmwareType.Value,
                                                                         product, out extFwData);
                        }

                        // Looked up again here because the already-connected path never looked up
                        // the scan response.
                        var scanResponse = Models.ScanResponses
                                                 .Where(d => d is RedboxDevice)
                                                 .Cast<RedboxDevice>()
                                                 .FirstOrDefault(sr => sr.Id == accessPointId);

                        // Created before the path is chosen. Both paths clear it in finally or on
                        // early return.
                        _updateCancellationToken = new CancellationTokenSource();
                        // Grouped, line-powered devices outside maintenance mode, and not edge
                        // devices, are updated through their group. All others are updated over a
                        // direct connection.
                        if (scanResponse.IsGrouped &&
                            scanResponse.IsLinePowered &&
                            !scanResponse.Flags.HasFlag(RedboxDeviceFlags.MaintenanceMode) &&
                            !scanResponse.Capabilities.HasFlag(RedboxDeviceCapabilities.EdgeDevice))
                        {
                            // Passes the versions read above, so the commissioned path decides
                            // what to send without reconnecting to the device.
                            await UpdateCommissionedDevice(scanResponse, applicationFwData,
                                                           bleFwData, extFwData, firmwareVersion,
                                                           _updateCancellationToken.Token)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            // The direct path reads the versions again itself over its own
                            // connection before uploading.
                            await UpdateFirmwareSingleDevice(accessPointId, applicationFwData,
                                                             bleFwData, extFwData,
                                                             _updateCancellationToken.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // No file matched the device's product and version type, so the UI is told
                        // to stop.
                        SetUiCancellation();
                        RespondWithError(AppResources.NoFirmwareFileMatch);
                    }
                }
            }
        }

        /// <summary>
        /// Direct update order: application, then BLE, then ext. The device reboots between steps,
        /// so it waits for its scan response again. At the end the versions are read again to
        /// confirm success.
        /// </summary>
        private async Task UpdateFirmwareSingleDevice(Guid accessPointId,
                                                      FirmwareData applicationFirmware,
                                                      FirmwareData bleFirmware,
                                                      FirmwareData extFirmware,
                                                      CancellationToken cancelToken)
        {
            // Becomes false when the first connection fails or an upload reports failure. It then
            // stops every later step.
            var continueUpdates = true;
            // These defaults apply if the connection fails before the versions are read.
            var applicationUpdateRequired = true;
            var bleUpdateRequired = true;
            // Unlike the other two flags, this defaults to false. If the versions are never read,
            // no ext upload is tried.
            var extUpdateRequired = false;

            // Set by the first read, and overwritten by the confirmation read at the end.
            VersionValuePayload fwVersion = null;
            // extFirmware may be null here when the device has no ext image.
            var fwUpdateViewModel = new FirmwareUpdateStatusViewModel(applicationFirmware.Version,
                                                                      bleFirmware.Version,
                                                                      extFirmware);
            // Every state change from here to the finally block goes to the UI. The Ready state
            // set next is the first one.
            fwUpdateViewModel.Updated += FirmwareViewModel_Updated;
            fwUpdateViewModel.State = FirmwareUploadState.Ready;
            try
            {
                // This uses the current scan entry for the access point. Its power source and
                // grouping decide the waits and the record update below.
                var scanResponse = Models.ScanResponses.Where(d=>d is RedboxDevice)
                    .Cast<RedboxDevice>()
                    .FirstOrDefault(sr => sr.Id == accessPointId);

                if (!scanResponse.IsLinePowered)
                {
                    if (!await WaitForBatteryAccessPointWakeUp(scanResponse).ConfigureAwait(false))
                    {
                        // When wake-up fails, the update is reported as Cancelled. The finally
                        // block still unsubscribes and clears the shared token.
                        SetCancelled(fwUpdateViewModel);
                        return;
                    }
                }

                // Only the version read and the application image use this connection. BLE and ext
                // each get a new connection through UploadOtaFile, because the device restarts
                // between steps.
                await Ble.WithConnectionTo(accessPointId,
                    // clientTask
                    async (client) =>
                    {
                        // Perform blocking read for firmware version (and implicitly firmware
                        // responds, requiring no response)
                        fwVersion =
                            await client.GetFirmwareVersion(DeviceId.RedboxConnectedId)
                                .ConfigureAwait(false);
                        // All three flags are overwritten from the device's versions. A flag is
                        // true only where the device differs from the file chosen for it.
                        DetermineRequiredFirmwareUpdates(fwVersion,
                            applicationFirmware,
                            bleFirmware, extFirmware,
                            out applicationUpdateRequired,
                            out bleUpdateRequired,
                            out extUpdateRequired);
                        // In C#, & binds tighter than &&, but the result equals !a && !b && !c.
                        if (!applicationUpdateRequired && !bleUpdateRequired &
                            !extUpdateRequired)
                        {
                            // Nothing is sent. With all three flags false, every later step is
                            // skipped and the method ends in AlreadyUpToDate.
                            RespondWithError(string.Format(AppResources.FirmwareAlreadyUpToDate, applicationFirmware.Version));
                        }
                        else
                        {
                            // The application image is sent on this same connection, right after
                            // the version read.
                            if (applicationUpdateRequired)
                            {
                                var applicationDataFile =
                                    Models.FirmwareRepository
                                        .GetFirmwareFile(applicationFirmware);
                                AppAnalytics.TrackEvent(new Dictionary<string, string>(){["appUpload"] = applicationFirmware.FileName});
                                Log.Debug("Uploading: " + applicationFirmware.FileName);
                                // An application file whose name contains "recyd" is sent as
                                // Res7Recyd. The rest is sent as its own type.
                                RedboxFirmwareType appType = 
                                        applicationFirmware.FirmwareType == RedboxFirmwareType.Res7OtaAppImage
                                        && applicationFirmware.FileName.ToLower().Contains("recyd") ? RedboxFirmwareType.Res7Recyd : applicationFirmware.FirmwareType;
                                // false means a direct deploy to this device, not a group deploy.
                                // Its result decides whether BLE and ext still go.
                                continueUpdates = await UploadFileAsync(client,
                                        applicationDataFile, appType, fwUpdateViewModel,
                                        cancelToken, false)
                                    .ConfigureAwait(false);

                                // A cancellation during the upload is checked here. The Cancelled
                                // state then stops the BLE and ext steps.
                                if (cancelToken.IsCancellationRequested)
                                {
                                    SetCancelled(fwUpdateViewModel);
                                }
                            }
                        }
                    }, (taskCanceled) =>
                    {
                        // Only a failed connection lands here. The flags keep their defaults, but
                        // continueUpdates = false skips both later uploads.
                        FailedToConnectToDevice(fwUpdateViewModel);
                        continueUpdates = false;
                        return TaskTools.NoOp();
                    }).ConfigureAwait(false);

                // Set once a BLE image is sent. It adds a final install delay, unless an ext
                // upload follows and does its own waiting.
                var needToWaitForBle = false;
                // Both & are evaluated, but the result is the same as &&.
                if (continueUpdates &
                    bleUpdateRequired &
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // Only wait if the device goes down for install
                    if (applicationUpdateRequired)
                    {
                        // A battery device sleeps again after the application restart, so it must
                        // be woken before the BLE connection.
                        if (!scanResponse.IsLinePowered)
                        {
                            if (!await WaitForBatteryAccessPointWakeUp(scanResponse)
                                    .ConfigureAwait(false))
                            {
                                SetCancelled(fwUpdateViewModel);
                                return;
                            }
                        }
                        // The device restarts after the application install. This waits up to 120
                        // s for it to advertise again, even if it never does.
                        await Ble.WaitForScanResponse(
                            sw => sw.Id == accessPointId, default(CancellationToken), 120000)
                            .ConfigureAwait(false);
                    }

                    // A new connection for BLE. Its result decides whether the ext step may run.
                    continueUpdates =
                        await UploadOtaFile(accessPointId, bleFirmware, fwUpdateViewModel,
                                cancelToken)
                            .ConfigureAwait(false);
                    needToWaitForBle = true;
                }

                // continueUpdates is still true when BLE was not needed, so ext can follow the
                // application step alone.
                if (continueUpdates &
                    extUpdateRequired &&
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // The ext step below already waits for the device, so the later BLE install
                    // delay is dropped.
                    needToWaitForBle = false;
                    // The delay applies only when a BLE image was just sent.
                    if (bleUpdateRequired)
                    {
                        // Gives the BLE image time to install before the device is contacted
                        // again.
                        await Task.Delay(BleInstallWait).ConfigureAwait(false);
                    }

                    // The device restarted after its last install, so this waits for it to
                    // advertise again before connecting.
                    if (applicationUpdateRequired || bleUpdateRequired)
                    {
                        await Ble.WaitForScanResponse(
                                                      sw => sw.Id == accessPointId,
                                                      default(CancellationToken), 120000)
                                .ConfigureAwait(false);
                    }

                    // The result is ignored. A failure shows up only as the Error state that
                    // UploadFileAsync or the connection failure leaves in the view model.
                    await UploadOtaFile(accessPointId, extFirmware, fwUpdateViewModel,
                                        cancelToken)
                        .ConfigureAwait(false);
                }

                // Confirmation runs only if no step ended in Error or Cancelled.
                if (fwUpdateViewModel.State != FirmwareUploadState.Error &
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // A battery device that received nothing new is not woken again. A
                    // line-powered device is always awaited.
                    if (!scanResponse.IsLinePowered)
                    {
                        // A battery device that received nothing is left asleep. One that was
                        // updated is woken and then awaited.
                        if (applicationUpdateRequired || bleUpdateRequired)
                        {
                            if (!await WaitForBatteryAccessPointWakeUp(scanResponse)
                                    .ConfigureAwait(false))
                            {
                                SetCancelled(fwUpdateViewModel);
                                return;
                            }

                            await Ble.WaitForScanResponse(
                                                          sw => sw.Id == accessPointId,
                                                          default(CancellationToken), 120000)
                                    .ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // A line-powered device is always awaited for up to 120 s, even when
                        // nothing was sent in the end.
                        await Ble.WaitForScanResponse(sw => sw.Id == accessPointId,
                                                      default(CancellationToken), 120000)
                                .ConfigureAwait(false);
                    }

                    if (needToWaitForBle)
                    {
                        // This delay runs only when BLE was the last image sent, since the ext
                        // step clears needToWaitForBle.
                        await Task.Delay(ApplicationInstallWait).ConfigureAwait(false);
                    }

                    // Reread to confirm. Success is judged by comparing again, not by the upload
                    // results.
                    if (applicationUpdateRequired ||
                        bleUpdateRequired ||
                        extUpdateRequired)
                    {
                        // A fresh connection reads the versions again. The same compare that chose
                        // the uploads now decides Completed or Error.
                        await Ble.WithConnectionTo(accessPointId,
                            // clientTask
                            async (client) =>
                            {
                                fwVersion = await client.GetFirmwareVersion(DeviceId.RedboxConnectedId)
                                                        .ConfigureAwait(false);
                                // Formatted up front so the error text can show what the device
                                // actually reports if any version still differs.
                                var fwVersionString =
                                    FormatFirmwareVersions(fwVersion.GetValues(true), 3);
                                DetermineRequiredFirmwareUpdates(fwVersion,
                                    applicationFirmware,
                                    bleFirmware, extFirmware,
                                    out applicationUpdateRequired,
                                    out bleUpdateRequired,
                                    out extUpdateRequired);
                                if (!applicationUpdateRequired && !bleUpdateRequired && !extUpdateRequired)
                                {
                                    var networkAddress = scanResponse.NetworkAddress;
                                    // A grouped edge device has its record in EdgeDevices, not in
                                    // Devices. That record gets the new label, capabilities and
                                    // version payload.
                                    if (scanResponse.Capabilities.HasFlag(RedboxDeviceCapabilities.EdgeDevice) &&
                                        scanResponse.IsGrouped)
                                    {
                                        var edgeDevice = Models.EdgeDevices.FirstOrDefault(d =>
                                            d.NetworkAddress == scanResponse.NetworkAddress);
                                        if (edgeDevice != null)
                                        {
                                            // Label and capabilities are read again on this
                                            // connection because the update may have changed them.
                                            var labelAndFirmwareNumber = await client
                                                .ReadUserLabelAndFirmwareNumberAsync(DeviceId.RedboxConnectedId)
                                                .ConfigureAwait(false);
                                            edgeDevice.Label = labelAndFirmwareNumber.GetUserLabel();
                                            edgeDevice.CapabilitiesPayload = await client
                                                .ReadCapabilitiesAsync(DeviceId.RedboxConnectedId)
                                                .ConfigureAwait(false);
                                            // The edge record keeps the version payload that was
                                            // just read in this field.
                                            edgeDevice.DongleFirmwareNumber = fwVersion;
                                            await Models.EdgeDevices.UpdateAsync(edgeDevice).ConfigureAwait(false);
                                        }
                                    }
                                    else
                                    {
                                        // A stored device matches only when both its MAC and its
                                        // network address equal the scan entry's.
                                        var matchingDevices = Models.Devices.Where(d =>
                                            d.MacId == scanResponse.MacId &&
                                            d.NetworkAddress == networkAddress);
                                        // The stored record is updated only when exactly one
                                        // device matches on MAC and address. Grouped devices with
                                        // no single match are reported to the user.
                                        if (matchingDevices.Count() == 1)
                                        {
                                            var device = matchingDevices.First();
                                            // Set before rediscovery, so the new versions are
                                            // saved even when the discovery below throws.
                                            device.FirmwareVersionPayload = fwVersion;
                                            try
                                            {
                                                // A discovery failure is only logged, and the record
                                                // is still saved with the new version payload.
                                                device = await DiscoverGroupDeviceMainPayloadsAsync(client, device, DeviceId.RedboxConnectedId)
                                                    .ConfigureAwait(false);
                                            }
                                            catch (Exception err)
                                            {
                                                Log.Error($"Failed to discover the main payloads of {networkAddress}: {err}");
                                            }

                                            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
                                        }
                                        else if (scanResponse.IsGrouped)
                                        {
                                            // A grouped device with zero or several matches cannot
                                            // be tied to one record, so the user is told. An
                                            // ungrouped device is skipped without a message.
                                            RespondWithError(AppResources.FailedToUpdateDeviceFirmwareRecord);
                                        }
                                    }

                                    // Completed depends only on the versions matching, not on
                                    // whether a stored record was updated.
                                    fwUpdateViewModel.State = FirmwareUploadState.Completed;
                                }
                                else
                                {
                                    // At least one version still differs after the update. The
                                    // message lists the versions the device reported.
                                    fwUpdateViewModel.State = FirmwareUploadState.Error;
                                    fwUpdateViewModel.Error = String.Format(AppResources.DeviceUpdateFail, fwVersionString);
                                }
                            }, (taskCanceled) =>
                            {
                                // The upload may have worked, but without a confirmation read it
                                // is reported as an error.
                                fwUpdateViewModel.State = FirmwareUploadState.Error;
                                fwUpdateViewModel.Error =
                                    AppResources.FailedToReadDeviceFirmware;
                                return TaskTools.NoOp();
                            }).ConfigureAwait(false);
                    }
                    else
                    {
                        // Reached when the first read found nothing to update. For a line-powered
                        // device, the 120 s scan wait above has still run first.
                        fwUpdateViewModel.State = FirmwareUploadState.AlreadyUpToDate;
                    }
                }
            }
            finally
            {
                fwUpdateViewModel.Updated -= FirmwareViewModel_Updated;
                // Cleared on every exit from the try, including the early returns after a failed
                // wake-up.
                _updateCancellationToken = null;
            }
        }

        /// <summary>
        /// Updates a grouped device in place. The application image goes directly. Before BLE, the
        /// device is put back into maintenance mode through the group master. The result is then
        /// checked through the master by polling the BLE version.
        /// </summary>
        private async Task UpdateCommissionedDevice(RedboxDevice scanResponse,
                                                    FirmwareData applicationFirmware,
                                                    FirmwareData bleFirmware,
                                                    FirmwareData extFirmware,
                                                    VersionValuePayload fwVersion,
                                                    CancellationToken cancelToken)
        {
            // Uploads connect to the device by its access point Id. Maintenance mode and the final
            // check go through the group master instead.
            var accessPointId = scanResponse.Id;
            // Becomes false when an upload fails. It then stops the BLE and ext steps.
            var continueUpdates = true;

            // extFirmware may be null when the device reports no ext image.
            var fwUpdateViewModel =
                new FirmwareUpdateStatusViewModel(applicationFirmware.Version,
                                                  bleFirmware.Version, extFirmware);
            fwUpdateViewModel.Updated += FirmwareViewModel_Updated;
            // The first state pushed to the UI for this path.
            fwUpdateViewModel.State = FirmwareUploadState.Ready;

            // Step 0. Determine if we even need to do this...
            var device =
                Models.Devices.FirstOrDefault(d => d.MacId == scanResponse.MacId
                                                   && d.NetworkAddress ==
                                                   scanResponse.NetworkAddress);

            // A device not in the local model cannot be tracked. The shared token is cleared here
            // because the finally block is not reached yet.
            if (device == null)
            {
                // Handled like a failed connection. The view model reports the failure before
                // returning.
                FailedToConnectToDevice(fwUpdateViewModel);
                _updateCancellationToken = null;
                return;
            }

            // Rev3 devices report their BLE version under a separate key. The polling below
            // watches that key.
            var bleType = scanResponse.IsRev3 ? VersionType.Res7Rev3Ble : VersionType.BleStackVersion;

            // Taken from the stored record, and used to find and connect to the group master.
            var groupKey = device.GroupCloudId;
            // The mesh id of the device. The master uses it for maintenance mode and for reading
            // the device's versions.
            var deviceId = device.NetworkAddress.ToDeviceId();

            // Uses the versions that RunSingleUpdate read, so no extra connection is made here.
            DetermineRequiredFirmwareUpdates(fwVersion, applicationFirmware, 
                                                    bleFirmware, extFirmware, 
                                                    out var applicationUpdateRequired,
                                                    out var bleUpdateRequired, 
                                                    out var extUpdateRequired);

            // Versions were read before the call, so an up-to-date device returns before any
            // upload.
            if (!applicationUpdateRequired && !bleUpdateRequired & !extUpdateRequired)
            {
                RespondWithError(string.Format(AppResources.FirmwareAlreadyUpToDate, applicationFirmware.Version));
                _updateCancellationToken = null;
                return;
            }

            try
            {
                // The application image goes over a direct connection to the device.
                if (applicationUpdateRequired)
                {
                    continueUpdates =
                        await UploadOtaFile(accessPointId, applicationFirmware,
                                            fwUpdateViewModel, cancelToken).ConfigureAwait(false);
                    // The install wait runs only after a successful upload. A failed upload skips
                    // it and also blocks BLE and ext.
                    if (continueUpdates)
                    {
                        try
                        {
                            // Install wait that the user can cancel, unlike the other fixed waits.
                            await Task.Delay(ApplicationInstallWait, cancelToken);
                        }
                        catch (OperationCanceledException)
                        {
                            // Returning from inside the try, so the finally block still
                            // unsubscribes and clears the token.
                            SetCancelled(fwUpdateViewModel);
                            return;
                        }
                    }
                        
                }

                if (continueUpdates & 
                    bleUpdateRequired &
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // When no application image was sent, the device is still in maintenance mode
                    // and the master is not contacted.
                    if (applicationUpdateRequired)
                    {
                        // The application restart takes the device out of maintenance mode. It
                        // must be entered again through the master before the BLE image can be
                        // sent.
                        if (!await EnterMaintenanceMode(groupKey, deviceId))
                        {
                            // Without maintenance mode the device cannot take the BLE image, so
                            // the update ends in the state set by MaintenanceModeFailed.
                            MaintenanceModeFailed(fwUpdateViewModel);
                            return;
                        }
                    }
                        
                    // Waits at most 20 s, and continues even if no scan response arrives.
                    await Ble.WaitForScanResponse(
                                                  sw => sw.Id == accessPointId,
                                                  default(CancellationToken), 20000)
                            .ConfigureAwait(false);
                        
                    // A new direct connection for the BLE image. Its result decides whether ext
                    // may follow.
                    continueUpdates = await UploadOtaFile(accessPointId, bleFirmware,
                                                          fwUpdateViewModel, cancelToken);
                    if (continueUpdates)
                    {
                        // A fixed wait for the BLE install. Unlike the application wait, it cannot
                        // be cancelled.
                        await Task.Delay(BleInstallWait).ConfigureAwait(false);
                    }
                }

                if (continueUpdates & extUpdateRequired &
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // The result is ignored. An ext failure is seen only through the view model
                    // state checked next.
                    await UploadOtaFile(accessPointId, extFirmware, fwUpdateViewModel,
                                        cancelToken);
                }

                if (fwUpdateViewModel.State != FirmwareUploadState.Error & 
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // After the restarts, the master must be found again before it can be asked
                    // for the device's versions.
                    await WaitForGroupMaster(groupKey, firstSearchDelay: true)
                        .ConfigureAwait(false);

                    // The device's versions are read through the master, not through a direct
                    // connection to the device.
                    await OnGroupMasterOf(groupKey,
                        // onGroupMasterConnectedTask
                        async (client) =>
                        {
                            // Polls until the BLE version matches or the retries run out. Then the
                            // full version set is compared again.
                            fwVersion = await BleVersionPolling(client, deviceId, bleType, bleFirmware.Version)
                                                .ConfigureAwait(false);
                            // Null means every poll threw, so there is no payload to compare.
                            if (fwVersion == null)
                            {
                                fwUpdateViewModel.State = FirmwareUploadState.Error;
                                fwUpdateViewModel.Error = AppResources.FailedToReadDeviceFirmware;
                                return;
                            }

                            // The full set is compared, so an application or ext mismatch also
                            // fails even when the BLE version matched.
                            DetermineRequiredFirmwareUpdates(fwVersion, applicationFirmware,
                                                             bleFirmware, extFirmware,
                                                             out applicationUpdateRequired,
                                                             out bleUpdateRequired, out extUpdateRequired);
                            if (!applicationUpdateRequired && !bleUpdateRequired && !extUpdateRequired)
                            {
                                // Set before rediscovery, so the new versions are stored even when
                                // the discovery below throws.
                                device.FirmwareVersionPayload = fwVersion;
                                try
                                {
                                    var d = await DiscoverGroupDeviceMainPayloadsAsync(client, device, deviceId);
                                    device = d;
                                }
                                catch(Exception err)
                                {
                                    Log.Error($"Failed to discover the main payloads of {device.NetworkAddress}: {err}");
                                }

                                // Stored without the extra flag that the plain UpdateAsync
                                // overload uses.
                                await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                                // Reported only after the record is saved.
                                fwUpdateViewModel.State = FirmwareUploadState.Completed;
                            }
                            else
                            {
                                // The message lists the versions the master reported for the
                                // device.
                                var fwVersionString = FormatFirmwareVersions(fwVersion.GetValues(true), 3);
                                fwUpdateViewModel.State = FirmwareUploadState.Error;
                                fwUpdateViewModel.Error = String.Format(AppResources.DeviceUpdateFail, fwVersionString);
                            }
                        }, (taskCanceled) =>
                        {
                            // Failing to reach the master after the uploads is reported as a
                            // failed read, not as a failed upload.
                            fwUpdateViewModel.State = FirmwareUploadState.Error;
                            fwUpdateViewModel.Error = AppResources.FailedToReadDeviceFirmware;
                            return TaskTools.NoOp();
                        }).ConfigureAwait(false);
                }
            }
            finally
            {
                fwUpdateViewModel.Updated -= FirmwareViewModel_Updated;
                // Cleared on every exit from the try, including the returns after cancellation and
                // a failed maintenance mode.
                _updateCancellationToken = null;
            }
        }

        /// <summary>
        /// Opens a fresh connection for one upload and returns its result. A connection failure
        /// returns false and sets the view model to Error.
        /// </summary>
        private async Task<bool> UploadOtaFile(Guid accessPointId,
                                               FirmwareData otaFirmware,
                                               FirmwareUpdateStatusViewModel fwUpdateViewModel,
                                               CancellationToken cancelToken)
        {
            // Starts as false, so a failed connection, where the client callback never runs,
            // returns false.
            var continueUpdates = false;
            // Each call opens its own connection. Callers therefore wait for the device to come
            // back after a restart before calling again.
            await Ble.WithConnectionTo(accessPointId,
                // clientTask
                async (client) =>
                {
                    var applicationDataFile = Models.FirmwareRepository.GetFirmwareFile(otaFirmware);
                    AppAnalytics.TrackEvent(new Dictionary<string, string>(){["otaUpload"] = otaFirmware.FileName});
                    Log.Debug("Uploading: " + otaFirmware.FileName);
                    // false selects a direct deploy to the connected device. The file type comes
                    // from the firmware data itself.
                    var success =
                        await UploadFileAsync(client,
                                              applicationDataFile,
                                              otaFirmware.FirmwareType,
                                              fwUpdateViewModel,
                                              cancelToken,
                                              false).ConfigureAwait(false);
                    // Written inside the callback and read after the connection call returns,
                    // which is why a captured local is used.
                    continueUpdates = success;

                    // A cancellation is also put into the view model, so callers see Cancelled and
                    // skip their later steps.
                    if (cancelToken.IsCancellationRequested)
                    {
                        SetCancelled(fwUpdateViewModel);
                    }
                }, (taskCanceled) =>
                {
                    // The view model shows the connection failure, and continueUpdates stays
                    // false.
                    FailedToConnectToDevice(fwUpdateViewModel);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            return continueUpdates;
        }

        /// <summary>
        /// Waits for the group master, then tries up to MaintenanceModeRetries times, 2 s apart.
        /// Returns false if every attempt failed or the master could not be reached.
        /// </summary>
        private async Task<bool> EnterMaintenanceMode(string groupKey, DeviceId deviceId)
        {
            // Stays false unless one attempt succeeds. A master connection failure also leaves it
            // false.
            var maintenanceModeSuccessful = false;
            // The device restarted after its application install, so the master is awaited before
            // connecting to it.
            await WaitForGroupMaster(groupKey, firstSearchDelay: true);
            await OnGroupMasterOf(groupKey, async (client) =>
            {
                var cnt = 0;
                // Only a successful attempt breaks before the delay. Each failed attempt, the last
                // included, is followed by one DelayBetweenAttempts wait, so N failures cost N
                // waits before false is returned.
                while (cnt < MaintenanceModeRetries)
                {
                    try
                    {
                        // The master sends the maintenance mode request to the device with this
                        // id.
                        await client.EnterMaintenanceMode(deviceId).ConfigureAwait(false);
                        maintenanceModeSuccessful = true;
                        break;
                    }
                    catch (NoPacketResponseReceivedException)
                    {
                        // A missing reply counts as a failed attempt and the loop tries again.
                        Log.Debug(
                            $@"Failed to set maintenance mode in device {deviceId}, attempt {cnt + 1}");
                    }
                    catch (Exception error)
                    {
                        // Any other error is also only logged and retried, so no exception leaves
                        // this loop.
                        Log.Debug(
                            $@"Unhandled error while trying to set maintenance mode in device {deviceId}, attempt {cnt + 1}: {error} ");
                    }

                    await Task.Delay(DelayBetweenAttempts).ConfigureAwait(false);
                    cnt++;
                }
            }, (taskCanceled) => TaskTools.NoOp()).ConfigureAwait(false);

            // The failure callback does nothing, so an unreachable master shows only as this false
            // value.
            return maintenanceModeSuccessful;
        }

        /// <summary>
        /// Returns the last payload read, which may not show the expected version. Returns null if
        /// every read failed. Callers must handle both.
        /// </summary>
        private async Task<VersionValuePayload> BleVersionPolling(RedboxBleClient client,
                                                                  DeviceId deviceId,
                                                                  VersionType bletype,
                                                                  NumericVersion expectedBleVersion)
        {
            // Stays null only if every read throws. A read that succeeds but shows an old version
            // replaces it.
            VersionValuePayload fwVersion = null;
            var cnt = 0;
            // Uses the same pattern as the maintenance loop. A matching version breaks before the
            // delay, and every other attempt waits DelayBetweenAttempts.
            while (cnt < BleVersionPollingRetries)
            {
                try
                {
                    // The read goes through the master for the remote device's id. It does not
                    // read the connected device.
                    fwVersion = await client.GetFirmwareVersion(deviceId)
                        .ConfigureAwait(false);

                    // A payload without the BLE key also ends the loop, because
                    // FirmwareRequiresUpdate returns false for missing keys.
                    if (!FirmwareRequiresUpdate(fwVersion.GetValues(true), bletype, expectedBleVersion))
                    {
                        // Stops as soon as the BLE key no longer needs an update.
                        break;
                    }
                }
                catch (NoPacketResponseReceivedException)
                {
                    // A missing reply keeps the payload from the previous attempt, if there was
                    // one.
                    Log.Debug($@"Failed to verify BLE version {deviceId}, attempt {cnt + 1}");
                }
                catch (Exception error)
                {
                    Log.Debug(
                        $@"Unhandled error while trying to verify BLE version  {deviceId}, attempt {cnt + 1}: {error} ");
                }

                // Gives the device more time to finish its BLE install before the next read.
                await Task.Delay(DelayBetweenAttempts).ConfigureAwait(false);
                cnt++;
            }

            // When the retries run out, this can be a payload from an earlier attempt that still
            // shows the old version. The caller's compare then reports the mismatch.
            return fwVersion;
        }

        #endregion
    }
}
