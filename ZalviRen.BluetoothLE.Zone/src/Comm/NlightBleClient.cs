/*
 * Manages a Bluetooth LE session to a SensorNet device: it connects, runs a security handshake,
 * disconnects, sends periodic curtsies, and discovers zone devices by reading their metadata and
 * settings. ConnectAsync arms AuthenticationFuture and then connects. When the link reports it can
 * communicate, OnCommunicationStateChanged starts request processing, runs the subclass's
 * PostConnectAsync handshake and signals the future with the payload, or with null on failure. The
 * link is created lazily through InitBleAdapter. Known devices live in ZoneDevices;
 * GetZoneDevicesAsync lets one refresh run at a time, and UpdateZoneDevicesAsync marks online
 * state and discovers new ids through DiscoverDeviceAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Foundation;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Threading;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
/**
 * @ingroup nLightMobileSensorNet
 * @{
 */
    /// <summary>
    /// Implements a BluetoothLE connection to a SensorNet access point or unprovisioned device.
    /// On mobile devices, this class does the actual BLE communication with the device.
    /// </summary>
    public abstract class NlightBleClient<LinkType> : AccessPointClientBase where LinkType:NlightBleLink
    {
        /// <summary>
        /// Created on first access of BtLink rather than in the constructor.
        /// </summary>
        private LinkType _btLink;
        private readonly Guid _accessPointId;

        /// <summary>
        /// Classification of a status report, produced by DetermineRequestState.
        /// </summary>
        private enum RequestResponseStatus
        {
            InDiscovery,
            GenericEvent,
            RequestAck,
            RequestNack,
            Unknown,
        }

        /// <summary>
        /// The zone-device refresh currently in progress; concurrent GetZoneDevicesAsync callers
        /// await this one task instead of starting their own.
        /// </summary>
        private Task _updateMetadataTask;

        /// <summary>
        /// Guards the check-and-replace of _updateMetadataTask so that two callers cannot both
        /// start a refresh.
        /// </summary>
        private readonly object _metadataLock = new object();
        public ObservableCollection<ZoneDevice> ZoneDevices { get; set; } = new ObservableCollection<ZoneDevice>();

        /// <summary>
        /// Set after each handshake attempt in OnCommunicationStateChanged; true only when
        /// PostConnectAsync returned a non-null payload.
        /// </summary>
        protected bool _authenticated = false;

        protected BleDeviceBase _bleDevice;
        /// <summary>
        /// Cancelled by CancelCurtsy to end CurtsyUntilCanceled; a cancelled source stays
        /// cancelled, so ResetCurtsy replaces it once no curtsy loop is running.
        /// </summary>
        private CancellationTokenSource _curtsyTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Created by ConnectAsync just before connecting and cleared afterwards;
        /// OnCommunicationStateChanged signals it with the handshake payload, or with null when the
        /// handshake fails.
        /// </summary>
        public AutoResettingFuture<object> AuthenticationFuture;

        /// <summary>
        /// Builds the platform-specific link for the device; BtLink calls it once and caches the
        /// result.
        /// </summary>
        public abstract LinkType InitBleAdapter(BleDeviceBase device);
        /// <summary>
        /// Runs the handshake once the link can communicate; a non-null result counts as
        /// authenticated, while null or an exception counts as failure.
        /// </summary>
        public abstract Task<Object> PostConnectAsync();

        public abstract Task PostDisconnectAsync();

        public abstract Task ForceDisconnectAsync();
        public event Action<ConnectionState> ConnectionStateChanged;
        public event EventHandler<DeviceDiscoveryEventArgs> DiscoverFailed = (d, g) => { };
        public IApplicationInfoEnum.OsType OperatingSystem { get; private set; }
        public abstract Task<object> PerformSecurityHandshake();

        /// <summary>
        /// Because the created link is cached, OnCommunicationStateChanged is subscribed only once,
        /// on first access.
        /// </summary>
        public LinkType BtLink
        {
            get
            {
                if (_btLink == null)
                {
                    _btLink = InitBleAdapter(_bleDevice);
                    _btLink.CommunicationStateChanged += OnCommunicationStateChanged;
                }
                return _btLink;
            }
        }
        private static readonly ILog Log = LogProvider.For<NlightBleClient<LinkType>>();

        public NlightBleClient(Guid accessPointId, DeviceId deviceId, BleDeviceBase device, IApplicationInfoEnum.OsType operatingSystem)
            : base(deviceId)
        {
            _accessPointId = accessPointId;
            _bleDevice = device;
            OperatingSystem = operatingSystem;
        }

        public bool HasBeenAuthenticated => _authenticated;

        public object SuccessfulAuthenticationObject { get; private set; }

        /// <summary>
        /// Attempts to connect asynchronously. Throws exception on error.
        /// </summary>
        /// <returns></returns>
        public async Task ConnectAsync()
        {
            // The wait task is obtained before Connect starts, so the handshake outcome signalled
            // from OnCommunicationStateChanged during or after connection completes it.
            ConnectionStateChanged?.Invoke(ConnectionState.Connecting);

            BtLink.ResetDevice(_bleDevice);

            AuthenticationFuture = new AutoResettingFuture<object>();
            Task<object> expectEventTask = AuthenticationFuture.ExpectEvent();
            // Up to three connection attempts are made; if they all fail, the exception from
            // Connect propagates before the handshake is awaited.
            await BtLink.Connect(connectionAttempts: 3).ConfigureAwait(false);
            // Resumes only once OnCommunicationStateChanged signals the future; a null payload
            // means the handshake failed.
            var securityHandshakePayload = await expectEventTask.ConfigureAwait(false);
            bool success = securityHandshakePayload != null;
            // Cleared so that later communication-state changes do not signal an attempt that has
            // already finished.
            AuthenticationFuture = null;

            if (success)
            {
                SuccessfulAuthenticationObject = securityHandshakePayload;
                ConnectionStateChanged?.Invoke(ConnectionState.Ready);
            }
            else
            {
                // Disconnects before throwing so that a link that connected but failed
                // authentication is not left open.
                await DisconnectAsync().ConfigureAwait(false);
                throw new BleConnectionFailureException("Security handshake failed.");
            }
        }

        public async Task DisconnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnecting);
            // Pending requests are stopped, and Android is force-disconnected, only while the link
            // reports it is communicating; the plain link disconnect below runs in every case.
            if (BtLink.IsCommunicating)
            {
                await StopRequests("Connection aborted").ConfigureAwait(false);

                // Android won't actually disconnect until you explicitly tell it to do so.
                if (OperatingSystem == IApplicationInfoEnum.OsType.Android)
                {
                    await ForceDisconnectAsync().ConfigureAwait(false);
                }
            }

            await BtLink.Disconnect().ConfigureAwait(false);

            await Task.Delay(100).ConfigureAwait(false);
            // Disconnected is reported 100 ms after the link disconnect completes.
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
        }

        /// <summary>
        /// Handles link reachability changes. On gaining communication it reports Authenticating
        /// and runs the handshake; on losing it, it stops requests, lets the subclass clean up and
        /// reports Disconnected.
        /// </summary>
        protected async void OnCommunicationStateChanged(bool canCommunicate)
        {
            if (canCommunicate)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Authenticating);
                // Requests are started before the handshake runs, and they are stopped again below
                // if it fails.
                StartRequests();

                object successfulAuthenticationAttemptPayload;
                try
                {
                    successfulAuthenticationAttemptPayload = await PostConnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Info("Security handshake failed: " + ex.Message);
                    successfulAuthenticationAttemptPayload = null;
                }
                _authenticated = successfulAuthenticationAttemptPayload != null;

                if (!_authenticated)
                {
                    await StopRequests("Not Authenticated").ConfigureAwait(false);
                }

                // A null payload here makes a waiting ConnectAsync disconnect and throw; when no
                // ConnectAsync is waiting, the future is null and nothing is signalled.
                AuthenticationFuture?.SignalEvent(successfulAuthenticationAttemptPayload);
            }
            else
            {
                await StopRequests("Connection died").ConfigureAwait(false);
                await PostDisconnectAsync().ConfigureAwait(false);
                ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
            }
        }

        public void CancelCurtsy()
        {
            // The running CurtsyUntilCanceled loop sees this cancellation at its next check, which
            // comes within about 100 ms plus any curtsy still in flight.
            _curtsyTokenSource.Cancel();
        }

        public void PauseCurtsyAndStayConnected()
        {
            // While this flag is set, the curtsy loop keeps polling but sends nothing, so the
            // connection is kept without curtsying.
            IsCurtsyingPaused = true;
        }

        public bool IsCurtsyingPaused { get; private set; }

        /// <summary>
        /// Bool returned is whether the Curtsy was successfully canceled or if error (will return false in the event that you don't cancel the Curtsy).
        /// </summary>
        /// <param name="lastCurtsy"></param>
        /// <param name="curtsyInterval"></param>
        /// <returns></returns>
        public async Task<bool> CurtsyUntilCanceled(DateTime lastCurtsy, TimeSpan curtsyInterval)
        {
            // Polls every 100 ms and sends a curtsy once more than curtsyInterval has passed since
            // lastCurtsy. For example, with a 2 s interval and lastCurtsy 3 s ago, one curtsy is
            // sent at once and the next about 2 s later. Returns true on cancellation and false
            // when a curtsy gets no response.
            IsCurtsying = true;

            // The token is read once, so replacing _curtsyTokenSource while this loop runs does
            // not affect the loop.
            var token = _curtsyTokenSource.Token;

            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (DateTime.Now - lastCurtsy > curtsyInterval && !IsCurtsyingPaused)
                    {
                        lastCurtsy = DateTime.Now;
                        await ZoneCurtsyAsync().ConfigureAwait(false);
                    }
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Info("Curtsy canceled successfully");
                IsCurtsying = false;

                // IsCurtsying is already false here, so ResetCurtsy installs a fresh token source
                // that the next loop can use.
                ResetCurtsy();
                return true;
            }
            catch (NoPacketResponseReceivedException)
            {
                IsCurtsying = false;

                ResetCurtsy();
                return false;
            }
        }

        /// <summary>
        /// While a loop is running, this cancels it; that loop then calls ResetCurtsy again after
        /// clearing IsCurtsying, which creates the new source. Otherwise a fresh source is created
        /// directly.
        /// </summary>
        public void ResetCurtsy()
        {
            if (IsCurtsying)
            {
                CancelCurtsy();
            }
            else
            {
                _curtsyTokenSource = new CancellationTokenSource();
            }
        }

        public bool IsCurtsying { get; private set; }

        /// <summary>
        /// Retrieves all the zone devices on this access point.
        /// </summary>
        /// <param name="cachedOkay">If false, always re-read nuggets.</param>
        /// <param name="includeOffline">Whether to return offline devices</param>
        public async Task<ZoneDevice[]> GetZoneDevicesAsync(bool cachedOkay = true, bool includeOffline = false)
        {
            // Refreshes only when the cache is refused or empty; otherwise the current collection
            // is returned without contacting the device.
            if (!cachedOkay || !ZoneDevices.Any())
            {
                lock (_metadataLock)
                {
                    // For example, if two callers arrive while the list is empty, the first starts
                    // the refresh task and the second finds it unfinished and awaits that same
                    // task.
                    if (_updateMetadataTask == null || _updateMetadataTask.IsCompleted)
                    {   // Only one caller at a time is responsible for updating
                        // cachedOkay is passed on as useCache for the metadata read.
                        _updateMetadataTask = UpdateZoneDevicesAsync(cachedOkay);
                    }
                }
                await _updateMetadataTask.ConfigureAwait(false);
            }

            if (includeOffline)
            {
                return ZoneDevices.ToArray();
            }

            // By default, devices that the last refresh found missing from the metadata are
            // filtered out.
            return ZoneDevices.Where(dev => dev.IsOnline).ToArray();
        }

        /// <summary>
        /// Reads the zone metadata and populates this client with all zone devices that were added.
        /// </summary>
        protected async Task UpdateZoneDevicesAsync(bool useCache)
        {
            // Online devices
            var addedIds = new HashSet<DeviceId>(
                (await ReadZoneMetadataAsync(useCache: useCache).ConfigureAwait(false))
                .Where(payload => payload.DeviceWasAdded)
                .Select(payload => payload.GetDeviceID()));

            // Known devices are never removed; each one is marked online only if the metadata
            // lists it as added.
            foreach(var device in ZoneDevices)
            {
                device.IsOnline = addedIds.Contains(device.DeviceId);
            }

            // For example, if the metadata lists A, B and C as added and the collection holds A
            // and D, then A is marked online, D offline, and B and C are discovered.
            var deviceIdsToDiscover = addedIds.Where(id => ZoneDevices.All(z => z.DeviceId != id));

            foreach (var deviceId in deviceIdsToDiscover)
            {
                var device = await DiscoverDeviceAsync(deviceId).ConfigureAwait(false);
                // A null result comes from a device reporting the Group capability, which is left
                // out of the collection.
                if (device != null)
                {
                    ZoneDevices.Add(device);
                }
            }
        }

        /// <summary>
        /// Discovers an individual zone device and reads its metadata.
        /// </summary>
        public virtual async Task<ZoneDevice> DiscoverDeviceAsync(DeviceId deviceId)
        {
            // Each of the first two reads has its own try, so an unanswered read raises
            // DiscoverFailed with whatever label or model is known and discovery continues. The
            // returned device may therefore hold only some of its payloads.
            ZoneDevice device = new ZoneDevice(deviceId);

            try
            {
                device.UserLabelAndFirmwareNumberPayload =  await ReadUserLabelAndFirmwareNumberAsync(deviceId, SensorNetRequestOptions.None).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                DiscoverFailed(this, new DeviceDiscoveryEventArgs(deviceId, "", ""));
            }

            try
            {
                device.ModelNameAndDateCodePayload =        await ReadModelNameAndDateCodeAsync(deviceId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                DiscoverFailed(this, new DeviceDiscoveryEventArgs(deviceId, device.UserLabel, ""));
            }

            try
            {
                // Bridges are not queried for capabilities or settings; they get an empty
                // capabilities payload and four zero bytes for each settings payload instead.
                if (device.IsBridge)
                {
                    device.CapabilitiesPayload = new CapabilitiesPayload(new byte[0]);
                    device.DefaultSettingsPayload = new SettingsPayload(DataFieldNamespace.ProductSpecific, new byte[4]);
                    device.ActiveSettingsPayload = new SettingsPayload(DataFieldNamespace.ProductSpecific, new byte[4]);
                    device.MasterSettingsPayload = new SettingsPayload(DataFieldNamespace.nLightCompressed, new byte[4]);
                }
                else
                {
                    // Models whose name contains "nPS-80" get an empty capabilities payload
                    // instead of having it read.
                    if (!device.ModelName.Contains("nPS-80"))
                    {
                        device.CapabilitiesPayload = await ReadCapabilitiesAsync(deviceId).ConfigureAwait(false);
                    }
                    else
                    {
                        device.CapabilitiesPayload = new CapabilitiesPayload(new byte[0]);
                    }
                    
                    device.DefaultSettingsPayload = await ReadDefaultSettingsAsync(deviceId).ConfigureAwait(false);
                    device.ActiveSettingsPayload = await ReadActiveSettingsAsync(deviceId).ConfigureAwait(false);

                    // Group devices end discovery with null, and callers skip them.
                    if (device.HasCapability(CapabilityType.Group))
                    {
                        return null;
                    }

                    //Grab global settings if device is dumb hybrid
                    if (device.HasCapability(CapabilityType.DumbHybrid))
                    {
                        // One global-settings read is made per pole, with poles numbered from 1; a
                        // PoleCount of 2 reads poles 1 and 2.
                        for (int i = 0; i < device.PoleCount; ++i)
                        {
                            device.GlobalSettings.Add(await ReadGlobalSettingsAsync(deviceId, i + 1).ConfigureAwait(false));
                        }
                    }

                    // Master settings are read only when the format key of the default settings
                    // says they exist.
                    if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings)
                    {
                        device.MasterSettingsPayload = await ReadMasterSettingsAsync(deviceId).ConfigureAwait(false);
                    }
                }

                // If we haven't crashed out by now the device is good for discovery, so read the graphic wallpod settings
                if (device.IsGraphicWallpod && device.IsSupported)
                {
                    try
                    {
                        // A communication error here falls back to an empty file, so a failed
                        // wallpod read does not end discovery.
                        device.GfxWallPodFileInfo = await ReadGFXWallSettingsAsync(device.HasUtsApiVersion, device.DeviceId, device.PoleCount, setDefaultIfNecessary: true).ConfigureAwait(false);
                    }
                    catch (SensorNetCommException)
                    {
                        device.GfxWallPodFileInfo = new GfxWallPodFile(1, new List<GfxWallPodLine>());
                    }
                }
            }
            catch (NoPacketResponseReceivedException)
            {
                // The first unanswered read in this block skips all the reads after it; the device
                // is still returned, with the later payloads unset.
                DiscoverFailed(this, new DeviceDiscoveryEventArgs(deviceId, device.UserLabel, device.ModelName));
            }

            return device;
        }

        /// <summary>
        /// Returns the cached device when allowed; otherwise it discovers the device again without
        /// adding the result to ZoneDevices. SingleOrDefault throws if the collection holds the id
        /// more than once.
        /// </summary>
        public async Task<ZoneDevice> GetZoneDeviceAsync(DeviceId deviceId, bool cachedOkay = true)
        {
            if (cachedOkay)
            {
                var cached = ZoneDevices.SingleOrDefault(zd => zd.DeviceId == deviceId);
                if (cached!=null)
                {
                    return cached;
                }
            }

            return await DiscoverDeviceAsync(deviceId).ConfigureAwait(false);
        }

        protected override Task SendPriorityRequestAsync(SensorNetRequest request)
        {
            // Priority requests are handed straight to the link.
            return BtLink.SendRequestAsync(request);
        }

        /// <summary>
        /// Classifies status in priority order: an active commissioning-mode flag first, then a
        /// missing LastRequestAck as a generic event, then an ack value of 0 as NACK and any other
        /// value as ACK.
        /// </summary>
        private RequestResponseStatus DetermineRequestState(StatusValueCollection status)
        {
            // First check for discovery events
            var discovery = status.Find(s => s.Type == StatusType.ActivateCommissioningMode);
            if (discovery != null && discovery.GetValueBool())
            {
                return RequestResponseStatus.InDiscovery;
            }

            // Check for request ACK/NACK
            var requestAckStatus = status.Find(s => s.Type == StatusType.LastRequestAck);
            if (requestAckStatus == null)
            {
                return RequestResponseStatus.GenericEvent;
            }
            var requestAck = requestAckStatus.GetValueInt32();
            if (requestAck == 0)
            {
                return RequestResponseStatus.RequestNack;
            }

            return RequestResponseStatus.RequestAck;
        }
        /// <summary>
        /// Sends a Curtsy to each nLightCompressed addressable output powerpack in the provided payload settings.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="payload"></param>
        public async Task CurtsyOutputDeviceManuallyAsync(DeviceId deviceId, SettingsPayload payload)
        {
            // Only devices already in ZoneDevices are curtsied, and an unknown id does nothing;
            // HasSleepMode is inverted before being passed to the base implementation.
            var device = ZoneDevices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null)
            {
                await base.CurtsyOutputDeviceManuallyAsync(deviceId, !device.HasSleepMode, payload).ConfigureAwait(false);
            }
        }

    }
}
