/*
 * Reports which OTA firmware images the repository holds, reads the versions an access point
 * reports over BLE, and checks each line-powered group member through the group master. Any member
 * whose versions differ from the repository's is put into maintenance mode, and the file also
 * holds an upload helper for the group update paths. The static _updateCancellationToken is the
 * one piece of shared state: null means no update is running, CanInitiateFirmwareUpdate tests it,
 * Cancel signals it, and SetCancelled and the update paths clear it. Progress reaches the UI
 * through FirmwareUpdateStatusViewModel.Updated, which FirmwareViewModel_Updated relays as
 * "firmware:updateStatus". An upload always runs InitiateFileUploadAsync, the XMODEM transfer and
 * DeployFirmwareAsync in that order, and adds FinalizeDeployAsync for group deploys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Threading;
using ZalviRen.Utils.XModem;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;

using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;
using Group = ZalviRen.Redbox.Application.Models.ApplicationTypes.Group;

namespace ZalviRen.Redbox.Application.Controllers
{
    /// <summary>
    /// Controller class for Firwmare actions
    /// </summary>
    public partial class FirmwareController : BaseController
    {
        /// <summary>
        /// Product code for Res7
        /// </summary>
        public const string Res7ProductCode = "a0014001";

        /// <summary>
        /// Product code for RPOD
        /// </summary>
        public const string RpodProductCode = "a0010002";

        /// <summary>
        /// Static logger shared by every controller instance and by both partial files of this
        /// class.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<FirmwareController>();

        /// <summary>
        /// Static, so at most one update token exists across all FirmwareController instances.
        /// Process1xUpdate and Process2xUpdate create it and reset it to null in their finally
        /// blocks, and SetCancelled also nulls it.
        /// </summary>
        private static CancellationTokenSource _updateCancellationToken;

        private const int MaintenanceModeTimeout = 30; // seconds
        private const int BleVersionPollingTimeout = 120; // seconds

        private const int DelayBetweenAttempts = 2000; // milliseconds
        private const int MaintenanceModeRetries = 15;
        private const int BleVersionPollingRetries = 60;

        private const int ApplicationInstallWait = 10000; // milliseconds
        private const int BleInstallWait = 25000; // milliseconds

        /// <summary>
        /// Constructor for Models collection
        /// </summary>
        /// <param name="app"></param>
        public FirmwareController(App app) : base(app)
        {
        }

        #region Firmware versions view

        /// <summary>
        /// Returns the firmware files available in OTA folder
        /// </summary>
        /// <param name="groupKey"></param>
        public void Get(string groupKey)
        {
            // Deferred query over the device models. The view model is given the match count minus
            // one, so four devices with this group key give 3.
            var group = Models.Devices.Where(g => g.GroupCloudId == groupKey);
            var rpodFound = false;
            var res7Found = false;
            var rev3Res7Found = false;
            var rev3RpodFound = false;
            var fwVersions = new FirmwareUpdateStatusViewModel(groupKey, group.Count() - 1);
            // The first response only tells the UI that files are being fetched. Error is cleared
            // straight after so that the final response does not repeat this message.
            fwVersions.Error = AppResources.FetchingFilesFromServer;
            Respond("firmware:updateStatus", fwVersions);
            fwVersions.Error = "";

            NumericVersion foundOtaRes7ApplicationFirmware;
            NumericVersion foundOtaRes7BleFirmware;
            // The single & evaluates both lookups even when the first fails, so both out variables
            // are definitely assigned. The later UpdateNewVersions calls read them whatever this
            // condition returned, which a short-circuiting && would not allow to compile.
            if (Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7Rev3OtaFwApp,
                                                                out foundOtaRes7ApplicationFirmware) &
                Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7Rev3OtaFwBle,
                                                                out foundOtaRes7BleFirmware))
            {
                // Only the revision-3 application and BLE slots are filled here; the other four
                // arguments are passed as null.
                fwVersions.UpdateNewVersions(null,
                                             foundOtaRes7ApplicationFirmware,
                                             null,
                                             foundOtaRes7BleFirmware,
                                             null,
                                             null);
                rev3Res7Found = true;
            }

            NumericVersion foundOtaRev1Res7ApplicationFirmware;
            NumericVersion foundOtaRev1Res7BleFirmware;
            if (Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7OtaAppImage,
                                                                out foundOtaRev1Res7ApplicationFirmware) &
                Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7OtaBleImage,
                                                                out foundOtaRev1Res7BleFirmware))
            {
                // Each later block repeats the values held by the earlier out variables and adds
                // its own, so the last block that runs passes the most slots to the view model.
                fwVersions.UpdateNewVersions(foundOtaRev1Res7ApplicationFirmware,
                                             foundOtaRes7ApplicationFirmware,
                                             foundOtaRev1Res7BleFirmware,
                                             foundOtaRes7BleFirmware,
                                             null,
                                             null);
                res7Found = true;
            }

            NumericVersion foundOtaRpodExtFirmware;
            // A Maxzonm5 image sets rev3RpodFound and fills the fifth argument.
            if (Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7Rev3OtaFwMaxzonm5,
                                                                out foundOtaRpodExtFirmware))
            {
                fwVersions.UpdateNewVersions(foundOtaRev1Res7ApplicationFirmware,
                                             foundOtaRes7ApplicationFirmware,
                                             foundOtaRev1Res7BleFirmware,
                                             foundOtaRes7BleFirmware,
                                             foundOtaRpodExtFirmware,
                                             null);
                rev3RpodFound = true;
            }

            NumericVersion foundOtaRes7ExtFirmware;
            // An Stm32L07 image sets rpodFound and fills the sixth argument.
            if (Models.FirmwareRepository.TryGetFirmwareVersion(RedboxFirmwareType.Res7Rev3OtaFwStm32L07,
                                                                out foundOtaRes7ExtFirmware))
            {
                fwVersions.UpdateNewVersions(foundOtaRev1Res7ApplicationFirmware,
                                             foundOtaRes7ApplicationFirmware,
                                             foundOtaRev1Res7BleFirmware,
                                             foundOtaRes7BleFirmware,
                                             foundOtaRpodExtFirmware,
                                             foundOtaRes7ExtFirmware);
                rpodFound = true;
            }

            // The error state is set only when all four lookups failed. If any one succeeded, the
            // response carries the versions found and an empty Error.
            if (!res7Found & !rpodFound & !rev3RpodFound & !rev3Res7Found)
            {
                fwVersions.State = FirmwareUploadState.Error;
                fwVersions.Error = AppResources.ProblemFetchingFilesFromServer;
            }

            // Second and final response, carrying either the versions or the error state set
            // above.
            Respond("firmware:updateStatus", fwVersions);
        }

        /// <summary>
        /// Cancels the update in progress
        /// </summary>
        public void Cancel()
        {
            // The ?. makes this a no-op when no update is running. UploadFileAsync treats an
            // OperationCanceledException from the XMODEM transfer as a cancel, and the update
            // flows check IsCancellationRequested after each upload.
            AppAnalytics.TrackEvent();
            _updateCancellationToken?.Cancel();
        }

        /// <summary>
        /// Besides marking the view model cancelled, this clears the static token, so
        /// CanInitiateFirmwareUpdate returns true again afterwards.
        /// </summary>
        private void SetCancelled(FirmwareUpdateStatusViewModel fwUpdateViewModel)
        {
            fwUpdateViewModel.State = FirmwareUploadState.Cancelled;
            fwUpdateViewModel.Error = AppResources.FirmwareUploadCancelled;
            _updateCancellationToken = null;
        }

        private void MaintenanceModeFailed(FirmwareUpdateStatusViewModel fwUpdateViewModel)
        {
            fwUpdateViewModel.State = FirmwareUploadState.Cancelled;
            fwUpdateViewModel.Error = AppResources.FailedToEnableBle;
        }

        private void FailedToConnectToDevice(FirmwareUpdateStatusViewModel fwUpdateViewModel)
        {
            fwUpdateViewModel.State = FirmwareUploadState.Error;
            fwUpdateViewModel.Error = AppResources.CouldNotConnectToDevice;
        }

        /// <summary>
        /// Uploads one OTA image over an open BLE client. It starts the upload, streams the file by
        /// XMODEM while reporting progress into the view model, then deploys it either to the
        /// connected device alone or, when deployToGroup is set, to the whole group and waits in
        /// FinalizeDeployAsync. It returns true on success and also when the transfer is cancelled,
        /// leaving the caller to check the token. On each failure it sets Error state with a
        /// matching message and returns false.
        /// </summary>
        private async Task<bool> UploadFileAsync(RedboxBleClient client,
                                                 IFile file,
                                                 RedboxFirmwareType firmwareType,
                                                 FirmwareUpdateStatusViewModel viewModel,
                                                 CancellationToken cancelToken,
                                                 bool deployToGroup)
        {
            // Upload the OTA file
            var transferSuccessful = await client
                    .InitiateFileUploadAsync(firmwareType)
                    .ConfigureAwait(false);

            // For a single device the group tag and deploy timeout stay 0. For a group deploy the
            // tag is byte index 1 of the group id's bytes and the timeout is 5, the same value
            // later given to FinalizeDeployAsync.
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
                    // Each progress report from the transfer goes straight to
                    // viewModel.UpdateProgress, which was reset to 0 just above.
                    transferSuccessful =
                        await client.TransferFirmwareXModemAsync(file,
                                                                 viewModel.UpdateProgress,
                                                                 cancelToken)
                                    .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled transfer returns true rather than false, so the caller sets no
                    // error state; it sees cancelToken.IsCancellationRequested instead and calls
                    // SetCancelled.
                    return true;
                }

                if (transferSuccessful)
                {
                    if (deployToGroup)
                    {
                        // Only group deploys clear the stored version payloads of the device
                        // models, and they do so before the deploy command is sent.
                        await NullifyFirmwareInGroup().ConfigureAwait(false);
                    }

                    Log.Info("File transfer completed (via XMODEM)");

                    // Signal end of upload and issue deploy
                    transferSuccessful =
                        await client
                            .DeployFirmwareAsync(firmwareType,
                                                 groupTag,
                                                 deployTimeout,
                                                 deployToGroup)
                            .ConfigureAwait(false);

                    // The single & evaluates both operands, but on bools the result matches &&: it
                    // is true only for a successful group deploy.
                    if (transferSuccessful & deployToGroup)
                    {
                        // Preclone covers the wait in FinalizeDeployAsync, which receives the view
                        // model's UpdateStatusData callback and the same timeout used for the
                        // deploy. The state moves to Cloning only after that call returns.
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
                    else if (!deployToGroup)
                    {
                        viewModel.State = FirmwareUploadState.Cloning;
                        return true;
                    }
                    else
                    {
                        // Reached only for a group deploy whose DeployFirmwareAsync returned
                        // false.
                        viewModel.State = FirmwareUploadState.Error;
                        viewModel.Error = AppResources.CouldNotDeployFile;
                        return false;
                    }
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

        private async Task NullifyFirmwareInGroup()
        {
            // Every device model is cleared, with no group key filter, and the whole set is saved
            // in one UpdateAsync call.
            var devices = this.Models.Devices;
            foreach(var d in devices)
            {
                d.FirmwareVersionPayload = null;
            }
            await this.Models.Devices.UpdateAsync(devices, false).ConfigureAwait(false);
        }

        #region Firmware Upgrade


        private void FirmwareViewModel_Updated(object sender, EventArgs e)
        {
            // Senders of any other type are ignored. Each Updated event from an update view model
            // is pushed to the UI as "firmware:updateStatus" and logged with its state.
            var fwViewModel = (sender as FirmwareUpdateStatusViewModel);
            if (fwViewModel != null)
            {
                Respond("firmware:updateStatus", fwViewModel);
                Log.Info($"firmware:updateStatus {fwViewModel.State}");
            }
        }

        private bool CanInitiateFirmwareUpdate()
        {
            // True only while no update token exists.
            return _updateCancellationToken == null;
        }
        /// <summary>
        /// Pushes a cancelled status to the UI through a throwaway view model when an action is
        /// refused. The handler is attached only around SetCancelled so that its updates are
        /// relayed. SetCancelled also sets _updateCancellationToken to null.
        /// </summary>
        private void SetUiCancellation()
        {
            var viewModel = new FirmwareUpdateStatusViewModel();
            viewModel.Updated += FirmwareViewModel_Updated;
            SetCancelled(viewModel);
            viewModel.Updated -= FirmwareViewModel_Updated;
        }

        /// <summary>
        /// Any difference counts, a downgrade included, and a type the device does not report gives
        /// false. For example, a stored 1.2.3 against a new 1.2.4 returns true, 1.2.3 against 1.2.3
        /// returns false, and no entry for the type returns false.
        /// </summary>
        private static bool FirmwareRequiresUpdate(Dictionary<VersionType, NumericVersion> firmwareVersions,
                                                   VersionType type,
                                                   NumericVersion newVersion)
        {
            if (firmwareVersions.TryGetValue(type, out var oldVersion))
            {
                Log.Debug($"{type}: {oldVersion} -> {newVersion}");
                return oldVersion != newVersion;
            }

            return false;
        }


        #endregion


        #endregion

        #region Fim211 OTA tasks

        #region Individual

        /// <summary>
        /// Reads the current BLE and Application firmware versions from the device
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <returns></returns>
        public async Task CheckVersions(Guid accessPointId)
        {
            AppAnalytics.TrackEvent();
            RedboxDevice scanResponse;
            // While an update holds the token, nothing is read and only RespondAccessPointsFree
            // runs at the end.
            if (CanInitiateFirmwareUpdate())
            {
                RedboxBleClient bleDevice = null;
                // Not connected: the device is looked up in the scan responses and a fresh
                // connection is opened below. If it is not present in ScanResponses, nothing is
                // read and the access points are released.
                if (Ble.ConnectedAccessPointId == Guid.Empty)
                {
                    // Only RedboxDevice scan results can match the id.
                    scanResponse = Models.ScanResponses
                                         .Where(d => d is RedboxDevice)
                                         .Cast<RedboxDevice>()
                                         .FirstOrDefault(sr => sr.Id == accessPointId);

                    if (scanResponse == null)
                    {
                        RespondWithError(AppResources.FailedToReadDevice);
                        RespondAccessPointsFree();
                        return;
                    }

                    // A battery-powered access point is waited on before any connection. If the
                    // wait returns false, the access points are released without a reading.
                    if (!scanResponse.IsLinePowered)
                    {
                        if (!await WaitForBatteryAccessPointWakeUp(scanResponse)
                                .ConfigureAwait(false))
                        {

                            RespondAccessPointsFree();
                            return;
                        }
                    }
                }
                else if (Ble.ConnectedAccessPointId == accessPointId)
                {
                    // Already connected to this access point: the existing client is reused and
                    // PauseCurtsyAndStayConnected keeps it open. The finally block in
                    // readDataFromDevice calls ResetCurtsy on the same client.
                    bleDevice = await Ble.GetRedboxBleClientAsync(accessPointId, true)
                                         .ConfigureAwait(false);
                    bleDevice?.PauseCurtsyAndStayConnected();
                }
                else
                {
                    // Connected to a different access point: the request is refused, and a
                    // cancelled status is also pushed through SetUiCancellation.
                    SetUiCancellation();
                    RespondWithError(AppResources.WrongConnectedID);
                    RespondAccessPointsFree();
                    return;
                }


                // Shared by the reused-connection and fresh-connection branches. It rethrows any
                // failure so each branch can report FailedToReadDevice.
                async Task readDataFromDevice(RedboxBleClient client)
                {
                    try
                    {
                        // Perform blocking read for firmware version (and implicitly firmware responds, requiring no response)

                        var firmwareVersion = await client
                                                    .GetFirmwareVersion(
                                                        DeviceId.RedboxConnectedId)
                                                    .ConfigureAwait(false);

                        var firmwareVersionValues = firmwareVersion
                            .GetValues();
                            // Formats a version as its first three components joined by dots, so
                            // components 2, 1, 5 and 9 give "2.1.5".
                            var versionString = new Func<VersionType, string>((type) => {
                                var nLightPacket = firmwareVersionValues[
                                    type];
                                return String.Join(".",
                                    nLightPacket.Version.Take(3));
                            });
                        var response = new Dictionary<string, string>();
                        
                        // A device reporting BleStackVersion is sent under the Res7OtaBleImage
                        // key. Any other device has its Res7Rev3Ble version sent under the
                        // Res7OtaBleImage's revision-3 counterpart, Res7Rev3OtaFwBle.
                        if (firmwareVersionValues.ContainsKey(VersionType.BleStackVersion))
                        {
                                response[nameof(RedboxFirmwareType.Res7OtaBleImage)] = 
                                    versionString(VersionType.BleStackVersion);
                        }
                        else
                        {
                                response[nameof(RedboxFirmwareType.Res7Rev3OtaFwBle)] =
                                    versionString(VersionType.Res7Rev3Ble);
                        }
                        // External chip versions are added only when the device reports them,
                        // under the keys written here.
                        if (firmwareVersionValues.ContainsKey(VersionType.Stm32L07Version))
                            {
                                response["sTM32L07"] = 
                                    versionString(VersionType.Stm32L07Version);
                            }
                        if (firmwareVersionValues.ContainsKey(VersionType.MaxzonM5Version))
                        {
                                response["mAXZONM5"] =
                                    versionString(VersionType.MaxzonM5Version);
                        }
                        // The UI receives the access point id and a map from firmware key to
                        // version text.
                        this.Respond("accessPoints:versions", new
                        {
                                id=accessPointId,
                                versions = response
                        });
                    }
                    catch (Exception error)
                    {
                        AppAnalytics.TrackException(error, "Failed to read BLE version from device");
                        Log.Error($@"Could not read BLE version from device: {error}");
                        throw error;
                    }
                    finally
                    {
                        // Runs after success and failure alike, undoing the curtsy pause on the
                        // client.
                        client.ResetCurtsy();
                    }
                }

                // bleDevice is non-null only in the already-connected branch when
                // GetRedboxBleClientAsync returned a client. Otherwise a fresh connection is
                // opened below.
                if (bleDevice != null)
                {
                    try
                    {
                        await readDataFromDevice(bleDevice).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        RespondWithError(AppResources.FailedToReadDevice);
                    }
                }
                else
                {
                    // WithConnectionTo opens the connection and runs the read. Its second callback
                    // receives whether the failure was a cancellation, and only a non-cancelled
                    // failure is reported.
                    await Ble.WithConnectionTo(accessPointId,
                                               async (client) =>
                                               {
                                                   await readDataFromDevice(client)
                                                       .ConfigureAwait(false);
                                               },
                                               (taskCanceled) =>
                                               {
                                                   if (!taskCanceled)
                                                   {
                                                       RespondWithError(AppResources
                                                                            .FailedToReadDevice);
                                                   }

                                                   return TaskTools.NoOp();
                                               }).ConfigureAwait(false);
                }
            }

            // Reached by every path that did not return early, including when an update blocked
            // the read.
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Reads the current firmware versions from each device in the group.
        /// </summary>
        /// <param name="groupKey"></param>
        /// <returns></returns>
        public async Task CheckFirmware(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>{["groupKey"] = groupKey});
            var progressName = "deviceProgression";
            var progressInfo = new Dictionary<string, bool> { { progressName, true } };
            // Progress for the single "deviceProgression" step is sent to the UI as
            // "firmware:deviceVersionCheckProgress" for this group. The using block disposes the
            // view model on every exit.
            using (var vm = new GenericProgressViewModel(progressInfo, "firmware:deviceVersionCheckProgress", groupKey))
            {
                vm.Start(progressName);

                // The group master and battery devices are left out; only line-powered members are
                // queried through the group master.
                var linePoweredDevices = Models.Devices
                    .Where(d => d.GroupCloudId == groupKey && d.IsLinePowered && !d.IsGroupMaster)
                    .ToList();

                var totalDevices = linePoweredDevices.Count;
                // With no such devices, the step is marked Skipped without connecting.
                if (totalDevices > 0)
                {
                    // OnGroupMasterOf connects to the group's master and runs the first callback
                    // with its client. The second callback marks the step Failed when that
                    // connection does not succeed.
                    await
                        OnGroupMasterOf(groupKey,
                            // onGroupMasterConnectedTask
                            async (client) =>
                            {
                                var successfulDevices = 0;
                                // Select pairs each device with its zero-based index for the
                                // progress count.
                                foreach (var (groupDevice, index) in linePoweredDevices
                                    .Select((t, v) => (t, v)))
                                {
                                    var device = groupDevice;
                                    var networkAddress = device.NetworkAddress;
                                    var deviceId = networkAddress.ToDeviceId();
                                    try
                                    {
                                        // The refreshed device returned here replaces the local
                                        // copy and is saved before its version payload is read.
                                        device = await DiscoverGroupDeviceMainPayloadsAsync(client,
                                                                                            device,
                                                                                            deviceId)
                                                     .ConfigureAwait(false);

                                        await Models.Devices.UpdateAsync(device)
                                                    .ConfigureAwait(false);
                                        var firmwareVersionValues = device.FirmwareVersionPayload
                                            .GetValues();
                                        var applicationVersion =
                                            firmwareVersionValues
                                                .ContainsKey(
                                                    VersionType.Res7Rev3App)
                                                ? firmwareVersionValues[
                                                    VersionType.Res7Rev3App]
                                                : firmwareVersionValues[
                                                    VersionType.ApplicationVersion];
                                        var fw = firmwareVersionValues
                                            .ContainsKey(
                                                VersionType.Res7Rev3App)
                                            ? firmwareVersionValues[VersionType.Res7Rev3Ble]
                                            : firmwareVersionValues[VersionType.BleStackVersion];
                                        // The repository lookups use the product number's branch
                                        // in lower case.
                                        var product = device.FirmwareProductNumber.AppCodeNumber
                                                            .Branch.ToString().ToLower();
                                        // The && skips the BLE lookup when the application image
                                        // is missing. Both images must exist for the comparison to
                                        // run; when either is missing, the device still counts as
                                        // checked.
                                        if (Models.FirmwareRepository.TryGetFirmwareData(
                                            VersionHelper.GetFirmwareType(
                                                firmwareVersionValues,
                                                VersionHelper.FirmwareCategory.Application),
                                            product,
                                            out var appFwData) &&
                                            Models.FirmwareRepository.TryGetFirmwareData(
                                                VersionHelper.GetFirmwareType(
                                                    firmwareVersionValues,
                                                    VersionHelper.FirmwareCategory.Ble),
                                                product, out var bleFwData))
                                        {
                                            FirmwareData extFwData = null;
                                            // extFwData stays null unless the reported versions
                                            // name an external firmware type.
                                            if (VersionHelper.TryGetExtFirmwareType(
                                                firmwareVersionValues,
                                                out var extFirmwareType))
                                            {
                                                Models.FirmwareRepository.TryGetFirmwareData(
                                                    extFirmwareType.Value, product,
                                                    out extFwData);
                                            }

                                            DetermineRequiredFirmwareUpdates(
                                                device.FirmwareVersionPayload,
                                                appFwData,
                                                bleFwData, extFwData,
                                                out var appUpdateRequired,
                                                out var bleUpdateRequired,
                                                out var extUpdateRequired);

                                            // If any one component is out of date, the device is
                                            // put into maintenance mode through the group master.
                                            // No upload happens here.
                                            if (appUpdateRequired | bleUpdateRequired |
                                                extUpdateRequired)
                                            {
                                                await client.EnterMaintenanceMode(deviceId)
                                                            .ConfigureAwait(false);
                                            }
                                        }

                                        // A device counts as successful once its versions were
                                        // read without an exception, whether or not it needed
                                        // maintenance mode.
                                        successfulDevices++;
                                    }
                                    catch (NoPacketResponseReceivedException)
                                    {
                                        // A device that does not answer is logged and left out of
                                        // successfulDevices, and the loop moves on to the next
                                        // device.
                                        Log.Debug($@"Failed to check FW version of {networkAddress}");
                                    }
                                    catch (Exception error)
                                    {
                                        Log.Debug(
                                            $@"Unhandled error while trying to check FW version of {networkAddress}: {error}");
                                    }
                                    finally
                                    {
                                        // Progress advances after every device, failed or not; the
                                        // third of five devices reports 3 of 5.
                                        vm.SetProgress(progressName, index + 1, totalDevices);
                                    }
                                }


                                // The step ends in Success only when every device was checked; a
                                // single failure makes the whole step Failed.
                                vm.Finish(progressName,
                                    successfulDevices == totalDevices
                                        ? ProgressState.Success
                                            : ProgressState.Failed);
                            }, (taskCanceled) =>
                            {
                                vm.Finish(progressName, ProgressState.Failed);
                                return TaskTools.NoOp();
                            }).ConfigureAwait(false);
                    // Returning here means the Skipped state below applies only when there are no
                    // devices to check.
                    return;
                }

                vm.Finish(progressName, ProgressState.Skipped);
            }
        }

        /// <summary>
        /// Compares the stored version of each component with the repository image. A device
        /// reporting Res7Rev3App is judged by the revision-3 application and BLE entries; all
        /// others are judged by ApplicationVersion and BleStackVersion. An external image is
        /// compared against Stm32L07Version when its type is Res7Rev3OtaFwStm32L07 and against
        /// MaxzonM5Version otherwise. With no external image, extUpdateRequired stays false.
        /// </summary>
        private void DetermineRequiredFirmwareUpdates(VersionValuePayload version,
                                                      FirmwareData applicationFirmware,
                                                      FirmwareData bleFirmware,
                                                      FirmwareData extFirmware,
                                                      out bool applicationUpdateRequired,
                                                      out bool bleUpdateRequired,
                                                      out bool extUpdateRequired)
        {
            var firmwareVersions = version.GetValues(true);
            var appVersionType = VersionType.ApplicationVersion;
            var bleVersionType = VersionType.BleStackVersion;
            if (firmwareVersions.ContainsKey(VersionType.Res7Rev3App))
            {
                appVersionType = VersionType.Res7Rev3App;
                bleVersionType = VersionType.Res7Rev3Ble;
            }
            applicationUpdateRequired = FirmwareRequiresUpdate(firmwareVersions, appVersionType,
                                                               applicationFirmware.Version);

            bleUpdateRequired = FirmwareRequiresUpdate(firmwareVersions, bleVersionType,
                                                       bleFirmware.Version);

            extUpdateRequired = false;
            if (extFirmware != null)
            {
                var extVersionType =
                    extFirmware.FirmwareType == RedboxFirmwareType.Res7Rev3OtaFwStm32L07
                        ? VersionType.Stm32L07Version
                        : VersionType.MaxzonM5Version;

                extUpdateRequired = FirmwareRequiresUpdate(firmwareVersions, extVersionType,
                                                           extFirmware.Version);
            }
        }
        #endregion
        #endregion

    }
}
