/*
 * Runs over-the-air firmware updates for WRC devices over BLE, and lists and downloads the
 * firmware files kept in the local cache. UpdateSingleDevice, UpdateSingleProvisionedDevice and
 * UpdateGroupDevice each build a scan predicate and a passcode and pass them to
 * UpdateSingleDeviceProcess. That method finds the device, compares its versions with the cached
 * files, and runs UploadFile once per out-of-date file as a cancellable task, then rescans to
 * confirm the new version. UploadFile streams the file in MTU-sized chunks, retrying chunks and
 * rewinding to offsets the device reports. All progress is kept in the shared _progress list,
 * which is sent whole with every "firmwareDeviceUpdate:progress" event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.nLight;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.XModem;
using ZalviRen.Utils.Network;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.WRC.Core;
using Newtonsoft.Json;
using FirmwareDictionary = System.Collections.Generic.Dictionary<ZalviRen.Redbox.Application.Models.WrcFirmwareType, ZalviRen.Redbox.Application.Models.WrcFirmwareData>;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    /// <summary>
    /// Holds the progress list for the update in progress, so the upload steps and the final
    /// verification report through the same entries.
    /// </summary>
    public class FirmwareController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<FirmwareController>();

        /// <summary>
        /// Reply timeout for the start, info, chunk, abort and activate commands; only FinishOta
        /// waits longer.
        /// </summary>
        private const int DefaultOtaResponseTimeoutMilliseconds = 2000;

        /// <summary>
        /// Used both as the scan timeout when looking for the device and as the wait for the device
        /// to verify the finished file.
        /// </summary>
        private const int OtaFileVerifyTimeoutMilliseconds = 5000;

        /// <summary>
        /// Number of fetch attempts made by Download before it reports failure.
        /// </summary>
        private const int FirmwareDownloadTries = 3;

        // The nRF52832 requires a multiple of 4 less than the MTU minus 7 for L2CAP and GATT overhead
        private const int MaxBleFilePayloadSize = 240; // ~253 max empirical MTU (239)
        private const int DefaultBleFilePayloadSize = 176; // Empirical size, verified to work with 191 MTU (184)
        private const int MinBleFilePayloadSize = 16; // Corresponds to MTU 23 in BLE spec
        /// <summary>
        /// Bytes taken off the reported MTU before rounding the payload down to a multiple of 4.
        /// </summary>
        private const int MtuMargin = 7;

        /// <summary>
        /// Each entry is one file's progress; UploadFile changes the entry it is given in place, so
        /// every later Respond call sends the current state of all files.
        /// </summary>
        private List<FirmwareOtaProgress> _progress  = new List<FirmwareOtaProgress>();

        public FirmwareController(App app) : base(app)
        {
        }

        /// <summary>
        /// Performs firmware update over the air (OTA) on a single device in advertising state (i.e.: unprovisioned).
        /// Advertising devices may have any firmware version including none so may require both stack and application updates.
        /// OTA progress is reported to the front end in the "firmwareDeviceUpdate:progress" event.
        /// </summary>
        public async Task UpdateSingleDevice(Guid accessPointId)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string> { { "accessPointId", accessPointId.ToString() } });
            WrcJalrotraConfigDevice foundDevice = null;
            Predicate<WrcJalrotraConfigDevice> filter = sr => sr.Id == accessPointId;
            // The known-peripheral lookup happens only while an access point is connected;
            // otherwise foundDevice stays null and UpdateSingleDeviceProcess scans for the device
            // with the filter instead.
            if (Ble.ConnectedAccessPointId != Guid.Empty && !Ble.WrcJalrotraConfigPeripherals.TryGetValue(accessPointId, out foundDevice))
            {
                // Replaces the list so the front end sees only this not-found result.
                _progress = new List<FirmwareOtaProgress>{new FirmwareOtaProgress(accessPointId, WrcFirmwareStatus.DeviceNotFound) };
                Respond("firmwareDeviceUpdate:progress", _progress);
                return;
            }

            await UpdateSingleDeviceProcess(filter, DefaultPasscode, accessPointId, foundDevice).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs firmware update over the air (OTA) on a single device that is already provisioned in a group.
        /// Mesh provisioning requires the device Passcode so this is required as a parameter to the function.
        /// OTA progress is reported to the front end in the "firmwareDeviceUpdate:progress" event.
        /// </summary>
        public async Task UpdateSingleProvisionedDevice(Guid deviceId, byte[] passcode, string siteId)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string> { { "siteId", siteId }, { "deviceId", deviceId.ToString() } });
            var device = Models.WrcDevices.ById(deviceId.ToString());
            // Builds the 16-bit device id from the primary unicast address bytes in reverse order;
            // for bytes 0x12,0x34 the reversal gives 0x34,0x12, which a little-endian BitConverter
            // reads as 0x1234.
            var intDeviceId = BitConverter.ToUInt16(device.PrimaryUnicastAddress.ToBytes().Reverse().ToArray(), 0);

            // The site id in the scan response is formatted as four lowercase hex digits, so a
            // SiteId of 0x00AB matches only the string "00ab".
            Predicate<WrcJalrotraConfigDevice> filter = sr => sr.WrcInfo.DeviceId == intDeviceId && sr.WrcInfo.SiteId.ToString("x4") == siteId;

            await UpdateSingleDeviceProcess(filter, passcode, deviceId, null, device).ConfigureAwait(false);
        }

        private async Task UpdateSingleDeviceProcess(
            Predicate<WrcJalrotraConfigDevice> advertisementPredicate,
            byte[] passcode,
            Guid id,
            WrcJalrotraConfigDevice bleDevice = null, WrcDevice device = null)
        {
            // Starts a fresh progress list, so entries from an earlier update are not sent again.
            _progress = new List<FirmwareOtaProgress>();
            if (bleDevice == null)
            {
                // When no device was passed in, waits up to OtaFileVerifyTimeoutMilliseconds for a
                // scan response that matches the predicate.
                bleDevice = await Ble.WaitForWrcJalrotraConfigScanResponseDevice(advertisementPredicate, OtaFileVerifyTimeoutMilliseconds)
                    .ConfigureAwait(false);
            }

            if (bleDevice == null)
            {
                _progress.Add(new FirmwareOtaProgress(id, WrcFirmwareStatus.DeviceNotFound));
                Respond("firmwareDeviceUpdate:progress", _progress);
                return;
            }

            var accessPointId = bleDevice.Id;
            // The device type is formatted as four hex digits to form the repository key; the
            // versions become strings so they can be compared with RawVersion.
            var deviceType = bleDevice.WrcInfo.DeviceType.ToString("x4");
            var appVersion = bleDevice.WrcInfo.AppVersion.ToString();
            var stackVersion = bleDevice.WrcInfo.StackVersion.ToString();

            // The cache is loaded before the repository lookup, which reads from it.
            Models.FirmwareCache.LoadCache("wrc");
            if (!Models.FirmwareRepository.TryGetWrcFirmwareData(Models.FirmwareCache, deviceType,
                out FirmwareDictionary firmware))
            {
                _progress.Add(new FirmwareOtaProgress(accessPointId, WrcFirmwareStatus.NoFilesAvailable));
                Respond("firmwareDeviceUpdate:progress", _progress);

                Log.Info($"No firmware files available for device type {deviceType}, " +
                         $"user needs to manually download the files.");
                return;
            }

            // Files are queued with the application first and the stack second, and they are
            // uploaded in that order.
            var updateList = new List<WrcFirmwareData>();

            // Prepare a list of updates that are not up to date
            if (firmware.TryGetValue(WrcFirmwareType.Application, out var update) &&
                !update.Version.RawVersion.Equals(appVersion))
            {
                Log.Info($"Application needs updating.  Device has version {appVersion}, {update.Version.RawVersion} available");
                _progress.Add(new FirmwareOtaProgress(accessPointId, WrcFirmwareStatus.OtaPending));
                updateList.Add(update);
            }
            else
            {
                // update can be null here when no application file exists, hence the
                // null-conditional access in the log.
                Log.Info($"Application doesn't need updating.  Device has version {appVersion}, {update?.Version.RawVersion} available");
            }

            if (firmware.TryGetValue(WrcFirmwareType.SoftDevice, out update) &&
                !update.Version.RawVersion.Equals(stackVersion))
            {
                Log.Info($"Stack needs updating.  Device has version {stackVersion}, {update.Version.RawVersion} available");
                // Stack entries are tagged SoftDevice; application entries use the constructor's
                // default Application type, which is how each upload later finds its own entry.
                _progress.Add(new FirmwareOtaProgress(accessPointId, WrcFirmwareStatus.OtaPending,
                    fileType: WrcFirmwareType.SoftDevice));
                updateList.Add(update);
            }

            if (updateList.Count == 0)
            {
                _progress.Add(new FirmwareOtaProgress(accessPointId, WrcFirmwareStatus.DeviceIsUpToDate));
                Respond("firmwareDeviceUpdate:progress", _progress);

                Log.Info($"Device is up-to-date.");
                return;
            }

            foreach (var update2 in updateList)
            {
                var otaSuccess = WrcFirmwareStatus.Failed;
                var tokenSource = new CancellationTokenSource();
                // The list was reset at the start and each file type is added at most once, so
                // this finds the pending entry for this file.
                var uploadProgress = _progress.First(p => p.FileType == (byte)update2.FirmwareType);
                // Registering the task with App returns the id that CancelUpdateDevice later
                // passes back to cancel tokenSource.
                var fileTransfer = UploadFile(accessPointId, update2, uploadProgress, tokenSource.Token, passcode);
                var guid = App.RegisterCancellableTask(fileTransfer, tokenSource);
                uploadProgress.CancellationId = guid.ToString();
                uploadProgress.Status = (int)WrcFirmwareStatus.OtaInProgress;

                Respond("firmwareDeviceUpdate:progress", _progress);

                try
                {
                    // A false result means the upload did not finish; the whole process stops here
                    // without verifying or trying the next file, and UploadFile has already
                    // reported the status.
                    if (await fileTransfer.ConfigureAwait(false))
                    {
                        //Delay to allow the firmware version to be updated prior to reading it
                        await Task.Delay(15000).ConfigureAwait(false);

                        // Rescans for the same access point to read the firmware versions the
                        // device now advertises.
                        var newDevice = await Ble
                            .WaitForVerifiedWrcJalrotraConfigScanResponseDevice(sr => sr.Id == accessPointId)
                            .ConfigureAwait(false);

                        var fwVersion = new NumericVersion("0.0.0.0", false);
                        if (newDevice != null)
                        {
                            fwVersion = update2.FirmwareType == WrcFirmwareType.Application
                                ? newDevice.AppVersion
                                : newDevice.StackVersion;
                            Log.Info($"FW version from scan response: {fwVersion.RawVersion}");

                            // Success requires the advertised version to equal the uploaded file's
                            // version exactly.
                            if (update2.Version == fwVersion)
                            {
                                otaSuccess = WrcFirmwareStatus.Succeeded;

                                if (device != null)
                                {
                                    // Only provisioned updates pass a stored device, so only those
                                    // write the new version back to the device record.
                                    var newDeviceVersion = new Version(fwVersion.RawVersion);
                                    if (update2.FirmwareType == WrcFirmwareType.Application)
                                    {
                                        device.ApplicationVersion = newDeviceVersion;
                                    }
                                    else
                                    {
                                        device.StackVersion = newDeviceVersion;
                                    }

                                    // Saves the new version without overwriting changes made
                                    // locally.
                                    await Models.WrcDevices.UpdateAsync(device, overwriteLocalChanges: false).ConfigureAwait(false);
                                }
                            }
                        }

                        uploadProgress.Status = (int)otaSuccess;
                        Respond("firmwareDeviceUpdate:progress", _progress);
                        Log.Info($"Ota status: {otaSuccess}, File type: {update2.FirmwareType}, Device Version: {fwVersion.RawVersion}, " +
                                 $"Expected version: {update2.Version.RawVersion}");
                    }
                    else //cancelled
                    {
                        return;
                    }
                }
                catch (TaskCanceledException)
                {
                }

                // Stops at the first file that did not succeed, so the stack is not updated after
                // a failed application update.
                if (otaSuccess != WrcFirmwareStatus.Succeeded)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sends command from client to force device to enable the Jalrotra config service.
        /// </summary>
        private async Task<bool> WakeupProvisionedDevice(string groupId, string deviceId)
        {
            // Stays false unless the proxy client callback runs and the device accepts the GATT
            // mode change.
            var succeeded = false;
            var group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId);
            var smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            var device = Models.WrcDevices.Where(d => d.GroupCloudId == groupId && d.CloudId == deviceId)
                .FirstOrDefault();

            // Connects to the group's configurator through the mesh proxy and asks the device,
            // from the smartphone's unicast address, to switch its Jalrotra config GATT service to
            // Limited so it can be found by scanning.
            await OnWrcConfigurator(
                group,
                client: async (BleMeshProxyClient client, UnicastAddress configuratorAddress) =>
                {
                    var response = await client
                        .SetJalrotraConfigGATTMode(smartphoneDeviceAddress, device.PrimaryUnicastAddress, JalrotraConfigGATTState.Limited)
                        .ConfigureAwait(false);
                    succeeded = response;
                },
                complete: _ => TaskTools.NoOp())
                .ConfigureAwait(false);

            return succeeded;
        }

        /// <summary>
        /// Performs firmware update over the air (OTA) on a device provisioned in a group, after waking it up.
        /// OTA progress is reported to the front end in the "firmwareDeviceUpdate:progress" event.
        /// </summary>
        public async Task UpdateGroupDevice(Guid groupId, Guid deviceId)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string> { { "groupId", groupId.ToString() }, { "deviceId", deviceId.ToString() } });
            // Waking the device first makes it advertise the config service that
            // UpdateSingleProvisionedDevice scans for.
            var succeeded = await WakeupProvisionedDevice(groupId.ToString(), deviceId.ToString()).ConfigureAwait(false);
            var group = Models.WrcGroups.FirstOrDefault(g => g.CloudId == groupId.ToString());

            // The TryGetValue result is not checked; when the group has no passcode, code keeps
            // its default and the conversion below decides whether the update goes ahead.
            Models.WrcGroupPasscodes.TryGetValue(group.CloudId, out var code);
            var convertedPasscodeSucceeded = TryConvertPasscodeToBytes(code, out var passcode);

            if (succeeded && convertedPasscodeSucceeded)
            {
                // The group's SiteId goes into the scan filter that matches the device's
                // advertised site.
                await UpdateSingleProvisionedDevice(deviceId, passcode, group.SiteId).ConfigureAwait(false);
            }
            else
            {
                // Appends to the existing list rather than replacing it, so earlier entries are
                // sent along with this failure.
                _progress.Add(new FirmwareOtaProgress(deviceId, WrcFirmwareStatus.Failed));
                Respond("firmwareDeviceUpdate:progress", _progress);
            }
        }

        /// <summary>
        /// Connects to the device with the passcode and runs the OTA exchange: start, info query,
        /// chunked raw data, FinishOta, then ActivateAndReset. It returns true only when the device
        /// acknowledges activation.
        /// </summary>
        private async Task<bool> UploadFile(Guid accessPointId, WrcFirmwareData firmwareData,
            FirmwareOtaProgress uploadProgress, CancellationToken token, byte[] passCode)
        {
            var succeeded = false;
            // Set once the client callback is entered, so the complete callback can tell a
            // cancellation after connecting from a failure to connect.
            var connected = false;
            await OnWrcJalrotraConfigDevice(
                    accessPointId,
                    passCode,
                    client: async (WrcJalrotraConfigClient client) =>
                    {
                        connected = true;
                        uploadProgress.Status = (int)WrcFirmwareStatus.OtaInProgress;
                        Respond("firmwareDeviceUpdate:progress", _progress);

                        Actions action = Actions.StartStackUpdate;
                        if (firmwareData.FirmwareType == WrcFirmwareType.Application)
                            action = Actions.StartAppUpdate;
                        await client.SendWrcJalrotraConfigAction(action).ConfigureAwait(false);
                        var startResponse = await client.WaitForResponse(DefaultOtaResponseTimeoutMilliseconds)
                            .ConfigureAwait(false);
                        // Returning here skips the failure handling at the end, so the status
                        // stays OtaStartFailed.
                        if (startResponse.ActionStatus != DeviceAcks.OtaStartAck)
                        {
                            uploadProgress.Status = (int)WrcFirmwareStatus.OtaStartFailed;
                            Respond("firmwareDeviceUpdate:progress", _progress);

                            return;
                        }

                        // The default size is used when the device does not answer the info query
                        // with OtaInfoAck.
                        var bleFilePayloadSize = DefaultBleFilePayloadSize;
                        await client.SendWrcJalrotraConfigAction(Actions.QueryWrcInfo).ConfigureAwait(false);
                        startResponse = await client.WaitForResponse(DefaultOtaResponseTimeoutMilliseconds)
                            .ConfigureAwait(false);
                        if (startResponse.ActionStatus == DeviceAcks.OtaInfoAck)
                        {
                            // The payload is the MTU minus 7, rounded down to a multiple of 4 and
                            // clamped to 16..240; MTU 100 gives 93 and then 92, MTU 247 gives 240,
                            // and MTU 23 gives 16.
                            var currentPayloadSize = (startResponse.MtuSize - MtuMargin) / 4 * 4;
                            if (currentPayloadSize >= MaxBleFilePayloadSize)
                                bleFilePayloadSize = MaxBleFilePayloadSize;
                            else if (currentPayloadSize < MinBleFilePayloadSize)
                                bleFilePayloadSize = MinBleFilePayloadSize;
                            else
                                bleFilePayloadSize = currentPayloadSize;

                            Log.Info($"Received Mtu Size: {startResponse.MtuSize}  bleFilePayloadSize: {bleFilePayloadSize}");
                        }

                        // Fetches the file contents from the cache for this firmware entry.
                        var fwFile =
                            Models.FirmwareRepository.GetWrcFirmwareFile(Models.FirmwareCache, firmwareData);

                        var fileLen = fwFile.Length;
                        var offset = 0;
                        var completion = 0;
                        var abort = false;
                        // Counts every resend across the whole file and is used only for logging.
                        var retryCount = 0;

                        while (offset < fileLen && !abort)
                        {
                            // Cancellation is checked once per chunk: the device is told to abort,
                            // its reply is awaited, and then the token throws
                            // OperationCanceledException.
                            if (token.IsCancellationRequested)
                            {
                                await client.SendWrcJalrotraConfigAction(Actions.AbortOta).ConfigureAwait(false);
                                await client.WaitForResponse(DefaultOtaResponseTimeoutMilliseconds)
                                    .ConfigureAwait(false);
                                token.ThrowIfCancellationRequested();
                            }

                            // The last chunk may be shorter; a 1000-byte file with 176-byte
                            // payloads is sent at offsets 0, 176, …, 880, with a final chunk of
                            // 120 bytes.
                            var len = Math.Min(bleFilePayloadSize, fileLen - offset);
                            var fwBytes = fwFile.GetBytes(offset, len);

                            // Each chunk gets up to three sends: the first try plus two retries.
                            for (var retries = 0; retries <= 2; ++retries)
                            {
                                if (retries > 0) ++retryCount;
                                Log.Info($"Sending {len} bytes at offset {offset:X4}");
                                await client.SendWrcJalrotraConfigRawData(offset, fwBytes).ConfigureAwait(false);
                                startResponse = await client.WaitForResponse(DefaultOtaResponseTimeoutMilliseconds)
                                    .ConfigureAwait(false);

                                if (startResponse.ActionStatus == DeviceAcks.OtaRawDataAck)
                                {
                                    // success
                                    break;
                                }

                                if (startResponse.ActionStatus == DeviceAcks.OtaMissedPacket)
                                {
                                    // byte offset in current restart "hole" within the file,
                                    // can be less than expected, should never be more, and should always
                                    // be a multiple of the packet size (bleFilePayloadSize)
                                    var returnedOffset = startResponse.RestartOffset;

                                    // With a 176-byte payload and a current offset of 528, a
                                    // reported offset of 352 is accepted, while 360 (not a
                                    // multiple) or 704 (past the current offset) aborts the
                                    // transfer.
                                    if (returnedOffset < 0 || returnedOffset > offset || returnedOffset % bleFilePayloadSize != 0)
                                    {
                                        Log.Error($"OTA Missed Packet offset ({returnedOffset:X4}) invalid, Abort");
                                        abort = true;
                                        break;
                                    }

                                    // Rewinding resends from the reported offset and resets the
                                    // retry counter, so each rewind gets a fresh set of retries.
                                    // len is recomputed here, so the offset advance after the
                                    // loop uses the length of the chunk that is resent.
                                    if (returnedOffset != offset)
                                    {
                                        offset = returnedOffset;
                                        len = Math.Min(bleFilePayloadSize, fileLen - offset);
                                        fwBytes = fwFile.GetBytes(offset, len);
                                        // The loop increment then makes retries 1, so the rewound
                                        // chunk is sent with retries at 1 and 2; a missed-packet
                                        // report at the current offset counts as an ordinary
                                        // retry.
                                        retries = 0; // restart retry countdown (2 retries)
                                    }

                                    Log.Info($"OTA Missed Packet retry, offset ({returnedOffset:X4}) {retryCount}");
                                }
                                else if (startResponse.ActionStatus == DeviceAcks.ResponseTimeout)
                                {
                                    // A timeout is logged and the chunk is sent again on the next
                                    // pass of the loop.
                                    Log.Error($"OTA Raw Data Response timed out");
                                }
                                else
                                {
                                    if (startResponse.ActionStatus == DeviceAcks.OtaRawDataNak)
                                        Log.Error($"OTA Raw Data Nack, Abort");
                                    else
                                        Log.Error($"OTA Raw Data Unknown Response {startResponse.ActionStatus}, Abort");
                                    abort = true;
                                    break;
                                }

                                // Only the third attempt without an ack sets abort; an acked chunk
                                // breaks out before reaching this line.
                                abort = retries == 2;
                            }

                            // The offset is also advanced on abort; the while condition then stops
                            // the loop.
                            offset += len;
                            // Integer percentage: offset 880 of 1000 gives 88. An event is sent
                            // only when the percentage rises, which limits how many events the
                            // front end receives.
                            var newCompletionValue = ((offset * 100) / fileLen);
                            if (newCompletionValue
                                > completion)
                            {
                                completion = (offset * 100) / fileLen;
                                uploadProgress.Completion = completion;
                                Respond("firmwareDeviceUpdate:progress", _progress);
                            }
                        }
                        Log.Info($"Total retry count: {retryCount}");

                        if (abort)
                        {
                            uploadProgress.Status = (int)WrcFirmwareStatus.OtaFinishFailed;
                        }
                        else
                        {
                            await client.SendWrcJalrotraConfigAction(Actions.FinishOta).ConfigureAwait(false);
                            // Verification uses the longer timeout because the device checks the
                            // whole file before replying.
                            startResponse = await client.WaitForResponse(OtaFileVerifyTimeoutMilliseconds)
                                .ConfigureAwait(false);

                            if (startResponse.ActionStatus == DeviceAcks.OtaVerify)
                            {
                                await client.SendWrcJalrotraConfigAction(Actions.ActivateAndReset).ConfigureAwait(false);
                                startResponse = await client.WaitForResponse(DefaultOtaResponseTimeoutMilliseconds)
                                    .ConfigureAwait(false);
                                if (startResponse.ActionStatus == DeviceAcks.OtaActivationSuccess)
                                {
                                    succeeded = true;
                                }
                            }
                        }

                        // Clearing the id tells the front end the upload can no longer be
                        // cancelled.
                        uploadProgress.CancellationId = null;
                        // Covers an aborted transfer, a missing OtaVerify and a failed activation
                        // alike.
                        if (!succeeded)
                        {
                            uploadProgress.Status =(int)WrcFirmwareStatus.OtaFinishFailed;
                            Respond("firmwareDeviceUpdate:progress", _progress);

                        }
                    },
                    complete: (bool taskCancelled) =>
                    {
                        // Sets the status to Failed, or to TaskCanceled only when the task was
                        // cancelled after the client callback had started.
                        uploadProgress.Status = (int)WrcFirmwareStatus.Failed;
                        if (taskCancelled & connected)
                        {
                            uploadProgress.Status = (int)WrcFirmwareStatus.TaskCanceled;
                        }
                        Respond("firmwareDeviceUpdate:progress", _progress);
                        return TaskTools.NoOp();
                    },
                    includeSecondChanceConnection: false)
                .ConfigureAwait(false);
            return succeeded;
        }

        public async Task CancelUpdateDevice(string cancellationId)
        {
            AppAnalytics.TrackWrcEvent();
            // Guid.Parse throws on a malformed id; the cancelled event is sent only after the task
            // has finished cancelling.
            await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);
            Respond("firmware:deviceUpdateCanceledByUser", new { cancellationId });
        }

        public void Get()
        {
            // Reloads the cache so the versions reported reflect the files on disk.
            Models.FirmwareCache.LoadCache("wrc");
            Respond("firmware:downloaded", Models.FirmwareRepository.GetWrcFirmwareVersions(Models.FirmwareCache));
        }

        public async Task Download()
        {
            AppAnalytics.TrackWrcEvent();

            // Without cloud or internet access, CheckCloudConnection has already sent the error
            // progress event.
            if (!CheckCloudConnection())
            {
                return;
            }

            Models.FirmwareCache.LoadCache("wrc");

            bool downloadSuccessful = false;
            // Each failed fetch is logged and tracked, and the loop tries again until
            // FirmwareDownloadTries attempts are used up; the first success breaks out.
            for (var i = 0; i < FirmwareDownloadTries; i++)
            {
                try
                {
                    await FirmwareRepository.FetchWrcFirmwareFilesAsync(
                        Models.FirmwareCache,
                        (completion, status) => Respond("firmwareDownload:progress", completion, status))
                        .ConfigureAwait(false);

                    downloadSuccessful = true;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Firmware download error");
                    Log.Error($"Could not download WRC firmware {ex.Message}");
                    continue;
                }

                break;
            }

            // Status 0 means success and -1 means every attempt failed; a completion of 100 is
            // sent in both cases so the front end can end its progress display.
            var downloadStatus = downloadSuccessful ? 0 : -1;
            Respond("firmwareDownload:progress", 100, downloadStatus);
            Respond("firmware:downloaded", Models.FirmwareRepository.GetWrcFirmwareVersions(Models.FirmwareCache));
        }

        private bool CheckCloudConnection()
        {
            // Either server or general internet access is enough to try a download.
            if (App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.CanAccessServer ||
                App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.CanAccessInternet)
            {
                return true;
            }

            // Reports completion 0 with status -6 to the front end when neither health state
            // applies.
            Respond("firmwareDownload:progress", 0, -6);
            return false;
        }
    }

    /// <summary>
    /// The JSON shape of one file's progress entry, as sent to the front end; enums are stored as
    /// plain numbers.
    /// </summary>
    class FirmwareOtaProgress
    {
        public FirmwareOtaProgress(Guid accessPointId, WrcFirmwareStatus status, int completion = 0, WrcFirmwareType fileType = WrcFirmwareType.Application,
            Guid cancellationId = default)
        {
            AccessPointId = accessPointId.ToString();
            Completion = completion;
            Status = (int)status;
            FileType = (byte)fileType;
            // A default Guid becomes null, so no cancellation id is reported until one is
            // assigned.
            CancellationId = cancellationId == default ? null : cancellationId.ToString();
        }

        [JsonProperty("accessPointId")]
        public string AccessPointId { get; set; }

        [JsonProperty("completion")]
        public int Completion { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("fileType")]
        public int FileType { get; set; }

        [JsonProperty("cancellationId")]
        public string CancellationId { get; set; }
    }
}
