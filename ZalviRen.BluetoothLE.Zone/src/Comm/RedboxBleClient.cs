using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.Utils.Threading;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Foundation;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet;
using System.Runtime.InteropServices;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.XModem;
using LegacyGroupTable = ZalviRen.nLight.SensorNet.Redbox.LegacyGroupTable;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.SensorNet.KeyValueHealth;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Bluetooth client for one access point. Each connection runs the link-level key exchange
    /// first and then tries the access-level login. The public overloads without a device id send
    /// to the access point itself or to DeviceId.RedboxConnectedId.
    /// </summary>
    public class RedboxBleClient : NlightBleClient<RedboxDeviceLink>, IBleClient
    {
        private const int NLAirPrefixCommand = 199;
        /// <summary>
        /// A GetMtuSize reply has exactly four bytes: the prefix command byte, the subject byte,
        /// then a two-byte value with the high byte first.
        /// </summary>
        private const int MtuPayloadSize = 4;

        /// <summary>
        /// This must be set through SetAuthTokens before connecting, because
        /// PerformSecurityHandshake enumerates it without a null check.
        /// </summary>
        private IEnumerable<AuthenticationAttemptPayload> _authTokens;

        private static readonly ILog Log = LogProvider.For<RedboxBleClient>();
        
        public RedboxBleClient(Guid accessPointId, DeviceId deviceId, BleDeviceBase device, IApplicationInfoEnum.OsType operatingSystem)
            : base(accessPointId, deviceId, device, operatingSystem)
        { }

        public override RedboxDeviceLink InitBleAdapter(BleDeviceBase device)
        {
            return new RedboxDeviceLink(device);
        }

        /// <summary>
        /// Returns the login payload that was accepted, or null if either stage fails. Failures are
        /// logged and never thrown, so callers must check for null.
        /// </summary>
        public override async Task<object> PostConnectAsync()
        {
            try
            {
                // The 1500 ms budget applies only to PerformHandshake, because the token is never
                // passed to RequestMaxMtu. The source is not disposed here.
                var tks = new CancellationTokenSource(1500);
                await _bleDevice.RequestMaxMtu().ConfigureAwait(false);
                await BtLink.PerformHandshake(tks.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                Log.Error($"ECDH Handshake timed out");
                return null;
            }
            catch (BleCharacteristicNotFoundException)
            {
                Log.Error($"ECDH Handshake missing characteristic");
                return null;
            }
            catch (ArgumentException)
            {
                Log.Error($"ECDH Handshake invalid");
                return null;
            }
            catch (BluetoothNotConnectedException)
            {
                Log.Error($"ECDH Impossible without an active connection");
                return null;
            }
            catch (NullReferenceException nl)
            {
                Log.Error($"ECDH Failed due to invalid data: {nl}");
                return null;
            }
            catch (Exception x)
            {
                Log.Error($"ECDH ran into an unhandled exception: {x}");
                return null;
            }

            // The login runs only after the key exchange has succeeded. Its own exception handling
            // is separate so a login failure is logged differently from a handshake failure.
            try
            {
                return await PerformSecurityHandshake().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Authentication failed: {ex}");
                return null;
            }
        }

        public override async Task PostDisconnectAsync()
        {
            // Clearing the handshake and the authenticated flag means the next connection has to
            // run both stages again.
            BtLink.ResetHandshake();
            _authenticated = false;
            await StopRequests("").ConfigureAwait(false);
        }

        /// <summary>
        /// Tries each token in order and stops at the first one the device does not NACK. If the
        /// list is empty or every token is refused, it disconnects and throws.
        /// </summary>
        public override async Task<object> PerformSecurityHandshake()
        {
            foreach (var authPayload in _authTokens)
            {
                if (await AuthenticateRedboxBleSession(authPayload).ConfigureAwait(false))
                {
                    return authPayload;
                }
            }
            await DisconnectAsync().ConfigureAwait(false);
            throw new BleConnectionFailureException("nLight Authentication handshake failed");
        }

        public override async Task ForceDisconnectAsync()
        {
            // If the link is not communicating, there is no way to send the disconnect request, so
            // the method returns straight away.
            if (!BtLink.IsCommunicating) return;

            var forceDisconnect = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.Disconnect);

            var request = new SensorNetRequest(forceDisconnect, SensorNetRequestOptions.IgnoreResponse);
            
            // The send is started without being awaited because the device may drop the link
            // before it replies. Timeouts are swallowed, and the 50 ms delay gives the write time
            // to go out.
            TaskTools.DontBlock(Task.Run(async () =>
            {
                try
                {
                    await SendPriorityRequestAsync(request).ConfigureAwait(false);
                }
                catch (TimeoutException) { }
            }));

            await Task.Delay(50);
        }

        public virtual async Task EnterMaintenanceMode(DeviceId deviceId)
        {
            var enterMaintCommand = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.EnterMaintenance, new byte[0]);
            await SendRequestAsync(enterMaintCommand).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns 20 unless the reply is well formed and the value is in the range 21 to 251.
        /// Example: the bytes 199, subject, 0x00, 0xF4 give 244.
        /// </summary>
        public virtual async Task<int> GetMtuSize()
        {
            var mtuSize = 20;
            var getMtuReq = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.GetMtuSize);

            try
            {
                var mtuResponse = await SendRequestAsync(getMtuReq).ConfigureAwait(false);
                var mtuValue = mtuResponse.Payload.GetBytes(startIndex: 0, endIndex: -1);
                if ((mtuValue != null) && (mtuValue.Count() == MtuPayloadSize) &&
                    ((mtuValue[0] == NLAirPrefixCommand) && (mtuValue[1] == (int)RedboxSubject.GetMtuSize)))
                {
                    // The two bytes are reversed before BitConverter reads them, which turns the
                    // big-endian value into little-endian on the usual hosts.
                    var dataValue = BitConverter.ToUInt16(mtuValue.Skip(2).Reverse().ToArray(), 0);
                    if ((dataValue > 20) && (dataValue <= 251))
                    {
                        mtuSize = dataValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to read the MTU size {ex}");
            }

            return mtuSize;
        }

        public virtual Task WriteLegacyGroupTableAsync(LegacyGroupTable table)
        {
            return WriteLegacyGroupTableAsync(DeviceId.RedboxConnectedId, table);
        }

        public virtual Task<LegacyGroupTable> ReadLegacyGroupTable()
        {
            return ReadLegacyGroupTable(DeviceId.RedboxConnectedId);
        }

        public virtual Task WriteGroupTable(GroupTable table)
        {
            return WriteGroupTableAsync(DeviceId.RedboxConnectedId, table);
        }

        public virtual Task<GroupTable> ReadGroupTable()
        {
            return ReadGroupTableAsync(DeviceId.RedboxConnectedId);
        }

        public virtual Task<bool> ClearGroupTableAsync()
        {
            return ClearGroupTableAsync(DeviceId.RedboxConnectedId);
        }

        public virtual Task<bool> CloneGroupTableAsync()
        {
            return CloneGroupTableAsync(DeviceId.RedboxConnectedId);
        }

        /// <summary>
        /// Polls once a second with no upper limit until the clone stops, then reports success only
        /// if no clone failed. Exceptions from RequestCloneStatus are passed to the caller.
        /// </summary>
        public virtual async Task<bool> WaitForGroupTableCloneAsync()
        {
            while (true)
            {
                var status = await RequestCloneStatus().ConfigureAwait(false);
                if(!status.InProgress)
                {
                    return status.FailCount == 0;
                }

                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        public virtual async Task<CloneStatusPayload> RequestCloneStatus()
        {
            var ping = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.CloneStatus);
            var response = await SendRequestAsync(ping).ConfigureAwait(false);
            return new CloneStatusPayload(response.Payload);
        }

        public virtual async Task<RfChannel> GetClearChannelAsync()
        {
            return await GetClearChannelAsync(AccessPointId).ConfigureAwait(false);
        }

        public virtual async Task WriteRfSettingsAsync(RfSettingsPayload payload)
        {
            await WriteRfSettingsAsync(AccessPointId, payload).ConfigureAwait(false);
        }

        public virtual async Task<bool> ResetOnDisconnect()
        {
            var resetPacket = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.Reset);
            var response = await SendRequestAsync(resetPacket, SensorNetRequestOptions.AllowRepeat).ConfigureAwait(false);
            return !response.IsNack;
        }

        public virtual async Task<bool> ForceReset(DeviceId id)
        {

            var resetPacket = new SensorNetPacket(id, AccessPointId, SensorNetSubject.ForceReset);
            var response = await SendRequestAsync(resetPacket, SensorNetRequestOptions.AllowRepeat).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// Asks for segments 0, 1, 2 and so on, merging each one until a segment is marked as last.
        /// A repeated identical payload is ignored and does not advance the index. There is no
        /// retry limit, and index is a byte, so it wraps after 255.
        /// </summary>
        public async Task<VersionValuePayload> GetFirmwareVersion(DeviceId deviceId)
        {
            byte index = 0x00;
            VersionValuePayload version = null;
            var result = false;
            var receivedPayloads = new HashSet<string>();
            // If the device keeps sending a payload already seen, this loop never ends.
            while (result == false)
            {
                var payload = new SimpleBinaryChunk(new byte[] { index });
                var versionRequest = new SensorNetPacket(deviceId, DeviceId.RedboxConnectedId, SensorNetSubject.FirmwareVersion, payload);
                var versionResponse = await SendRequestAsync(versionRequest).ConfigureAwait(false);
 
                var hexString = versionResponse.Payload.ToArray().BytesToHex();
                if (!receivedPayloads.Contains(hexString))
                {
                    receivedPayloads.Add(hexString);

                    // Combine payloads to create a single payload from more than one if needed
                    var tempVersion = new VersionValuePayload(versionResponse.Payload);
                    result = tempVersion.IsLastPacket;
                    if (version == null)
                        version = tempVersion;
                    else
                        version = VersionValuePayload.CombinePayloadSegments(version, tempVersion);
                    index++;
                }
            }
            return version;
        }
        
        /// <summary>
        ///     Get health data from the given device
        /// </summary>
        /// <param name="deviceId">ID of the device to get health data from</param>
        /// <returns>Health data from the device</returns>
        public virtual async Task<KeyValueHealthPayload> GetHealthData(DeviceId deviceId)
        {
            // totalPacketCount starts at 1, so at least two requests are made before the device's
            // count is known. The loop condition uses >=, so it requests indices 0 through
            // totalPacketCount inclusive.
            var compiledPayload = new List<byte>();
            int totalPacketCount = 1;
            int packetIndex = 0;

            //Keep requesting more information from device until we get all the segmented packets
            while (totalPacketCount >= packetIndex ) 
            {
                var healthData = await GetHealthData(deviceId, Convert.ToByte(packetIndex)).ConfigureAwait(false);
                var receivedHealthData = new KeyValueHealthPayload(healthData.GetPayload());
                var values = receivedHealthData.GetValues(true);
                // First() throws if a segment has no count or index entry, so such a reply aborts
                // the whole read.
                totalPacketCount = values.First(p => p.Type == HealthType.TotalSegmentedPacketCount).GetValueInt32();
                var receivedPacketIndex = values.First(p => p.Type == HealthType.SegmentedPacketIndex).GetValueInt32();
                // Verify we received the expected segmented packet before adding to our compiled payload 
                if (receivedPacketIndex == packetIndex)
                {
                    // Every segment after the first loses its first byte before it is appended, so
                    // the combined buffer keeps only one copy of that leading byte.
                    compiledPayload.AddRange(healthData.GetPayload().Skip(packetIndex > 0 ? 1 : 0));
                    packetIndex++;
                }
                else
                {
                    // We didn't get the expected segment packet
                    throw new IndexOutOfRangeException("Current index must equal incrementing index");
                }
            }
            return new KeyValueHealthPayload(compiledPayload.ToArray());
        }
        
        /// <summary>
        /// The numeric values are sent as the single payload byte in WakeupLowPowerDevices, so they
        /// must not be renumbered.
        /// </summary>
        public enum WakeupLowPowerDevicesMode
        {
            ProvisionedLowPowerDevices = 0,
            UnprovisionedLowPowerDevices = 1,
            BLEDevices = 2,
            LocalGroup = 3
        }

        public virtual async Task SetAllowNetworkingAsync(bool allowNetworking)
        {
            await SetAllowNetworkingAsync(AccessPointId, allowNetworking).ConfigureAwait(false);
        }

        public virtual async Task<bool> GetNetworkingAllowed()
        {
            return await GetNetworkingAllowed(AccessPointId).ConfigureAwait(false);
        }

        public void SetAuthTokens(IEnumerable<AuthenticationAttemptPayload> tokens)
        {
            _authTokens = tokens;
        }

        public virtual async Task<bool> AuthenticateRedboxBleSession(AuthenticationAttemptPayload payload)
        {
            var initiateLinkPacket = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.AccessLevelAuthentication, payload);
            // UniqueResponse combined with AllowRepeat lets a login request be repeated while the
            // caller waits for one distinct reply.
            var request = new SensorNetRequest(initiateLinkPacket, SensorNetRequestOptions.AllowRepeat | SensorNetRequestOptions.UniqueResponse);
            try
            {
                // The waiter is created before the request is sent so that a fast reply is not
                // missed. Reordering these two lines could lose the response.
                var responseWaiter = request.WaitForResponse().ConfigureAwait(false);
                await SendPriorityRequestAsync(request).ConfigureAwait(false);
                var response = await responseWaiter;
            
                // Anything other than a NACK counts as a successful login. Exceptions are logged
                // and turned into false so the next token can be tried.
                return !response.IsNack;
            }
            catch (Exception ex)
            {
                Log.Error($"Authentication failed:");
                Log.Error(ex.ToString());
            }
            return false;
        }

        public virtual async Task<bool> InitiateFileUploadAsync(RedboxFirmwareType firmwareType)
        {
            try
            {
                var uploadFile = new RedboxUploadFilePayload(firmwareType);
                var initiateUploadCommand = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.InitiateFileUpload, uploadFile);
                // Because the response is ignored, success here only means the send did not throw.
                // The packet is never null, so this returns true unless
                // NoPacketResponseReceivedException occurs.
                await SendRequestAsync(initiateUploadCommand, SensorNetRequestOptions.IgnoreResponse).ConfigureAwait(false);
                return initiateUploadCommand != null;
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Drives the XModem exchange until the coordinator reports Complete, Cancel or an error.
        /// Three timeouts in a row end the transfer with false, and any packet that is received
        /// resets the count.
        /// </summary>
        public virtual async Task<bool> TransferFirmwareXModemAsync(IFile file, Action<int> progress, CancellationToken cancelToken)
        {
            var xmodem = new XModemCoordinator(file);
            var xmodemIsRunning = true;
            var sequentialTimeoutCount = 0;
            const int maxTimeoutCount = 3;
            while (xmodemIsRunning)
            {
                cancelToken.ThrowIfCancellationRequested();

                // Wait 10 seconds for a response, resend packet if we didn't receive a response in the time-frame
                var resp = await BtLink.WaitForXModemPacket(timeoutMs: 10000).ConfigureAwait(false);
                if (resp != null)
                {
                    sequentialTimeoutCount = 0;
                    Log.Info($"XMODEM RX: {resp.Type}");
                }
                else
                {
                    Log.Info($"XMODEM RX TIMEOUT ({sequentialTimeoutCount})");
                    sequentialTimeoutCount += 1;
                    if (sequentialTimeoutCount >= maxTimeoutCount)
                    {
                        Log.Info($"XMODEM RX TIMEOUT (Failed)");
                        return false;
                    }
                }

                // On a timeout resp is null, and the coordinator still gets it. This is how a
                // resend is triggered when the first two timeouts occur.
                var directive = xmodem.ProcessPacket(resp);
                switch (directive.DirectiveType)
                {
                    case XModemDirectiveType.Cancel:
                        xmodemIsRunning = false;
                        return false;

                    case XModemDirectiveType.Complete:
                        xmodemIsRunning = false;
                        return true;

                    case XModemDirectiveType.InternalError:
                        xmodemIsRunning = false;
                        return false;
                }

                foreach (var packet in directive.Packets)
                {
                    Log.Info($"XMODEM TX: {packet.Type}, {xmodem.BytesRemaining} bytes remaining.");
                    await BtLink.SendXModemAsync(packet).ConfigureAwait(false);
                }

                progress?.Invoke((int)xmodem.PercentComplete);
            }
            return false;
        }

        public virtual async Task<bool> DeployFirmwareAsync(RedboxFirmwareType firmwareType, byte tag, byte deployTimeout = 5, bool deployToGroup = true)
        {
            var result = true;
            var file = new RedboxDeployFilePayload(firmwareType, tag, deployTimeout, deployToGroup);    
            var command = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.DeployFile, file);
            // For a group deploy the reply only arrives after the remote devices check in, so this
            // call can block for a long time.
            if (deployToGroup) // Deploying to group so send request that will block until other CheckIn packets are sent from remote devices
            {
                var blockingResponse = await base.SendRequestAsync(command).ConfigureAwait(false);
                result = blockingResponse != null;
            }
            else // Deploying to single device, Send request without blocking as we are expecting a check-in packet from access point ( Safety issue )
            {
                // For a single device the request is fire-and-forget, with 50 ms allowed for the
                // write. The result then stays true whatever the device does.
                var request = new SensorNetRequest(command, SensorNetRequestOptions.IgnoreResponse);
                TaskTools.DontBlock(Task.Run(async () =>
                {
                    try
                    {
                        await SendPriorityRequestAsync(request).ConfigureAwait(false);
                    }
                    catch (TimeoutException) { }
                }));

                await Task.Delay(50);
            }
            return result;
        }

        // Deployment is similar to an NLAir Link test but nets occur non-blocking and are related to status rather
        // than requests; stay connected until we're done receiving status updates.  Redbox devices will always
        // send a check in packet to the coordinator, but we only want to connect until the nets for the intended device.
        // Wait for a status update indicating we're done, or a timeout to occur.
        public virtual async Task FinalizeDeployAsync(Action<int[]> onCheckIn, int timeoutMinutes = 5)
        {
            var redboxLink = BtLink as RedboxDeviceLink;
            if (redboxLink == null)
            {
                return;
            }

            // The deadline uses local wall-clock time, so a change to the system clock moves it.
            var timeout = DateTime.Now + TimeSpan.FromMinutes(timeoutMinutes);

            // Final link stage uses an event to inform us of a 'success' when all devices in the deploy complete
            // Launching FinalizeDeployAsync prior to event ensures that anything too early is missed
            // DO NOT REMOVE THE AWAIT ON THIS ASYNC FUNCTION!
            // Not awaiting means that this function completes, makes the event not be listening on the BT link and throws away
            // the status messages due to the BLE layer queueing and saving on Android for the UI status updates
            // see BleDeviceBase

            var stayConnected = true;

            while (stayConnected)
            {
                try
                {
                    // If a status already reports a pending deploy, the loop ends at once without
                    // waiting again or calling onCheckIn.
                    if (redboxLink.RedboxStatus != null)
                    {
                        if (redboxLink.RedboxStatus.IsDeployPending)
                        {
                            Log.Info($"Deploy is pending, skip WaitForStatus()");
                            break;
                        }
                    }

                    RedboxStatus status = await redboxLink.WaitForStatus().ConfigureAwait(false);
                    //TCU checks every five minutes... Generally upgrading a remote device will take ~5 minutes
                    if (status != null)
                    {
                        Log.Info($"Received status message");
                        // The callback always receives two entries: first the positive check-ins,
                        // then the group size.
                        onCheckIn?.Invoke(obj: new int[] {status.PositiveCheckIns, status.GroupSize});
                        if (status.IsDeployPending)
                        {
                            // A second+ check-in has arrived with the DeployPending flag set, meaning that the remote device(s) are ready to upgrade!
                            stayConnected = false;
                        }
                    }
                        
                    // If one or more check-ins are missing, we will keep waiting for the timeout to expire
                }
                catch(TimeoutException e)
                {
                    Log.Info($"Observed Post-Deploy Timeout: " + e.Message);
                }

                // The timeout is only checked after each wait returns or throws, so the real wait
                // can run past timeoutMinutes by up to one WaitForStatus period.
                if (DateTime.Now > timeout)
                {
                    stayConnected = false;
                }
            }
        }

        public virtual async Task SetNetworkMode(RedboxNetworkMode mode = RedboxNetworkMode.Redbox)
        {
            var markPacket = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.NetworkMode, NetworkModePayload.FromValue(mode));
            await SendRequestAsync(markPacket).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves Preset Scene tokens- a set that represents the state of a fixture at each 'Preset' number (0-15, aka 1-16)
        /// </summary>
        public virtual async Task<List<PresetSceneToken>> ReadPresetSceneTokens(DeviceId deviceId)
        {
            var tokens = new List<PresetSceneToken>();

            const int presetsMax = 16;
            // The loop covers presets 0 through 15. A preset that gets no reply is skipped, so the
            // returned list may be shorter than 16 and does not keep index positions.
            for (var i = 0; i < presetsMax; i++)
            {
                try
                {
                    var token = await ReadPresetSceneToken(deviceId, Convert.ToByte(i)).ConfigureAwait(false);
                    tokens.Add(token);
                }
                catch (NoPacketResponseReceivedException) { continue; }
                catch (DataMisalignedException e)
                {
                    // Misaligned data stops the whole read and is rethrown with the original
                    // exception as the inner exception.
                    throw new DataMisalignedException("Invalid response data", e);
                }
            }

            return tokens;
        }

        /// <summary>
        /// Writes Preset Scene tokens to a device- tokens represent the state of a fixture at each 'Preset' number (0-15, aka 1-16)
        /// </summary>
        /// <returns>True if all preset tokens were sent and acknowledged</returns>
        public virtual async Task<bool> WritePresetSceneTokens(DeviceId deviceId, List<PresetSceneToken> presetSceneTokens)
        {
            // Writing stops at the first NACK or missing reply, so the tokens written before that
            // remain on the device. An empty list returns true.
            var written = 0;
            foreach (var presetSceneToken in presetSceneTokens)
            {
                try
                {
                    var result = await WritePresetSceneToken(
                            deviceId,
                            presetSceneToken.PresetNumber,
                            presetSceneToken.Pole1Setpoint,
                            !presetSceneToken.IsWallPodSaveDisabled)
                        .ConfigureAwait(false);

                    if (!result) break;

                    written++;
                }
                catch (NoPacketResponseReceivedException) { break; }
            }

            return written == presetSceneTokens.Count;
        }

        /// <summary>
        /// Sends a packet to wake up devices. Variants control behavior of sequence
        /// </summary>
        /// <param name="mode">Which set of devices to wake up</param>
        public virtual async Task<bool> WakeupLowPowerDevices(WakeupLowPowerDevicesMode mode = WakeupLowPowerDevicesMode.ProvisionedLowPowerDevices)
        {
            var wakeupPacket = new RedboxPacket(AccessPointId, AccessPointId, RedboxSubject.WakeupLowPowerDevices, new byte[] { (byte)mode });
            var response = await SendRequestAsync(wakeupPacket, SensorNetRequestOptions.AllowRepeat).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// Restores the factory settings of a device, RF settings included.
        /// </summary>
        public virtual Task FactoryResetAsync(DeviceId deviceId)
        {
            return RestoreFactorySettingsAsync(deviceId);
        }

        /// <summary>
        /// Restores the factory settings of a device, trying up to three times when the device
        /// does not answer. Returns false when every attempt went unanswered.
        /// </summary>
        public virtual async Task<bool> RestoreFactorySettingsWithRetriesAsync(DeviceId deviceId)
        {
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await RestoreFactorySettingsAsync(deviceId).ConfigureAwait(false);
                    return true;
                }
                catch (NoPacketResponseReceivedException)
                {
                    Log.Info($"No answer to factory reset of {deviceId} (attempt {attempt}/{maxAttempts})");
                }
            }

            return false;
        }

        /// <summary>
        /// Pings a device with the default ping requirements, allowing one failure.
        /// </summary>
        public virtual Task<PingResults> GetPingResults(DeviceId deviceId)
        {
            return Ping(deviceId, 1, null);
        }

        /// <summary>
        /// Writes one changed value into the device's master settings. Returns false when the
        /// device does not answer or has no such setting.
        /// </summary>
        public virtual async Task<bool> UpdateMasterSetting(DeviceId deviceId, SettingValue value)
        {
            try
            {
                var settings = ReplaceSettingValue(await ReadMasterSettingsAsync(deviceId).ConfigureAwait(false), value);
                if (settings == null)
                {
                    return false;
                }

                await WriteMasterSettingsAsync(deviceId, settings).ConfigureAwait(false);
                return true;
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one changed value into the device's default settings. Returns false when the
        /// device does not answer or has no such setting.
        /// </summary>
        public virtual async Task<bool> UpdateDefaultSetting(DeviceId deviceId, SettingValue value)
        {
            try
            {
                var settings = ReplaceSettingValue(await ReadDefaultSettingsAsync(deviceId).ConfigureAwait(false), value);
                if (settings == null)
                {
                    return false;
                }

                await WriteDefaultSettingsAsync(deviceId, settings).ConfigureAwait(false);
                return true;
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the payload with the setting of the same encoding and pole replaced by the given
        /// value, or null when the payload has no such setting.
        /// </summary>
        private static SettingsPayload ReplaceSettingValue(SettingsPayload payload, SettingValue value)
        {
            var values = payload.GetValues();
            var index = values.FindIndex(v => v.Encoding == value.Encoding && v.PoleNumber == value.PoleNumber);
            if (index < 0)
            {
                return null;
            }

            values[index] = value;
            return SettingsPayload.FromValues(payload.Namespace, payload.SettingFormatKey, values);
        }

        public override async Task<ZoneDevice> DiscoverDeviceAsync(DeviceId deviceId)
        {
            ZoneDevice zoneDevice = await base.DiscoverDeviceAsync(deviceId).ConfigureAwait(false);
            // The version, the manufacture block and the per-pole settings are read one after
            // another, and any failure in them is passed to the caller.
            zoneDevice.VersionValuePayload = await GetFirmwareVersion(deviceId).ConfigureAwait(false);
            zoneDevice.ManufactureBlockPayload = await ReadManufactureBlock(deviceId).ConfigureAwait(false);
            if (zoneDevice.HasCapability(CapabilityType.AirLocalVolatile) ||
                zoneDevice.HasCapability(CapabilityType.AirLocalChannelMaskVolatile))
            {
                for (var i = 0; i < zoneDevice.PoleCount; i++)
                {
                    // Poles are numbered from 1 on the wire, so a device with two poles reads
                    // poles 1 and 2.
                    zoneDevice.AirLocalSettings.Add(await ReadAirLocalSettingsAsync(deviceId, i + 1).ConfigureAwait(false));
                }
            }
            return zoneDevice;
        }
    }
}
