/*
 * Runs a firmware update across a group through its group master. RunUpdate picks one of two paths
 * from the API version of the group master or, if there is none, of the first line-powered device:
 * the 1.x path sends the legacy application and BLE image pair in turn, and the 2.x path sends a
 * single image of the requested type. Both paths refuse to start while _updateCancellationToken is
 * set, create it for the run and null it in a finally block, and report an
 * OperationCanceledException as a "Cancelled" Ready status. Each run first compares stored device
 * versions with the image and stops with an up-to-date message when nothing differs. The 2.x path
 * also chooses a legacy OTA mode, records a pending status on the group and passes the group
 * master to Ble.FwStatusWatchdogAdd.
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
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet;
using ZalviRen.Utils.Threading;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.XModem;

using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;
using Group = ZalviRen.Redbox.Application.Models.ApplicationTypes.Group;
using ApiVersionType = ZalviRen.Redbox.Application.Enums.AirApiVersion;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class FirmwareController
    {
        #region Group

        /// <summary>
        /// Cycles through the group and initiates a firmware update
        /// </summary>
        /// <param name="groupKey"></param>
        /// <param name="firmwareType"></param>
        /// <returns></returns>
        public async Task RunUpdate(string groupKey, RedboxFirmwareType firmwareType)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>{["groupKey"] = groupKey});
            // The group master is looked for among all device models, with no filter on groupKey.
            var gm = Models.Devices.FirstOrDefault(d => d.IsGroupMaster);
            var gmIdKnown = false;
            if (gm == null)
            {
                Log.Info(@"RunUpdate: No GM found, assuming old group.");
                // Without a group master, the first line-powered device decides the API version.
                // With neither, the UI gets a cancelled status and GroupNoDevice.
                var linePoweredDevice = Models.Devices.FirstOrDefault(d => d.IsLinePowered);
                if (linePoweredDevice == null)
                {
                    Log.Error(@"RunUpdate: No GM and no Line device found");
                    SetUiCancellation();
                    RespondWithError(AppResources.GroupNoDevice);
                    return;
                }
                // Devices at or above LaApiMvpApiVersion take the 2.x path; older ones take the
                // 1.x path.
                gmIdKnown = linePoweredDevice.nLaApiVersion >= ApiVersionType.LaApiMvpApiVersion;
            }
            else
            {
                gmIdKnown = gm.nLaApiVersion >= ApiVersionType.LaApiMvpApiVersion;
            }

            if (gmIdKnown)
            {
                await Process2xUpdate(groupKey, firmwareType)
                    .ConfigureAwait(false);
            }
            else
            {
                await Process1xUpdate(groupKey)
                        .ConfigureAwait(false);
            }
        }


        private async Task Process1xUpdate(string groupKey)
        {
            // First throws when no non-switch device has this group key, and the two version
            // lookups throw when the payload lacks either key.
            var groupComm = Models.Devices.First(g => g.GroupCloudId == groupKey && !g.IsSwitch);
            var groupApplicationVersion = groupComm.FirmwareVersionPayload.GetValues()
                .First(f => f.Key == VersionType.ApplicationVersion).Value;
            var groupBleVersion = groupComm.FirmwareVersionPayload.GetValues()
                .First(f => f.Key == VersionType.BleStackVersion).Value;
            Log.Info("RunUpdate(" + groupKey);
            // While another update holds the token, this returns without any response.
            if (CanInitiateFirmwareUpdate())
            {
                // Both legacy images for Res7ProductCode must exist. If either is missing, the UI
                // gets a cancelled status and NoFirmwareFileMatch.
                if(Models.FirmwareRepository.TryGetFirmwareData(
                        RedboxFirmwareType.Res7OtaAppImage,
                        Res7ProductCode, out var applicationFwData) &&
                    Models.FirmwareRepository.TryGetFirmwareData(
                        RedboxFirmwareType.Res7OtaBleImage,
                        Res7ProductCode, out var bleFwData))
                {
                    var groupDevices = Models.Devices.ToList();
                    try
                    {
                        Log.Info("Backing up legacy settings");
                        // Every device model, with no group key filter, backs up its legacy
                        // settings and is saved one by one before the upload starts.
                        foreach (var d in groupDevices)
                        {
                            d.BackupLegacySettings();
                            await this.Models.Devices.UpdateAsync(d).ConfigureAwait(false);
                        }
                        
                        Log.Info($"Running update");
                        // The token is created only here, so Cancel does nothing during the
                        // backups above.
                        _updateCancellationToken = new CancellationTokenSource();
                        await UpdateFirmware1xAsync(groupKey,
                                                    applicationFwData,
                                                    bleFwData,
                                                    _updateCancellationToken.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is reported with a fresh view model in Ready state whose
                        // device count is all device models minus one.
                        var viewModel =
                            new FirmwareUpdateStatusViewModel(groupKey,
                                applicationFwData.Version,
                                bleFwData.Version,
                                groupDevices.Count - 1);
                        viewModel.State = FirmwareUploadState.Ready;
                        viewModel.Error = "Cancelled";
                        Respond("firmware:updateStatus", viewModel);
                        Log.Info($"firmware:updateStatus {viewModel.State}");
                    }
                    finally
                    {
                        // Runs on success, cancel and error alike, so the next RunUpdate can
                        // start.
                        _updateCancellationToken = null;
                    }
                }
                else
                {
                    SetUiCancellation();
                    RespondWithError(AppResources.NoFirmwareFileMatch);
                }
            }
        }

        /// <summary>
        /// Sends the application image and then the BLE image, each in its own group master
        /// session, and only the ones whose version differs on some device. continueUpdates carries
        /// the outcome of the first session into the second. The view model's State then decides
        /// whether the run ends Completed after a fresh discovery.
        /// </summary>
        private async Task UpdateFirmware1xAsync(string groupKey,
                                                 FirmwareData applicationFirmware,
                                                 FirmwareData bleFirmware,
                                                 CancellationToken cancelToken)
        {
            var continueUpdates = true;

            var group = Models.Groups.ById(groupKey);

            // If neither image differs from any device's stored version, the user is told the
            // application version the group already has and nothing is sent.
            DetermineRequiredFirmwareUpdates(applicationFirmware, bleFirmware,
                out var applicationUpdateRequired, out var bleUpdateRequired);

            if (!applicationUpdateRequired && !bleUpdateRequired)
            {
                RespondWithError(string.Format(AppResources.GroupFirmwareAlreadyUpToDate, applicationFirmware.Version));
                return;
            }

            if (applicationUpdateRequired)
            {
                Log.Debug($@"1.x Application update required: {applicationFirmware.FileName}");
            }
            if (bleUpdateRequired)
            {
                Log.Debug($@"1.x BLE update required: {bleFirmware.FileName}");
            }

            var groupDevices = Models.Devices;

            // The view model's device count is every device model minus one. Its Updated events
            // reach the UI until the finally block below unsubscribes the handler.
            var fwUpdateViewModel =
                new FirmwareUpdateStatusViewModel(groupKey,
                                                  applicationFirmware.Version,
                                                  bleFirmware.Version,
                                                  groupDevices.Count() - 1);
            fwUpdateViewModel.Updated += FirmwareViewModel_Updated;
            try
            {
                if (applicationUpdateRequired)
                {
                    await OnGroupMasterOf(groupKey,
                                          // onGroupMasterConnectedTask
                                          async (client) =>
                                          {
                                              // The group is marked not stable and saved before
                                              // the upload starts.
                                              var targetGroup = Models.Groups.First(g => g.CloudId == groupKey);
                                              targetGroup.IsStable = false;
                                              await Models.Groups.UpdateAsync(targetGroup).ConfigureAwait(false);

                                              // Get the file we are transferring
                                              var applicationDataFile =
                                                  Models.FirmwareRepository
                                                        .GetFirmwareFile(
                                                            applicationFirmware);
                                              AppAnalytics.TrackEvent(new Dictionary<string, string>(){["appUpload"] = applicationFirmware.FileName});
                                              Log.Debug("Uploading: " + applicationFirmware.FileName);
                                              // Deploys to the group when there is more than one
                                              // device model, otherwise only to the connected
                                              // device. A false result stops the BLE step.
                                              continueUpdates = await UploadFileAsync(client,
                                                      applicationDataFile,
                                                      RedboxFirmwareType.Res7OtaAppImage,
                                                      fwUpdateViewModel,
                                                      cancelToken,
                                                      groupDevices.Count() > 1)
                                                  .ConfigureAwait(false);

                                              // UploadFileAsync returns true on cancel, so this
                                              // check is what turns a cancel into the Cancelled
                                              // state.
                                              if (cancelToken.IsCancellationRequested)
                                              {
                                                  SetCancelled(fwUpdateViewModel);
                                              }
                                          }, (taskCanceled) =>
                                          {
                                              // A failed connection stops the BLE step and ends
                                              // the run in Error.
                                              continueUpdates = false;
                                              fwUpdateViewModel.State = FirmwareUploadState.Error;
                                              fwUpdateViewModel.Error = AppResources.CouldNotOpenConnectionToGM;
                                              return TaskTools.NoOp();
                                          }).ConfigureAwait(false);
                }

                // & binds tighter than &&, so this reads (continueUpdates & bleUpdateRequired) &&
                // not Cancelled. When no application update ran, continueUpdates is still true and
                // the BLE image is sent on its own.
                if (continueUpdates & bleUpdateRequired &&
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // The group master is awaited again before the second connection is opened.
                    await WaitForGroupMaster(groupKey, true).ConfigureAwait(false);
                    await OnGroupMasterOf(groupKey,
                                          // onGroupMasterConnectedTask
                                          async (client) =>
                                          {
                                              var bleDataFile =
                                                  Models.FirmwareRepository.GetFirmwareFile(
                                                      bleFirmware);

                                              AppAnalytics.TrackEvent(new Dictionary<string, string>(){["bleUpload"] = bleFirmware.FileName});
                                              Log.Debug("Uploading: " + bleFirmware.FileName);
                                              continueUpdates = await UploadFileAsync(client,
                                                      bleDataFile,
                                                      RedboxFirmwareType.Res7OtaBleImage,
                                                      fwUpdateViewModel,
                                                      cancelToken,
                                                      groupDevices.Count() > 1)
                                                  .ConfigureAwait(false);

                                              if (cancelToken.IsCancellationRequested)
                                              {
                                                  SetCancelled(fwUpdateViewModel);
                                              }
                                          }, (taskCanceled) =>
                                          {
                                              // A failed connection here sets Error, which skips
                                              // the completion step below.
                                              fwUpdateViewModel.State = FirmwareUploadState.Error;
                                              fwUpdateViewModel.Error = AppResources.CannotContinueFWUpload;
                                              return TaskTools.NoOp();
                                          }).ConfigureAwait(false);
                }

                // Error or Cancelled from either step skips the final wait and discovery.
                // Otherwise the group is rediscovered and the run is marked Completed.
                if (fwUpdateViewModel.State != FirmwareUploadState.Error &&
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    await WaitForGroupMaster(groupKey, true).ConfigureAwait(false);
                    await DiscoverGroup(groupKey, false, false, true).ConfigureAwait(false);
                    fwUpdateViewModel.State = FirmwareUploadState.Completed;
                }
            }
            finally
            {
                fwUpdateViewModel.Updated -= FirmwareViewModel_Updated;
            }
        }

        /// <summary>
        /// Aggregate over all devices. Each flag is set if any device needs that update; the scan
        /// stops once both are set.
        /// </summary>
        private void DetermineRequiredFirmwareUpdates(FirmwareData applicationFirmware,
            FirmwareData bleFirmware,
            out bool applicationUpdateRequired,
            out bool bleUpdateRequired)
        {
            applicationUpdateRequired = false;
            bleUpdateRequired = false;
            foreach (var d in Models.Devices)
            {
                // Only the legacy ApplicationVersion and BleStackVersion keys are compared, across
                // every device model with no group key filter. A device lacking a key adds nothing
                // to either flag.
                var values = d.FirmwareVersionPayload.GetValues(true);
                applicationUpdateRequired |= FirmwareRequiresUpdate(values,
                    VersionType.ApplicationVersion,
                    applicationFirmware.Version);

                bleUpdateRequired |= FirmwareRequiresUpdate(values,
                    VersionType.BleStackVersion,
                    bleFirmware.Version);

                if (applicationUpdateRequired && bleUpdateRequired)
                {
                    break;
                }
            }
        }

        private async Task Process2xUpdate(string groupKey, RedboxFirmwareType firmwareType)
        {
            // Legacy Res7 images target revision 2 devices and every other type targets revision
            // 3; for example, Res7OtaBleImage gives 2 and Res7Rev3OtaFwBle gives 3.
            var revision = firmwareType == RedboxFirmwareType.Res7OtaAppImage ||
                           firmwareType == RedboxFirmwareType.Res7OtaBleImage
                ? 2
                : 3;
            var Devices = Models.Devices.Where(d => 
                d.GroupCloudId == groupKey && d.IsLinePowered && d.Revision == revision);
            // External chip images are further narrowed to devices that carry that chip's
            // firmware.
            switch (firmwareType)
            {
                case RedboxFirmwareType.Res7Rev3OtaFwStm32L07:
                    Devices = Devices.Where(d => d.HasSTM32L07Firmware);
                    break;
                case RedboxFirmwareType.Res7Rev3OtaFwMaxzonm5:
                    Devices = Devices.Where(d => d.HasMAXZONM5Firmware);
                    break;
            }

            // The product code comes from the first matching device's branch. With no match it is
            // empty, which is logged and still passed to the lookup.
            var productCode = Devices.FirstOrDefault()?.FirmwareProductNumber.AppCodeNumber.Branch.ToString() ?? String.Empty;
            if (String.IsNullOrEmpty(productCode))
            {
                Log.Error($@"No product code for {firmwareType} in group {groupKey}!!!");
            }
            // Refused without any response while another update holds the token.
            if (CanInitiateFirmwareUpdate())
            {
                // The image must exist for this type and product code; otherwise the UI gets a
                // cancelled status and NoFirmwareFileMatch.
                if (Models.FirmwareRepository.TryGetFirmwareData(firmwareType, productCode,
                    out var firmwareVersion))
                {
                    Log.Info($"RunUpdate({groupKey}, {firmwareVersion.Version}");

                    try
                    {
                        _updateCancellationToken = new CancellationTokenSource();
                        await UpdateFirmware2xAsync(groupKey,
                                                    firmwareVersion,
                                                    firmwareType,
                                                    _updateCancellationToken.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is reported with a fresh Ready view model carrying
                        // "Cancelled" and a count of all device models minus one.
                        var groupDevices = Models.Devices;
                        var viewModel = new FirmwareUpdateStatusViewModel(
                                                                          groupKey,
                                                                          firmwareVersion.Version,
                                                                          firmwareType,
                                                                          groupDevices.Count() - 1);
                        viewModel.State = FirmwareUploadState.Ready;
                        viewModel.Error = "Cancelled";
                        Respond("firmware:updateStatus", viewModel);
                        Log.Info($"firmware:updateStatus {viewModel.State}");
                    }
                    finally
                    {
                        // Cleared on every exit so that a later RunUpdate can start.
                        _updateCancellationToken = null;
                    }
                }
                else
                {
                    SetUiCancellation();
                    RespondWithError(AppResources.NoFirmwareFileMatch);
                }
            }
        }

        /// <summary>
        /// Sends one image to the group through its group master. Unless the run ends in Error or
        /// Cancelled, it then records the update as pending on the group and registers the group
        /// master with the firmware status watchdog instead of waiting for the devices here.
        /// </summary>
        private async Task UpdateFirmware2xAsync(string groupKey,
                                                 FirmwareData firmwareVersion,
                                                 RedboxFirmwareType firmwareType,
                                                 CancellationToken cancelToken)
        {
            var group = Models.Groups.ById(groupKey);

            // Line-powered devices among all models, with no group key filter. They are used for
            // the view model count, the API version checks and the pings.
            var groupDevices = Models.Devices.Where(dev => dev.IsLinePowered).ToList();

            VersionType version = VersionType.ApplicationVersion;

            // Picks which stored version key the new image is compared with and later recorded
            // under. Res7Recyd and any unlisted type use ApplicationVersion.
            switch (firmwareType)
            {
                case RedboxFirmwareType.Res7Recyd:
                case RedboxFirmwareType.Res7OtaAppImage:
                    version = VersionType.ApplicationVersion;
                    break;
                case RedboxFirmwareType.Res7Rev3OtaFwApp:
                    version = VersionType.Res7Rev3App;
                    break;
                case RedboxFirmwareType.Res7OtaBleImage:
                    version = VersionType.BleStackVersion;
                    break;
                case RedboxFirmwareType.Res7Rev3OtaFwBle:
                    version = VersionType.Res7Rev3Ble;
                    break;
                case RedboxFirmwareType.Res7Rev3OtaFwStm32L07:
                    version = VersionType.Stm32L07Version;
                    break;
                case RedboxFirmwareType.Res7Rev3OtaFwMaxzonm5:
                    version = VersionType.MaxzonM5Version;
                    break;
                default:
                    version = VersionType.ApplicationVersion;
                    break;
            }
            // True as soon as one line-powered device reports a different version for that key.
            var fileUpdateRequired = DetermineRequiredFirmwareUpdates(firmwareVersion, version);


            var fwUpdateViewModel = new FirmwareUpdateStatusViewModel(groupKey,
                firmwareVersion.Version,
                firmwareType,
                groupDevices.Count() - 1);
            fwUpdateViewModel.Updated += FirmwareViewModel_Updated;
            // Nothing to send: the handler stays attached just long enough for AlreadyUpToDate to
            // reach the UI, then is removed before returning outside the try.
            if (!fileUpdateRequired)
            {
                RespondWithError(string.Format(AppResources.GroupFirmwareAlreadyUpToDate, firmwareVersion.Version));
                fwUpdateViewModel.State = FirmwareUploadState.AlreadyUpToDate;
                fwUpdateViewModel.Updated -= FirmwareViewModel_Updated;
                return;
            }
            var needsOtaLegacyMode = true;

            try
            {
                await OnGroupMasterOf(groupKey,
                    // onGroupMasterConnectedTask
                    async (client) =>
                    {
                        var targetGroup = Models.Groups.First(g => g.CloudId == groupKey);
                        targetGroup.IsStable = false;
                        await Models.Groups.UpdateAsync(targetGroup).ConfigureAwait(false);

                        var firmwareDataFile = Models.FirmwareRepository
                            .GetFirmwareFile(firmwareVersion);
                        AppAnalytics.TrackEvent(new Dictionary<string, string>(){["appUpload"] = firmwareVersion.FileName});
                        Log.Debug("Uploading: " + firmwareVersion.FileName);

                        // A networked group, or one mixing devices below
                        // LaApiOtaRepeaterApiVersion with devices at or above it, always uses
                        // legacy OTA mode.
                        needsOtaLegacyMode = group.IsNetworked;
                        bool newDeviceInGroup = groupDevices.Any(d => d.nLaApiVersion >= ApiVersionType.LaApiOtaRepeaterApiVersion) && 
                            groupDevices.Any(d => d.nLaApiVersion < ApiVersionType.LaApiOtaRepeaterApiVersion);
                        needsOtaLegacyMode = needsOtaLegacyMode || newDeviceInGroup;
                        // Otherwise each device is pinged through the group master. One repeater
                        // reply turns legacy mode off, and with none it stays on; for example, a
                        // non-networked group whose third device pings back as a repeater gets
                        // needsOtaLegacyMode false.
                        if (!needsOtaLegacyMode)
                        {
                            var usesRepeater = false;
                            foreach (var d in groupDevices)
                            {
                                try
                                {
                                    var p = await client.NetworkPing(d.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                                    if (p?.IsRepeater ?? false)
                                    {
                                        usesRepeater = true;
                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Ignore failed pings, they are non-critical here.
                                }
                            }

                            needsOtaLegacyMode = !usesRepeater;
                        }

                        // The boolean result is not used; the outcome is read from
                        // fwUpdateViewModel.State below.
                        await UploadFile2xAsync(client,
                                firmwareDataFile, firmwareType,
                                fwUpdateViewModel, cancelToken,
                                groupDevices.Count() > 1, needsOtaLegacyMode)
                            .ConfigureAwait(false);

                        // UploadFile2xAsync returns true on cancel, so this check is what turns a
                        // cancel into the Cancelled state.
                        if (cancelToken.IsCancellationRequested)
                        {
                            SetCancelled(fwUpdateViewModel);
                        }
                    }, (taskCanceled) =>
                    {
                        // A cancelled connection shows as Cancelled and any other failure as
                        // Error, both with CouldNotOpenConnectionToGM.
                        fwUpdateViewModel.State = taskCanceled
                            ? FirmwareUploadState.Cancelled
                            : FirmwareUploadState.Error;
                        fwUpdateViewModel.Error = AppResources.CouldNotOpenConnectionToGM;
                        return TaskTools.NoOp();
                    }).ConfigureAwait(false);

                if (fwUpdateViewModel.State != FirmwareUploadState.Error &&
                    fwUpdateViewModel.State != FirmwareUploadState.Cancelled)
                {
                    // On success, the group's master gets a pending status holding only the new
                    // version under the key chosen above. The third argument is true exactly when
                    // legacy mode was off.
                    var gm = Models.Devices.FirstOrDefault(dev =>
                        dev.IsGroupMaster && dev.GroupCloudId == groupKey);
                    if(gm != null)
                    {
                        var group_ = Models.Groups.First(g => g.CloudId == groupKey);
                        var fwstatus = VersionValuePayload.FromValues(
                            new Dictionary<VersionType, NumericVersion>()
                            {
                                [version] = firmwareVersion.Version
                            }, true);
                        group_.SetFirmwareUpdateStatusPending(gm.NetworkAddress, fwstatus, !needsOtaLegacyMode);
                        await Models.Groups.UpdateAsync(group_).ConfigureAwait(false);
                        // Every line-powered device model is saved again after the group.
                        var ds = Models.Devices.Where(d=>d.IsLinePowered).ToList();
                        foreach (var d in ds)
                        {
                            await Models.Devices.UpdateAsync(d).ConfigureAwait(false);
                        }
                        // Receives the master's network address, its group key and whether legacy
                        // mode was used.
                        Ble.FwStatusWatchdogAdd(gm.NetworkAddress, gm.GroupCloudId, needsOtaLegacyMode, false);
                    }
                    else
                    {
                        // Without a master in the group, nothing is recorded or watched, yet the
                        // run is still marked Completed below.
                        AppAnalytics.TrackError("Group monitor null", "No group monitor for "+groupKey);
                        Log.Error("No group monitor for "+groupKey);
                    }
                    fwUpdateViewModel.State = FirmwareUploadState.Completed;
                }
            }
            finally
            {
                fwUpdateViewModel.Updated -= FirmwareViewModel_Updated;
            }
        }

        /// <summary>
        /// Follows the same sequence as UploadFileAsync with two differences: stored device
        /// versions are not cleared before a group deploy, and in repeater legacy mode the group
        /// monitor is switched to legacy OTA mode before the deploy. A single-device upload returns
        /// true and leaves the state at Uploading. A cancelled transfer returns true so that the
        /// caller's token check sets Cancelled.
        /// </summary>
        private async Task<bool>
            UploadFile2xAsync(RedboxBleClient client,
                              IFile file,
                              RedboxFirmwareType firmwareType,
                              FirmwareUpdateStatusViewModel viewModel,
                              CancellationToken cancelToken,
                              bool deployToGroup,
                              bool useRepeaterLegacyMode)
        {
            // Upload the OTA file
            var transferSuccessful = await client
                    .InitiateFileUploadAsync(firmwareType)
                    .ConfigureAwait(false);

            // For a group deploy the tag is byte index 1 of the group id's bytes and the timeout
            // is 5; for one device both stay 0.
            byte groupTag = 0;
            byte deployTimeout = 0;
            if (deployToGroup)
            {
                var group = Models.Groups.ById(viewModel.GroupId);
                groupTag = group.GroupId.ToBytes()[1];
                deployTimeout = 5;
            }

            if (transferSuccessful)
            {
                Log.Info("Firmware update initiated");
                viewModel.UpdateProgress(0);
                viewModel.State = FirmwareUploadState.Uploading;
                try
                {
                    transferSuccessful =
                        await client.TransferFirmwareXModemAsync(file,
                                viewModel.UpdateProgress,
                                cancelToken)
                            .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return true;
                }

                if (transferSuccessful)
                {
                    Log.Info("File transfer completed (via XMODEM)");

                    // Only group deploys in legacy mode switch the connected group monitor. A
                    // missing reply is logged as a warning and the deploy still goes ahead.
                    if (deployToGroup & useRepeaterLegacyMode)
                    {
                        try
                        {
                            await client.SetGroupMonitorLegacyOtaMode(DeviceId.RedboxConnectedId, true).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException )
                        {
                            Log.Warn("Failed to enable group monitor legacy OTA mode...");
                        }
                    }


                    // Signal end of upload and issue deploy
                    transferSuccessful =
                        await client
                            .DeployFirmwareAsync(firmwareType,
                                groupTag,
                                deployTimeout,
                                deployToGroup)
                            .ConfigureAwait(false);

                    // Preclone covers the wait in FinalizeDeployAsync, and Cloning follows once
                    // that call returns.
                    if (transferSuccessful & deployToGroup)
                    {
                        viewModel.State = FirmwareUploadState.Preclone;
                        Log.Info("Deploy command issued, deploy pending...");

                        // We need to make sure the GM gets the firmware before the next step.
                        await client.FinalizeDeployAsync(viewModel.UpdateStatusData,
                                deployTimeout)
                            .ConfigureAwait(false);

                        viewModel.State = FirmwareUploadState.Cloning;
                        Log.Info("Device is deploying firmware to group");
                        return true;
                    }

                    if (!deployToGroup)
                    {
                        return true;
                    }
                    // Reached only for a group deploy whose DeployFirmwareAsync returned false.
                    viewModel.State = FirmwareUploadState.Error;
                    viewModel.Error = AppResources.CouldNotDeployFile;
                    return false;
                }

                // The XMODEM transfer returned false.
                viewModel.State = FirmwareUploadState.Error;
                viewModel.Error = AppResources.CouldNotTransferFile;

                return false;
            }

            // InitiateFileUploadAsync returned false, so nothing was sent.
            viewModel.State = FirmwareUploadState.Error;
            viewModel.Error = AppResources.CouldNotInitiateFileUpload;

            return false;
        }

        /// <summary>
        /// Returns true at the first line-powered device model, with no group key filter, whose
        /// stored version for versionType differs from the image. Devices without that key never
        /// cause an update.
        /// </summary>
        private bool DetermineRequiredFirmwareUpdates(FirmwareData firmwareData,
                                                      VersionType versionType)
        {
            foreach (var d in Models.Devices.Where(d => d.IsLinePowered))
            {
                var values = d.FirmwareVersionPayload.GetValues(true);
                if (FirmwareRequiresUpdate(values, versionType, firmwareData.Version))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
