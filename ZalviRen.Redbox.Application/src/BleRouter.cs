using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Foundation;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Collections.Async;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Routes all BLE work for the app: scan results are sorted by advertised device flavor into
    /// per-type caches and watchdogs, and connected work runs one queued task at a time through a
    /// single routing loop.
    /// </summary>
    public class BleRouter
    {
        private static readonly ILog Log = LogProvider.For<BleRouter>();

        // The actual BLE hardware adapter
        public readonly IBleAdapter Adapter;

        public const int WithConnectionTimeout = 5000;
        public const int ShortScanTimeout = 20000;
        public const int BatteryDeviceScanTimeout = 40000;
        public const int LongScanTimeout = 120000;
        public const int DelayBetweenScanTimeout = 10000;
        public const int TenSecondTimeout = 10000;
        private const int NConfigScanDelayTimeout = 10000;
        private const int OtaVerificationTimeoutMilliseconds = 60000;

        // Advertisement data type of the vendor specific payload
        private const int VendorSpecificAdvertisementType = 0xFF;

        private static NConfigDevice _currenDevice;

        public Guid ConnectedAccessPointId { get; private set; }

        public SiteTokensPackage SiteTokens { get; set; }

        public bool IsDisconnected => CurrentConnectionState == ConnectionState.Disconnected;

        public bool IsScanning => CurrentConnectionState == ConnectionState.Scanning;

        public bool HasPendingGroupUpdates => FwStatusWatchdog.Count > 0;

        protected int MeshSequenceNumber { get; set; } = 1;

        // This list will be used as a local cache for BLE devices that
        // have been scanned/seen previously
        public Dictionary<Guid, BleDeviceBase> Peripherals { get; private set; } = new Dictionary<Guid, BleDeviceBase>();
        public Dictionary<Guid, WrcJalrotraConfigDevice> WrcJalrotraConfigPeripherals { get; private set; } = new Dictionary<Guid, WrcJalrotraConfigDevice>();

        #region Properties

        // Clients to BLE zones
        private Dictionary<Guid, RedboxBleClient> RedboxClients { get; set; } = new Dictionary<Guid, RedboxBleClient>();

        // Clients to nConfig Access point devices
        private Dictionary<Guid, NioBtClient> NConfigClients { get; set; } = new Dictionary<Guid, NioBtClient>();

        // Clients to WRC Jalrotra Config Ble Mesh devices
        private Dictionary<Guid, WrcJalrotraConfigClient> WrcJalrotraConfigClients { get; set; } = new Dictionary<Guid, WrcJalrotraConfigClient>();

        // Clients to WRC Smartphone Provisioning Ble Mesh devices
        private Dictionary<Guid, WrcSmartphoneProvisioningClient> WrcSmartphoneProvisioningClients { get; set; } = new Dictionary<Guid, WrcSmartphoneProvisioningClient>();

        // Clients to Ble Mesh Provisioning devices
        private Dictionary<Guid, BleMeshProvisioningClient> BleMeshProvisioningClients { get; set; } = new Dictionary<Guid, BleMeshProvisioningClient>();
        // Clients to BleMeshProxyData devices
        private Dictionary<Guid, BleMeshProxyClient> BleMeshProxyClients { get; set; } = new Dictionary<Guid, BleMeshProxyClient>();

        // This is the available devices list that will be exposed to the view models
        private readonly AsyncFlushingQueue<IBleDevice> _advertisementCollection = new AsyncFlushingQueue<IBleDevice>();

        // This dictionary is the device collection that will be populated directly via scanning
        // This is not intended to be exposed directly and if anything should be less agressively
        // cleaned out after subsequent scans.
        private Dictionary<Guid, RedboxDevice> NLAirAccessPointDevices { get; set; } = new Dictionary<Guid, RedboxDevice>();
        private ConcurrentDictionary<Guid, ClsDevice> ClsAccessPointDevices { get; set; } = new ConcurrentDictionary<Guid, ClsDevice>();

        // This dictionary is the device collection that will be populated directly via scanning
        // for nConfig Devices
        private ConcurrentDictionary<Guid, NConfigDevice> NConfigAccessPointDevices { get; set; } = new ConcurrentDictionary<Guid, NConfigDevice>();

        // keeps track of scan requests so that whenever all filters are satisfied, the request can be completed and removed from the list
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureRedbox, CancellationToken)> ScanWatchdogsRedbox = new ConcurrentDictionary<Guid, (ScanResponseFutureRedbox, CancellationToken)>();
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureNConfig, CancellationToken)> ScanWatchdogsNConfig = new ConcurrentDictionary<Guid, (ScanResponseFutureNConfig, CancellationToken)>();
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureWrcJalrotraConfig, CancellationToken)> ScanWatchdogsWrcJalrotraConfig = new ConcurrentDictionary<Guid, (ScanResponseFutureWrcJalrotraConfig, CancellationToken)>();
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureBleMeshProxy, CancellationToken)> ScanWatchdogsWrcProxy = new ConcurrentDictionary<Guid, (ScanResponseFutureBleMeshProxy, CancellationToken)>();
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureBleMeshProvisioning, CancellationToken)> ScanWatchdogsBleMeshProvisioning = new ConcurrentDictionary<Guid, (ScanResponseFutureBleMeshProvisioning, CancellationToken)>();
        private readonly ConcurrentDictionary<Guid, (ScanResponseFutureWrc, CancellationToken)> ScanWatchdogsWrc = new ConcurrentDictionary<Guid, (ScanResponseFutureWrc, CancellationToken)>();

        // This is the collection to detect firmware install timeout during group FW ugprade.
        // It will contain an item for each GM begin updated (when the previous packet was acknowledged)
        // For slite: the item will be removed immediately when the Normal (boot complete) flag is seen or OTA status indicates install failure
        // For non-slite: the item will be removed when either the FW version kv is seen, or the Normal flag is seen or OTA status indicates install failure
        // Stop requesting packets next when the collection is completely empty
        private readonly ConcurrentDictionary<NetworkAddress, string> FwStatusWatchdog = new ConcurrentDictionary<NetworkAddress, string>();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> FwStatusWatchdogTimers = new ConcurrentDictionary<string, CancellationTokenSource>();

        // These two delays indicate what durations are needed before we can reasonably expect
        // a device to be done installing the firmware. There is a default set of devices
        // that do not need the extra time, so the long delay is also used to be cautious.
        private const int FwStatusWatchdogTimerDefault = 15;
        private const int FwStatusWatchdogTimerExtended = 40;

        // This is used to ensure that no other connection attempts are made when only one
        // connection is really needed
        private CancellationTokenSource connectionCancellationTokenSource = new CancellationTokenSource(WithConnectionTimeout);
        #endregion
        #region Events
        public event Action<IEnumerable<IBleDevice>> ScanResponsesAvailable = _ => { };

        public event Action CheckOutdatedScanResponses = () => { };

        public event Action ScansStopped = () => { };

        // Share connection state notifications
        public event Action<ConnectionState> ConnectionStateChange = _ => { };

        public event Func<NetworkAddress, string, bool, Task> GroupFirmwareStateChange = (_, __, ___) => Task.FromResult(0);

        public event Func<string, Task> GroupFirmwareStateTimedOut = _ => Task.FromResult(0);
        #endregion

        #region Router State Data
        // Single thread in-order routing queue
        private AsyncQueue<BleConnectedTask> _routingQueue = new AsyncQueue<BleConnectedTask>();

        private readonly int AllowedConnectionAttemptTimeout = 5000;

        // When TRUE, tells the router loop to exit
        private AutoResettingFuture<bool> _stopRoutingFuture;

        private BleConnectedTask currentRoutedItem = null;

        // Signals to our component to wait for next request.
        private bool _routingActive;

        private bool _scanWhenResumed = false;

        private bool _throwOnUncaughtException;

        // Focus Only...  Signal to the BLE connection watchdog that we need to disconnect
        // as fast as possible.
        private AutoResettingFuture<bool> WaitForDisconnect;

        // This is used by the callbacks used internally to signal
        // that an async operation (like disconnection of Ble) is completed
        private AutoResettingFuture<bool> DisconnectionFuture;

        // This is the callback used by the Ble adapter to signal that
        // a connection with the device is active.
        //
        // This event is also used to prevent any Ble routing from happening and
        // hang the client until a connection is established
        private AutoResettingFuture<bool> ConnectionFuture;

        // Indicates if this Adapter is the android based one
        // We need to use special logic if its Android based.
        private readonly bool IsAndroidAdapter;
        #endregion

        #region Activity Management
        private readonly RepeatingTask AdvertisementWorker;
        private readonly RepeatingTask OutdatedAdvertisementWorker;
        private ConnectionState CurrentConnectionState = ConnectionState.Disconnected;
        private AutoResettingFuture<bool> _routingQueuePausedFuture;

        // Android specific parameters
        // Android allows an application to scan for BLE 5 Times withing 30 seconds, we need
        // need to respect this limit to avoid issues
        private const int AndroidScanningWindow = 30;
        private const int AndroidAllowedScansWithinWindow = 5;
        private const int AndroidScanningWindowMs = AndroidScanningWindow * 1000;
        private List<DateTime> _bleScanOccurences = new List<DateTime>();
        private CancellationTokenSource _androidScanDelayTokenSource = null;

        /// <summary>
        /// The adapter events are wired before the workers are created, so scan results can arrive
        /// as soon as the adapter starts scanning.
        /// </summary>
        public BleRouter(IBleAdapter adapter, bool throwOnUncaughtException = false)
        {
            Adapter = adapter;
            Adapter.DeviceScanned += OnDeviceScanned;
            Adapter.DeviceDiscovered += OnDeviceDiscovered;
            Adapter.StateChanged += OnStateChanged;
            _throwOnUncaughtException = throwOnUncaughtException;

            AdvertisementWorker = new RepeatingTask(ConsumeAdvertisements, 500);
            OutdatedAdvertisementWorker = new RepeatingTask(TriggerOutdatedAdvertisementsCheck, 2000);

            // Set this flag to true for usage in logic that depends on it
            // This will reduce the amount of hack required below
            if (Adapter.GetType().FullName.Contains("Android"))
            {
                IsAndroidAdapter = true;
                AllowedConnectionAttemptTimeout = 25000;
            }

            ConnectedAccessPointId = Guid.Empty;
            // Registered last so that every raised ConnectionStateChange, including those from
            // client handlers, keeps CurrentConnectionState current for IsScanning, IsDisconnected
            // and the waitForDisconnect checks.
            ConnectionStateChange += state => CurrentConnectionState = state;
        }

        /// <summary>
        /// Each advertisement is matched against the parsers in a fixed order, and the first parser
        /// that accepts it decides the device type. A payload two parsers could accept is therefore
        /// always claimed by the earlier one, so reordering these blocks changes how devices are
        /// classified.
        /// </summary>
        private void OnDeviceScanned(object sender, BleAdvertisementPackage advertisements)
        {
            if (advertisements.Values == null)
            {
                return;
            }

            // We didn't discover this peripheral. No worries... we can't connect to it. let's leave.
            if (!Peripherals.ContainsKey(advertisements.DeviceId))
            {
                return;
            }

            // getting advertisements might not include the wanted vendor specific ( or anyone at all )
            var values = advertisements.Values.FindAll(bav => bav != null);
            if (!values.Any(bav => (int)bav.Type == VendorSpecificAdvertisementType))
            {
                return;
            }

            // Get our device (from the discovery cache)
            var peripheral = Peripherals[advertisements.DeviceId];
            var rssi = advertisements.Rssi;

            // The current way we deal with this is to have the broadcasted information
            // tell us what flavor of device this is, then we can dump the others into
            // their appropriate data buckets.
            //
            // an alternative (and possibly better way) would be to query each individual
            // device property until we get a valid response..  That way we could simply
            // abstract all of this logic away - but...  that would make the scanning process
            // take significantly longer, because nLight devices only support 1 read per connection.
            //
            // Scanning once per device type seemws a bit better and allows us to isolate
            // a device using a specific flavor that may break the contract
            //
            // We can always change that later on
            // Parse nLight Air zone data
            if (RedboxZoneData.TryParse(values, out var redboxDeviceData))
            {
                QueueScanResponse(peripheral, redboxDeviceData, rssi);
                return;
            }

            // Parse nConfig zone data - we might have to pass the pin code
            // to eventually read some info.
            if (OnRampZoneData.TryParse(values, out var nConfigDeviceData))
            {
                QueueNConfigScanResponse(peripheral, nConfigDeviceData, rssi);
                return;
            }

            // Parse BleMeshProvisioning zone data
            if (BleMeshProvisioningData.TryParse(values, out var bleMeshProvisioningData))
            {
                QueueBleMeshProvisioningScanResponse(peripheral, bleMeshProvisioningData, rssi);
                return;
            }

            // Parse BleMeshProxy zone data
            if (BleMeshProxyData.TryParse(values, out var bleMeshProxyData))
            {
                QueueBleMeshProxyScanResponse(peripheral, bleMeshProxyData, rssi);
                return;
            }

            // Parse WRC Jalrotra Config zone data
            if (WrcJalrotraConfigData.TryParse(values, out var wrcJalrotraConfigData))
            {
                QueueWrcJalrotraConfigScanResponse(peripheral, wrcJalrotraConfigData, rssi);
                return;
            }

            // Parse CLS dynamic zone data
            if (ClsDynamicData.TryParse(values, out var clsDynamicData))
            {
                QueueClsDynamicScanResponse(peripheral, clsDynamicData, rssi);
                return;
            }

            // Parse CLS static zone data
            if (ClsStaticData.TryParse(values, out var clsStaticData))
            {
                ProcessClsStaticScanResponse(peripheral, clsStaticData);
                return;
            }
        }

        /// <summary>
        /// A rediscovered id overwrites the cached peripheral, so clients built later use the
        /// latest device object.
        /// </summary>
        private void OnDeviceDiscovered(object sender, BleDeviceBase device)
        {
            Peripherals[device.Id] = device;
        }

        private void OnStateChanged(object sender, BleAdapterState state)
        {
            if (state == BleAdapterState.PoweredOff)
            {
                App.GetInstance.DisplayNativeAlert("Bluetooth", AppResources.BtDisabledWarning);
            }
        }

        // We are using a single threaded assumption as the basis for our ble queue
        // This may not necessarily be a good idea - but for now, it basically works
        private async Task<bool> RouteNextItem()
        {
            var clientDisconnected = true;
            Log.Info("##BLE Router: Waiting on next connected task to be queued...");

            // Queue here and return to the busy waiting loop 
            currentRoutedItem = await _routingQueue.DequeueAsync().ConfigureAwait(false);
            Log.Info("##BLE Router: Task dequeued, acquiring connection...");
            if (currentRoutedItem is BleConnectedTaskRedbox rtask)
            {
                var client = await GetRedboxBleClientAsync(currentRoutedItem.AccessPointId).ConfigureAwait(false);
                Log.Info("##BLE Router: nLAir Device connection attempt completed, delegating to queued task...");
                await rtask.Run(client, _throwOnUncaughtException).ConfigureAwait(false);
                clientDisconnected &= client == null;
            }
            else if (currentRoutedItem is BleConnectedTaskWrcJalrotraConfig wrctask)
            {
                var password = (currentRoutedItem as BleConnectedTaskWrcJalrotraConfig).ConfigurationPasscode;
                var client = await GetWrcJalrotraConfigBleClientAsync(currentRoutedItem.AccessPointId, password).ConfigureAwait(false);
                Log.Info("##BLE Router: WRC Jalrotra Config Device connection attempt completed, delegating to queued task...");
                await wrctask.Run(client, _throwOnUncaughtException).ConfigureAwait(false);
                clientDisconnected &= client == null;
            }
            else if (currentRoutedItem is BleConnectedTaskWrcSmartphoneProvisioner wrcSmartphoneProvisioningTask)
            {
                var password = (currentRoutedItem as BleConnectedTaskWrcSmartphoneProvisioner).ConfigurationPasscode;
                var client = await GetWrcSmartphoneProvisioningBleClientAsync(
                    id: currentRoutedItem.AccessPointId,
                    configurationPasscode: password,
                    sequenceNumber: MeshSequenceNumber).ConfigureAwait(false);
                Log.Info("##BLE Router: WRC Smartphone Provisioning Device connection attempt completed, delegating to queued task...");
                await wrcSmartphoneProvisioningTask.Run(client, _throwOnUncaughtException).ConfigureAwait(false);
                clientDisconnected &= client == null;
            }
            else if (currentRoutedItem is BleConnectedTaskWrcProxy wrcProxyTask)
            {
                var networkKey = wrcProxyTask.NetworkKey;
                var applicationConfigurationKey = wrcProxyTask.ApplicationConfigurationKey;
                var applicationControlKey = wrcProxyTask.ApplicationControlKey;
                var ivIndex = wrcProxyTask.IvIndex;
                var deviceKey = wrcProxyTask.DeviceKey;
                var client = await GetBleMeshProxyClientAsync(
                    id: currentRoutedItem.AccessPointId,
                    networkKey: networkKey,
                    applicationConfigurationKey: applicationConfigurationKey,
                    applicationControlKey: applicationControlKey,
                    deviceKey: deviceKey,
                    ivIndex: ivIndex,
                    sequenceNumber: MeshSequenceNumber).ConfigureAwait(false);

                Log.Info("##BLE Router: WRC Proxy Device connection attempt completed, delegating to queued task...");
                await wrcProxyTask.Run(client, _throwOnUncaughtException).ConfigureAwait(false);
                clientDisconnected &= client == null;
            }
            else if (currentRoutedItem is BleConnectedTaskNConfig ncfgtask)
            {
                var pinCode = (currentRoutedItem as BleConnectedTaskNConfig).PinCode;
                var client = await GetBleNConfigClientAsync(currentRoutedItem.AccessPointId, pinCode).ConfigureAwait(false);
                Log.Info("##BLE Router: nConfig Device connection attempt completed, delegating to queued task...");
                await ncfgtask.Run(client, _throwOnUncaughtException).ConfigureAwait(false);
                clientDisconnected &= client == null;
            }
            else
            {
                // An unknown task type propagates to RunRouter's general handler, which
                // disconnects everything and fails the current item.
                throw new NotImplementedException("Connected Task class not implemented");
            }

            Log.Info("##BLE Router: Finished executing delegate item");

            // Check the next router item and see if its the same device we are currently connected to...
            //
            // If it is, we will not issue a disconnect, but instead, let the next router cycle down
            //      to the client handler in case we have an available connection that we can reuse to
            //      speed up transaction times, especially on drastically shared or valuable connections
            // If its not, disconnect from the access point
            var nextItem = _routingQueue.Peek();
            if (nextItem != null && nextItem.AccessPointId == currentRoutedItem.AccessPointId)
            {
                Log.Info("##BLE Router: Not disconnecting from client, next task wants the same connection.");
                return clientDisconnected;
            }
            else if (currentRoutedItem.DisconnectWhenComplete)
            {
                Log.Info("##BLE Router: Disconnecting from client...");
                await DisconnectAllAsync().ConfigureAwait(false);
            }

            return true;
        }

        // However, we could improve this logic to have the router assign the lowes possible
        // cycle time on requests to allow for much more rapid transfers to occur. targeting
        // the actual communication rather than waiting a fixed duration which may starve the task
        private async Task RunRouter()
        {
            // Wait for task
            while (true)
            {
                if (_routingQueuePausedFuture != null)
                {
                    Log.Info("##BLE Router: Waiting for router to become unpaused...");
                    _routingActive = false;
                    await _routingQueuePausedFuture.ExpectEvent().ConfigureAwait(false);
                }

                // Intentional router stop. Stop execution of the routing loop..
                if (_stopRoutingFuture != null)
                    break;

                _routingActive = true;
                try
                {
                    Log.Info("##BLE Router: Starting next routing cycle.");
                    await RouteNextItem().ConfigureAwait(false);
                    // The lock is taken on the future that is then set to null here. A caller that
                    // set WaitForDisconnect is released once the routed item that follows has
                    // finished.
                    if (WaitForDisconnect != null)
                    {
                        lock (WaitForDisconnect)
                        {
                            WaitForDisconnect.SignalEvent(true);
                            WaitForDisconnect = null;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Info("##BLE Router: Router intentionally stopped.");

                    // Task was cancelled... if instead it hasn't yet been started
                    // issue a Task.Fail() call to reset it
                    if (currentRoutedItem != null)
                    {
                        await currentRoutedItem.Fail().ConfigureAwait(false);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");

                    Log.Info($"{DateTime.Now}:  BLE router ran into an uncaught exception:");
                    Log.Error(ex.ToString());

                    await TryRecoverOnException().ConfigureAwait(false);

                    Log.Info($"{DateTime.Now}:  Resuming routing anyway...");
                }
            }

            _routingActive = false;

            // Graceful stop was issued
            if (_stopRoutingFuture != null)
            {
                _stopRoutingFuture.SignalEvent(true);
            }
        }

        /// <summary>
        /// Resumes a paused loop if there is one, otherwise starts a new loop on the thread pool. A
        /// call made while routing is active does nothing, which prevents two loops from dequeuing
        /// concurrently.
        /// </summary>
        public void StartRouting()
        {
            // It should not happen, but just in case
            if (_routingActive)
            {
                return;
            }

            // Resume routing if it said we needed to pause
            if (_routingQueuePausedFuture != null)
            {
                Log.Info($"{DateTime.Now}:  Resuming BLE routing...");

                _routingQueuePausedFuture.SignalEvent(true);
                _routingQueuePausedFuture = null;
            }
            // Start routing
            else
            {
                Log.Info($"{DateTime.Now}:  Initiating BLE routing...");
                Task.Run(RunRouter);
            }
        }

        /// <summary>
        /// Clears pending work, releases any pause, and waits until the loop acknowledges the stop.
        /// It returns immediately when the loop is not active. This includes a paused loop, because
        /// the loop sets _routingActive to false while it waits on the pause.
        /// </summary>
        public async Task StopRouting()
        {
            if (!_routingActive)
            {
                return;
            }

            Log.Info($"{DateTime.Now}:  Stopping SensorNet requests...");

            // Add a dice that will deactivate the routing queue
            _stopRoutingFuture = new AutoResettingFuture<bool>();
            var tsk = _stopRoutingFuture.ExpectEvent();

            // Clear the queue
            _routingQueue.Clear();

            // Signal that we are not paused anymore
            // This will allow the routing thread to get
            // through and complete the next loop
            if (_routingQueuePausedFuture != null)
            {
                _routingQueuePausedFuture.SignalEvent(true);
            }

            await tsk.ConfigureAwait(false);
            _stopRoutingFuture = null;

            Log.Info($"{DateTime.Now}:  Stopped SensorNet requests.");
        }

        /// <summary>
        /// Pausing takes effect only at the start of the next cycle. An item already running
        /// finishes first.
        /// </summary>
        private void PauseRouting()
        {
            if (!_routingActive)
            {
                return;
            }

            Log.Info($"{DateTime.Now}:  Pausing BLE routing...");

            _routingQueuePausedFuture = new AutoResettingFuture<bool>();
        }

        /// <summary>
        /// Clearing ConnectionFuture ensures the next Get*ClientAsync call does not wait on a
        /// future whose owner has failed.
        /// </summary>
        private async Task TryRecoverOnException()
        {
            await DisconnectAllAsync().ConfigureAwait(false);

            ConnectionFuture = null;

            // Issue an event to whatever that's waiting on this task
            if (currentRoutedItem != null)
            {
                await currentRoutedItem.Fail().ConfigureAwait(false);
            }
        }

        // This implementation does not increase connection time as the WithConnection method was
        // offered another token that gets triggered by the Awaiter, (this function in this case)
        // and is cancelled once a device is found.
        //
        // This is to facilitate WithConnection methods on devices that we know the id of
        // but are currently not in the collection
        public async Task WaitForAccessPointAvailability(Guid accessPointId, CancellationToken token = default(CancellationToken))
        {
            // This loops because DisconnectAllAsync may start a new disconnection while the
            // previous one is still being awaited.
            while (DisconnectionFuture != null)
            {
                Log.Info("Waiting for disconnection to complete before opening a new connection...");
                var dtk = new CancellationTokenSource(WithConnectionTimeout);
                try
                {
                    await DisconnectionFuture.ExpectEvent(dtk.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { Log.Info("Waiting for disconnection timed out"); }
            }

            // If we're connected or we have found, just continue about our business...
            if (ConnectedAccessPointId == accessPointId)
            {
                return;
            }

            if (Peripherals.ContainsKey(accessPointId))
            {
                return;
            }

            Log.Info($"{DateTime.Now}:  Waiting on access point availability: {accessPointId}");

            // Awaiting cancellation is meant to happen in WaitForScanResponse, which will cancel
            // the scanning process once it has finished the await
            await WaitForScanResponse(scan => scan.Id == accessPointId, token, ShortScanTimeout).ConfigureAwait(false);

            Log.Info($"{DateTime.Now}:  Access Point discovered.");
        }

        // Indiscriminately disconnects all ble clients that we have potentially opened
        // this is used to save power and to prevent dangling connections that wont properly
        // perform our work because of the LilBattery's limited connection capabilities.
        public async Task DisconnectAllAsync()
        {
            if (DisconnectionFuture != null)
            {
                return;
            }

            // Setup our disconnection future
            DisconnectionFuture = new AutoResettingFuture<bool>();

            try
            {
                // Wait for all BLE clients to kill us
                foreach (var bleClient in RedboxClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (RedboxClients)
                {
                    RedboxClients.Clear();
                }

                foreach (var bleClient in WrcJalrotraConfigClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (WrcJalrotraConfigClients)
                {
                    WrcJalrotraConfigClients.Clear();
                }

                foreach (var bleClient in NConfigClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (NConfigClients)
                {
                    NConfigClients.Clear();
                }


                foreach (var bleClient in WrcSmartphoneProvisioningClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (WrcSmartphoneProvisioningClients)
                {
                    WrcSmartphoneProvisioningClients.Clear();
                }

                foreach (var bleClient in BleMeshProvisioningClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (BleMeshProvisioningClients)
                {
                    BleMeshProvisioningClients.Clear();
                }

                foreach (var bleClient in BleMeshProxyClients.Values)
                {
                    await bleClient.DisconnectAsync().ConfigureAwait(false);
                }
                lock (BleMeshProxyClients)
                {
                    BleMeshProxyClients.Clear();
                }
            }
            finally
            {
                // The future is signalled before it is set to null, even when a client's disconnect
                // throws, so waiters in WaitForAccessPointAvailability are released and then see
                // no pending disconnect.
                lock (DisconnectionFuture)
                {
                    DisconnectionFuture.SignalEvent(true);
                    DisconnectionFuture = null;
                }
            }
        }

        public async Task WaitForConnection()
        {
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// While a scan is running, the injected device goes through the same batched queue as real
        /// results. Otherwise it is delivered to listeners immediately.
        /// </summary>
        public void FakeScanResponse(RedboxDevice scanResponse)
        {
            // Enqueue received scans to the device collection
            // we intentionally hijack and broadcast devices instead of returning them from
            // the function, directly because we want concurrent device detection capability
            //

            if (Adapter.IsScanning)
            {
                _advertisementCollection.Enqueue(scanResponse);
            }
            else
            {
                ScanResponsesAvailable(
                    new List<RedboxDevice> { scanResponse });
            }
        }
        #endregion

        #region Background Workers
        /// <summary>
        /// Runs every 500 ms while scanning and delivers the batch of queued devices in one event.
        /// </summary>
        private async Task ConsumeAdvertisements(CancellationToken token)
        {
            var devices = await _advertisementCollection.Flush(token).ConfigureAwait(false);
            ScanResponsesAvailable(devices);
        }

        /// <summary>
        /// Runs every 2000 ms while scanning is stopped, so listeners can age out stale entries.
        /// The zero delay only observes cancellation.
        /// </summary>
        private async Task TriggerOutdatedAdvertisementsCheck(CancellationToken token)
        {
            await Task.Delay(0, token).ConfigureAwait(false);
            CheckOutdatedScanResponses();
        }
        #endregion

        #region Utility Methods
        public int GetScanDelay()
        {
            double timeDiff;
            return GetScanDelay(DateTime.Now, out timeDiff);
        }

        /// <summary>
        /// Returns how long an Android scan start must wait to stay within 5 starts per 30000 ms.
        /// timeDiff is 30001 when no throttling applies. For example, with 5 starts in the window
        /// and the oldest 22000 ms ago, the delay is 30000 - 22000 + 250 = 8250 ms. Index 0 is the
        /// oldest start because starts are appended in time order.
        /// </summary>
        private int GetScanDelay(DateTime now, out double timeDiff)
        {
            timeDiff = AndroidScanningWindowMs + 1;
            if (IsAndroidAdapter)
            {
                var scanDelay = 0;
                // removing previous scans that have left the monitoring window
                _bleScanOccurences.RemoveAll(occ => now.Subtract(occ).TotalMilliseconds > AndroidScanningWindowMs);
                if (_bleScanOccurences.Count >= AndroidAllowedScansWithinWindow)
                {
                    // We DID scan BLE a lot recently... let's keep track of this.
                    timeDiff = now.Subtract(_bleScanOccurences[0]).TotalMilliseconds;
                    if (timeDiff <= AndroidScanningWindowMs)
                    {
                        // Android will blown up and reject our new scan.
                        // Let's asked the connection routine to ask us to come back later
                        // on.
                        scanDelay = AndroidScanningWindowMs - (int)timeDiff + 250;
                    }
                }

                return scanDelay;
            }

            return 0;
        }

        // This function will only trigger scanning. It will not wait until all scanned devices
        // have been found.
        public async Task ScanForDevicesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (Adapter.IsScanning)
            {
                Log.Info("Already scanning, restarting scans...");
                TaskTools.DontBlock(StopScanningForDevices());
                // The stop is not awaited. The 500 ms pause gives the adapter time to stop before
                // a new scan is started.
                await Task.Delay(500).ConfigureAwait(false);
            }

            if (!AdvertisementWorker.IsRunning)
            {
                // Updates UI
                AdvertisementWorker.Run();
                // The outdated-advertisement check runs only while not scanning. Starting a scan
                // stops it, and StopScanningForDevices restarts it.
                await OutdatedAdvertisementWorker.Stop().ConfigureAwait(false);
            }

            try
            {
                Log.Info($"Starting a scan for devices... {_bleScanOccurences.Count}");

                // We'll guarentee that we can circumvent Android scanning errors by delaying
                // the scanning process until we're sure enough time has passed since window began
                if (IsAndroidAdapter)
                {
                    var now = DateTime.Now;

                    var timeDiff = 0d;
                    var scanDelay = GetScanDelay(now, out timeDiff);

                    if (scanDelay > 0)
                    {
                        // If somehow we're already waiting in the scan queue, (ie multiple calls to scans from multiple calls...)
                        // Cancel the second call to prevent ourselves from wasting cpu cycles
                        if (_androidScanDelayTokenSource != null && !_androidScanDelayTokenSource.IsCancellationRequested)
                        {
                            Log.Info("Already waiting for scan start...");
                            return;
                        }

                        Log.Warn("Next scan will get rejected by Android...");
                        Log.Info($"More than {AndroidAllowedScansWithinWindow} scan starts within {timeDiff}ms");
                        Log.Info($"Next allowed scan start will be in {scanDelay}ms");

                        App.GetInstance.Respond("connection:restartingBle", new { scanDelay });

                        _androidScanDelayTokenSource = new CancellationTokenSource();
                        // StopScanningForDevices cancels this delay. The resulting
                        // TaskCanceledException skips the scan and goes straight to the finally
                        // block.
                        await Task.Delay(scanDelay, _androidScanDelayTokenSource.Token).ConfigureAwait(false);
                    }

                    // Just in case.. Reload our info..
                    _bleScanOccurences.Add(now);
                }

                // Empty our peripheral discovery list
                Peripherals.Clear();
                WrcJalrotraConfigPeripherals.Clear();

                ConnectionStateChange.Invoke(ConnectionState.Scanning);

                await Adapter.ScanForDevicesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) { }
            finally
            {
                // Restart scan when we cancel a token, but haven't found all devices yet
                if (cancellationToken.IsCancellationRequested && ScanWatchdogsRedbox.Count > 0)
                {
                    Log.Debug($"Auto-restarting scans... Watchdog count: {ScanWatchdogsRedbox.Count}");
                    await StopScanningForDevices().ConfigureAwait(false);
                    await Task.Delay(TenSecondTimeout).ConfigureAwait(false);
                    var token = new CancellationTokenSource(ShortScanTimeout);
                    TaskTools.DontBlock(ScanForDevicesAsync(token.Token));
                }
                else
                {
                    await StopScanningForDevices().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stops the UI worker and the adapter scan, cancels any throttle wait, reports
        /// Disconnected if the state was Scanning or Connecting, and then restarts the
        /// outdated-entry worker.
        /// </summary>
        private async Task StopScanningForDevices()
        {
            // The normal flush will occur to send these remaining devices but since we do not
            // expect any additional devices we will shut down the advertising worker
            var advTask = AdvertisementWorker.Stop();
            
            // Signal the throttle to not delay further scanning if we were waiting
            if (_androidScanDelayTokenSource != null)
            {
                _androidScanDelayTokenSource.Cancel();
            }

            // Stop scanning only if we are scanning...
            if (Adapter.IsScanning)
            {
                Log.Info("Stopping the scan for devices...");
                Adapter.StopScanningForDevices();
            }

            if (CurrentConnectionState == ConnectionState.Scanning || CurrentConnectionState == ConnectionState.Connecting)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
            }

            await advTask.ConfigureAwait(false);

            if (!OutdatedAdvertisementWorker.IsRunning)
            {
                OutdatedAdvertisementWorker.Run();
            }

            ScansStopped();
        }

        /// <summary>
        /// Cancels the shared connection token and drops every scan watchdog, so pending
        /// WithConnection* scans stop matching devices. Watchdogs are removed from the registry
        /// only. Their waiters end through their own tokens.
        /// </summary>
        public async Task CancelCurrentConnectionAttempt()
        {
            await DisconnectAllAsync().ConfigureAwait(false);
            ScanWatchdogsRedbox.Clear();
            ScanWatchdogsNConfig.Clear();
            ScanWatchdogsWrc.Clear();
            ScanWatchdogsWrcJalrotraConfig.Clear();
            ScanWatchdogsWrcProxy.Clear();
            ScanWatchdogsBleMeshProvisioning.Clear();
            connectionCancellationTokenSource.Cancel();
            ConnectionFuture = null;
        }

        public void ActivateScans(CancellationToken cancellationToken = default(CancellationToken))
        {
            TaskTools.DontBlock(ScanForDevicesAsync(cancellationToken));
        }

        public void DeactivateScans()
        {
            TaskTools.DontBlock(StopScanningForDevices());
        }

        /// <summary>
        /// Resuming restarts scanning only if the adapter was scanning at the moment of pausing.
        /// The restarted scan has no timeout token.
        /// </summary>
        public void PauseScans()
        {
            _scanWhenResumed = Adapter.IsScanning;
            DeactivateScans();
        }


        public void ResumeScans()
        {
            if (_scanWhenResumed)
            {
                ActivateScans();
            }
        }
        #endregion

        #region Access Point Connection State Actions
        /// <summary>
        /// Creates the per-client state handler that tracks which access point is connected. A
        /// Disconnected report that arrives during a scan is swallowed, so listeners keep seeing
        /// Scanning while the connection drops underneath.
        /// </summary>
        public Action<ConnectionState> CreateConnectionStateChangeHandler(Guid accessPointId)
        {
            return state =>
            {
                switch (state)
                {
                    case ConnectionState.Authenticating:
                    case ConnectionState.Connected:
                    case ConnectionState.Authenticated:
                        ConnectedAccessPointId = accessPointId;
                        break;

                    case ConnectionState.Disconnected:
                    case ConnectionState.Connecting:
                    case ConnectionState.Degraded:
                        ConnectedAccessPointId = Guid.Empty;
                        break;
                }
                
                // If we're scanning, lie to the app and say we're disconnecting.
                // Also, do not store the connection access point id to minimize the chances of another device trying
                // to introduce itself
                if (Adapter.IsScanning && state == ConnectionState.Disconnected)
                {
                    Log.Info("Device disconnected, scanning in progress...");
                }
                else
                {
                    ConnectionStateChange(state);
                }
            };
        }
        #endregion

        #region Device Precense Packets
        /// <summary>
        /// Dynamic CLS advertisements only register the device. It reaches the listeners once its
        /// static data has been decrypted. TryAdd keeps the first instance seen for an id.
        /// </summary>
        private void QueueClsDynamicScanResponse(BleDeviceBase device, ClsDynamicData zoneData, int rssi)
        {
            var clsData = new ClsDevice(device, zoneData, rssi);

            if (clsData.Id == Guid.Empty)
            {
                return;
            }

            // Keep track of cls telemetry aggregate devices so we can start collecting static data
            // when the end user requests info
            ClsAccessPointDevices.TryAdd(device.Id, clsData);
        }

        private void ProcessClsStaticScanResponse(BleDeviceBase device, ClsStaticData zoneData)
        {
            var id = device.Id;
            ClsDevice clsDevice;
            if (ClsAccessPointDevices.ContainsKey(id) && ClsAccessPointDevices.TryGetValue(id, out clsDevice))
            {
                // Check if  this is an encrypted response. If it is, we need to decrypt its response
                // once we know what to do with this
                if (clsDevice.IsEncrypted)
                {
                    clsDevice.TryDecryptData(zoneData);
                    if (!clsDevice.IsEncrypted)
                    {
                        // As soon as we scanned it, remove it from the scan list
                        ClsDevice removedDevice;

                        // Only add this back to the main device collection once we've decrypted it
                        ClsAccessPointDevices.TryRemove(id, out removedDevice);
                        _advertisementCollection.Enqueue(clsDevice);
                    }
                }
            }
        }
        #endregion

        #region Routed Device Connection Actions Task Items
        // nConfig connection work
        //
        // Does not add a secondary scanning parameter for find connection, since its a
        // hardware collector.
        public async Task WithConnectionToNConfig(Guid accessPointId, string pinCode, Func<NioBtClient, NConfigDevice, Task> connectedTask, Func<bool, Task> onFailure, bool waitForDisconnect = false, bool disconnectWhenComplete = false)
        {
            var ncfgtask = new BleConnectedTaskNConfig(accessPointId, pinCode, connectedTask, onFailure);

            ncfgtask.DisconnectWhenComplete = disconnectWhenComplete;

            // The shared connection token is cancelled after every successful scan, so each call
            // that finds it cancelled creates a fresh 10000 ms window.
            if (connectionCancellationTokenSource.IsCancellationRequested)
            {
                connectionCancellationTokenSource = new CancellationTokenSource(NConfigScanDelayTimeout);
            }

            if (CurrentConnectionState != ConnectionState.Connected || _currenDevice?.Id != accessPointId)
            {
                try
                {
                    _currenDevice = await WaitForScanResponseNConfigDevice(
                        device => device.Id == accessPointId,
                        token: connectionCancellationTokenSource.Token).ConfigureAwait(false);

                    connectionCancellationTokenSource.Cancel();
                }
                catch (Exception)
                {
                    await ncfgtask.Fail().ConfigureAwait(false);
                    return;
                }
            }

            ncfgtask.CurrentDevice = _currenDevice;

            _routingQueue.Enqueue(ncfgtask);

            await ncfgtask.WaitToComplete().ConfigureAwait(false);

            // Waiting for a disconnect relies on WaitForDisconnect being set elsewhere, because
            // this overload never creates it.
            if (waitForDisconnect && this.CurrentConnectionState != ConnectionState.Disconnected)
            {
                await WaitForDisconnect.ExpectEvent().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The form of the nConfig connection work that names the PIN, the work and the error
        /// action; it queues the same work as the pinCode form with its defaults.
        /// </summary>
        public Task WithConnectionToNConfig(Guid accessPointId, string pin, Func<NioBtClient, NConfigDevice, Task> action, Func<bool, Task> errorAction)
        {
            return WithConnectionToNConfig(accessPointId, pin, action, errorAction, false, false);
        }

        /// <summary>
        /// nConfig connection work with the connection options by name. deferDisconnect keeps the
        /// connection open once the work is done; useLongPair gives the scan for the access point
        /// the long scan window; requireUpdate waits for a fresh scan response of the access point
        /// even while a connection is up; showSummary logs the outcome and duration of the work.
        /// </summary>
        public async Task WithConnectionToNConfig(Guid accessPointId, string pinCode, Func<NioBtClient, NConfigDevice, Task> connectedTask, Func<bool, Task> taskCancelled, bool deferDisconnect = false, bool useLongPair = false, bool requireUpdate = false, bool showSummary = false)
        {
            var failed = false;
            var started = DateTime.UtcNow;
            var ncfgtask = new BleConnectedTaskNConfig(accessPointId, pinCode, connectedTask, cancelled =>
            {
                failed = true;
                return taskCancelled(cancelled);
            });

            ncfgtask.DisconnectWhenComplete = !deferDisconnect;

            if (useLongPair)
            {
                connectionCancellationTokenSource = new CancellationTokenSource(LongScanTimeout);
            }
            else if (connectionCancellationTokenSource.IsCancellationRequested)
            {
                connectionCancellationTokenSource = new CancellationTokenSource(NConfigScanDelayTimeout);
            }

            if (requireUpdate || CurrentConnectionState != ConnectionState.Connected || _currenDevice?.Id != accessPointId)
            {
                try
                {
                    _currenDevice = await WaitForScanResponseNConfigDevice(
                        device => device.Id == accessPointId,
                        token: connectionCancellationTokenSource.Token,
                        scanTimeout: useLongPair ? LongScanTimeout : ShortScanTimeout).ConfigureAwait(false);

                    connectionCancellationTokenSource.Cancel();
                }
                catch (Exception)
                {
                    await ncfgtask.Fail().ConfigureAwait(false);
                    failed = true;
                }
            }

            if (!failed)
            {
                ncfgtask.CurrentDevice = _currenDevice;

                _routingQueue.Enqueue(ncfgtask);

                await ncfgtask.WaitToComplete().ConfigureAwait(false);
            }

            if (showSummary)
            {
                Log.Info($"##BLE Router: nConfig work on {accessPointId} {(failed ? "failed" : "completed")} after {(DateTime.UtcNow - started).TotalMilliseconds:0} ms.");
            }
        }

        // nConfig connection work
        //
        // Does not add a secondary scanning parameter for find connection, since its a
        // hardware collector.
        public async Task WithConnectionToNConfig(Models.ApplicationTypes.NConfig.Device scanResponse, string pinCode, Func<NioBtClient, NConfigDevice, Task> connectedTask, Func<bool, Task> onFailure)
        {
            var ncfgtask = new BleConnectedTaskNConfig(scanResponse.Id, pinCode, connectedTask, onFailure);
            NConfigAccessPointDevices.TryGetValue(scanResponse.Id, out var scannedDevice);
            ncfgtask.CurrentDevice = scannedDevice;
            _routingQueue.Enqueue(ncfgtask);

            await ncfgtask.WaitToComplete().ConfigureAwait(false);
        }

        /// <summary>
        /// Completes with the first nConfig device that matches the predicate. scanTimeout bounds
        /// only the scan itself, and -1 means no scan timeout. The wait ends only through the
        /// predicate or the token, so the token also needs a timeout to avoid waiting indefinitely.
        /// </summary>
        public async Task<NConfigDevice> WaitForScanResponseNConfigDevice(Predicate<NConfigDevice> predicate, CancellationToken token = default(CancellationToken), int scanTimeout = BleRouter.ShortScanTimeout)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            CancellationTokenSource cancellationTokenSource = null; // a timer that's used as a relative cancellation/time-out threshold
            if (scanTimeout > -1)
            {
                cancellationTokenSource = new CancellationTokenSource(scanTimeout);
            }
            var scanWatchdog = new ScanResponseFutureNConfig(predicate, true);

            NConfigDevice response = null;
            try
            {
                ActivateScans(cancellationTokenSource?.Token ?? CancellationToken.None);

                // The scan is started before the watchdog is registered, so a matching
                // advertisement that arrives in between is missed. The device will only be matched
                // on a later advertisement.
                ScanWatchdogsNConfig.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                response = await scanWatchdog.WaitForScanDevice(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsNConfig.TryRemove(scanWatchdog.Id, out var _);
            }
            return response;
        }

        /// <summary>
        /// Returns a communicating client, or connects one when autoConnect is set. It returns null
        /// when the device is not seen within AllowedConnectionAttemptTimeout or the connection
        /// fails.
        /// </summary>
        public async Task<NioBtClient> GetBleNConfigClientAsync(Guid id, string pinCode, bool autoConnect = true)
        {
            // Waiting here serialises connection attempts. Only one attempt owns ConnectionFuture
            // at a time, and other callers wait until it signals.
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }

            NioBtClient client = null;
            var clientFound = false;
            lock (NConfigClients)
            {
                clientFound = NConfigClients.TryGetValue(id, out client);
            }

            if (!clientFound && autoConnect)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateBleNConfigClient(id, pinCode);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.BtLink.IsCommunicating)
            {
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (autoConnect)
            {
                try
                {
                    if (ConnectionFuture == null)
                    {
                        ConnectionFuture = new AutoResettingFuture<bool>();
                    }

                    return await ConnectBleClientAsync(id, pinCode, client).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
                catch (Exception ex)
                {
                    // We may receive exceptions regarding being within a 5 sec reconnect window.
                    // This is actually the correct behavior because we can't connect to the board that quickly
                    // and must pass the lockout.  So we may be busy waiting while the lockout delay expires...
                    AppAnalytics.TrackException(ex, "Unknown connect BLE client error");
                    Log.Error($"Unhandled exception while attempting to connect to BLE client: {ex}");
                }
                finally
                {
                    // The future is cleared on every exit path. A caller that awaited it before it
                    // was signalled still receives its result.
                    ConnectionFuture = null;
                }
            }

            return null;
        }

        /// <summary>
        /// Failures are converted into a null result. Every failure path disconnects all clients
        /// and reports Disconnected, so the next attempt starts from a clean state.
        /// </summary>
        private async Task<NioBtClient> ConnectBleClientAsync(Guid id, string pinCode, NioBtClient client)
        {
            if (client == null)
            {
                client = InstantiateBleNConfigClient(id, pinCode);
            }

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);
                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                await DisconnectAllAsync().ConfigureAwait(false);
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                await DisconnectAllAsync().ConfigureAwait(false);
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                await DisconnectAllAsync().ConfigureAwait(false);
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                await DisconnectAllAsync().ConfigureAwait(false);
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                await DisconnectAllAsync().ConfigureAwait(false);
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
            }

            return null;
        }

        /// <summary>
        /// Every nConfig advertisement updates the cache and is evaluated by the watchdogs. Only
        /// named devices are shown to listeners.
        /// </summary>
        private void QueueNConfigScanResponse(BleDeviceBase device, OnRampZoneData zoneData, int rssi)
        {
            var hasName = !string.IsNullOrWhiteSpace(device.Name);
            var cfgDevice = new NConfigDevice(device, zoneData, rssi);

            // Keep track of nConfig devices that we have seen on each scan
            // these will be overwritten on new scans, so if we don't re-find them
            // we'll clean up the list then time-out our request
            NConfigAccessPointDevices[cfgDevice.Id] = cfgDevice;

            // Process our watchdog...
            foreach (var key in ScanWatchdogsNConfig)
            {
                if (ScanWatchdogsNConfig.TryGetValue(key.Key, out var item))
                {
                    // Let the watchdog deal with this, if the predicates are satisfied
                    item.Item1.EvaluateScan(cfgDevice);
                }
            }

            if (hasName)
            {
                _advertisementCollection.Enqueue(cfgDevice);
            }
        }


        /// <summary>
        /// Requires the device to be in both NConfigAccessPointDevices and Peripherals, otherwise
        /// it throws KeyNotFoundException. The new client replaces any earlier client for the same
        /// id.
        /// </summary>
        private NioBtClient InstantiateBleNConfigClient(Guid id, string pinCode)
        {
            var serialNumber = NConfigAccessPointDevices[id].SerialId;
            var os = (App.GetInstance == null) ? IApplicationInfoEnum.OsType.Unknown : App.GetInstance.ApplicationInfo.OsType;
            var cfgclient = new NioBtClient(pinCode, id, serialNumber, Peripherals[id], os);
            cfgclient.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (NConfigClients)
            {
                NConfigClients[id] = cfgclient;
            }
            return cfgclient;
        }
        #endregion

        #region NLAIR Methods
        // This is the main BLE access method to do work on a connected ble device
        // It will be queued up in a specific order and ensure that the connection is active
        // after the previous or new command(s) are issued
        public async Task WithConnectionTo(Guid accessPointId, Func<RedboxBleClient, Task> connectedTask, Func<bool, Task> onFailure)
        {
            var routedItem = new BleConnectedTaskRedbox(accessPointId, connectedTask, onFailure);

            if (connectionCancellationTokenSource.IsCancellationRequested)
            {
                // The window includes the Android throttle delay. For example, a 8250 ms throttle
                // gives 8250 + 5000 = 13250 ms to find the device.
                connectionCancellationTokenSource = new CancellationTokenSource(GetScanDelay() + WithConnectionTimeout);
            }

            // Wait for scan response to be available...
            try
            {
                await WaitForScanResponse(
                    a => a.Id == accessPointId,
                    token: connectionCancellationTokenSource.Token).ConfigureAwait(false);

                connectionCancellationTokenSource.Cancel();
            }
            catch (Exception)
            {
                await routedItem.Fail().ConfigureAwait(false);
                return;
            }

            // Enqueue the item for processing
            _routingQueue.Enqueue(routedItem);

            // Wait for the router to respond after execution
            await routedItem.WaitToComplete().ConfigureAwait(false);
        }

        // This will call the router with the already found device
        // The device must not have moved...
        public async Task WithConnectionTo(RedboxDevice scanResponse, Func<RedboxBleClient, Task> connectedTask, Func<bool, Task> onFailure)
        {
            var routedItem = new BleConnectedTaskRedbox(scanResponse.Id, connectedTask, onFailure);

            // Enqueue the item for processing
            _routingQueue.Enqueue(routedItem);

            // Wait for the router to respond after execution
            await routedItem.WaitToComplete().ConfigureAwait(false);
        }

        // Tries to grab the first device within the group that can be connected to
        public async Task<RedboxDevice> WaitForAnyBatteryDevice(GroupId groupId, IEnumerable<NetworkAddress> addresses, CancellationToken token = default(CancellationToken))
        {
            return await WaitForScanResponseDevice(
                    scan => addresses.Contains(scan.NetworkAddress) && scan.GroupId == groupId,
                    token: token,
                    scanTimeout: BleRouter.BatteryDeviceScanTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// The ShortScanTimeout default bounds only the scan. The wait ends only through a match or
        /// the token, so a token without a timeout can wait indefinitely.
        /// </summary>
        public async Task<Guid> WaitForScanResponse(Predicate<RedboxDevice> predicate, CancellationToken token = default(CancellationToken), int scanTimeout = BleRouter.ShortScanTimeout)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            CancellationTokenSource cancellationTokenSource = null; // a timer that's used as a relative cancellation/time-out threshold
            if (scanTimeout > -1)
            {
                cancellationTokenSource = new CancellationTokenSource(scanTimeout);
            }
            var scanWatchdog = new ScanResponseFutureRedbox(predicate, false);

            var id = Guid.Empty;
            try
            {
                ActivateScans(cancellationTokenSource?.Token ?? CancellationToken.None);

                ScanWatchdogsRedbox.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                id = await scanWatchdog.WaitForScan(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsRedbox.TryRemove(scanWatchdog.Id, out var _);
            }
            return id;
        }


        public async Task<RedboxDevice> WaitForScanResponseDevice(Predicate<RedboxDevice> predicate, CancellationToken token = default(CancellationToken), int scanTimeout = BleRouter.ShortScanTimeout)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            CancellationTokenSource cancellationTokenSource = null; // a timer that's used as a relative cancellation/time-out threshold
            if (scanTimeout > -1)
            {
                cancellationTokenSource = new CancellationTokenSource(scanTimeout);
            }
            var scanWatchdog = new ScanResponseFutureRedbox(predicate, true);

            RedboxDevice response = null;
            try
            {
                ActivateScans(cancellationTokenSource?.Token ?? CancellationToken.None);

                ScanWatchdogsRedbox.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                response = await scanWatchdog.WaitForScanDevice(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsRedbox.TryRemove(scanWatchdog.Id, out var _);
            }
            return response;
        }

        /// <summary>
        /// Redbox variant of the client lookup. It follows the same serialisation rules as
        /// GetBleNConfigClientAsync.
        /// </summary>
        public async Task<RedboxBleClient> GetRedboxBleClientAsync(Guid id, bool autoConnect = true)
        {
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }

            RedboxBleClient client = null;
            var clientFound = false;
            lock (RedboxClients)
            {
                clientFound = RedboxClients.TryGetValue(id, out client);
            }

            if (!clientFound && autoConnect)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateBleClient(id);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.BtLink.IsCommunicating)
            {
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (autoConnect)
            {
                try
                {
                    if (ConnectionFuture == null)
                    {
                        ConnectionFuture = new AutoResettingFuture<bool>();
                    }

                    return await ConnectBleClientAsync(id, client).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
                catch (Exception ex)
                {
                    // We may receive exceptions regarding being within a 5 sec reconnect window.
                    // This is actually the correct behavior because we can't connect to the board that quickly
                    // and must pass the lockout.  So we may be busy waiting while the lockout delay expires...
                    AppAnalytics.TrackException(ex, "Unknown connect BLE client error");
                    Log.Error($"Unhandled exception while attempting to connect to BLE client: {ex}");
                }
                finally
                {
                    ConnectionFuture = null;
                }
            }

            return null;
        }

        /// <summary>
        /// Requires SiteTokens to be set, because the auth tokens are applied before the client is
        /// registered.
        /// </summary>
        private RedboxBleClient InstantiateBleClient(Guid id)
        {
            var serialNumber = NLAirAccessPointDevices[id].SerialId;
            var os = (App.GetInstance == null) ? IApplicationInfoEnum.OsType.Unknown : App.GetInstance.ApplicationInfo.OsType;
            var client = new RedboxBleClient(id, serialNumber, Peripherals[id], os);

            client.SetAuthTokens(SiteTokens.GetAuthTokens());

            client.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (RedboxClients)
            {
                RedboxClients[id] = client;
            }

            return client;
        }

        /// <summary>
        /// Unlike the nConfig path, a failure here does not disconnect the other clients. Scanning
        /// is stopped without waiting before the connection attempt.
        /// </summary>
        private async Task<RedboxBleClient> ConnectBleClientAsync(Guid id, RedboxBleClient client)
        {
            try
            {
                await WaitForAccessPointAvailability(id, new CancellationTokenSource(AllowedConnectionAttemptTimeout).Token).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                AppAnalytics.TrackException(ex, "Timeout while searching for AP");
                ConnectionFuture?.SignalEvent(false);
                return null;
            }
            catch (OperationCanceledException)
            {
                ConnectionFuture?.SignalEvent(false);
                return null;
            }

            if (client == null)
            {
                client = InstantiateBleClient(id);
            }

            TaskTools.DontBlock(StopScanningForDevices());

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);

                // Update the MTU size setting. Smartphone support BLE versions 4.2 and above
                var advertisedFlags = NLAirAccessPointDevices[id].Flags;
                if (advertisedFlags.HasFlag(RedboxDeviceFlags.iOS))
                {
                    var mtu = await client.GetMtuSize().ConfigureAwait(false);
                    client.BtLink.MtuSize = mtu;
                    Log.Info($"MTU size updated to {mtu}");
                }

                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
            }

            return null;
        }

        /// <summary>
        /// Advertisements with an unsupported format version are dropped before reaching the cache,
        /// the watchdogs or the firmware tracking.
        /// </summary>
        private void QueueScanResponse(BleDeviceBase device, RedboxZoneData zoneData, int rssi)
        {
            // This must comply to the specification
            if (!RedboxZoneData.IsValidScanResponseFormat((byte)zoneData.FormatVersion))
            {
                return;
            }

            var hasName = !string.IsNullOrWhiteSpace(device.Name);
            var redboxDevice = new RedboxDevice(device, zoneData, rssi);
            NLAirAccessPointDevices[redboxDevice.Id] = redboxDevice;

            // Process our watchdog...
            foreach (var key in ScanWatchdogsRedbox)
            {
                if (ScanWatchdogsRedbox.TryGetValue(key.Key, out var item))
                {
                    // Let the watchdog deal with this, if the predicates are satisfied
                    item.Item1.EvaluateScan(redboxDevice);
                }
            }

            // Every valid advertisement feeds the firmware watchdog, including advertisements from
            // unnamed devices that are not shown to listeners.
            FwStatusWatchdogProcessScanResponse(redboxDevice);

            if (hasName)
            {
                _advertisementCollection.Enqueue(redboxDevice);
            }
        }

        #region Redbox Firmware Install Watchdog

        /// <summary>
        /// Starts a new group upgrade. The timers from the previous upgrade are cancelled first, so
        /// their time-outs do not fire for this one. Groups listed in groupsWithExtendedWatchdog
        /// wait 40 minutes, all others 15 minutes.
        /// </summary>
        public void FwStatusWatchdogInit(Dictionary<NetworkAddress, string> gmAddresses, List<NetworkAddress> gmAddressesSkipTimer, List<string> groupsWithExtendedWatchdog)
        {
            // Stop timers for previous upgrade
            foreach (var tok in FwStatusWatchdogTimers)
            {
                tok.Value.Cancel();
            }

            FwStatusWatchdog.Clear();
            FwStatusWatchdogTimers.Clear();

            foreach (var gm in gmAddresses)
            {
                FwStatusWatchdogAdd(gm.Key, gm.Value, !groupsWithExtendedWatchdog.Contains(gm.Value), gmAddressesSkipTimer.Contains(gm.Key));
            }
        }

        /// <summary>
        /// Each group has at most one timer. Adding another member of the same group does not reset
        /// that group's timer.
        /// </summary>
        public void FwStatusWatchdogAdd(NetworkAddress gmAddress, string groupId, bool useDefaultDelay, bool skipTimer = false)
        {
            FwStatusWatchdog.AddOrUpdate(gmAddress, groupId, (key, oldValue) => groupId);

            if (!skipTimer && !FwStatusWatchdogTimers.ContainsKey(groupId))
            {
                var tok = new CancellationTokenSource();
                FwStatusWatchdogTimers.TryAdd(groupId, tok);
                FwStatusTimeoutTimer(groupId, tok.Token, useDefaultDelay);
            }
        }

        public void FwStatusWatchdogRemove(NetworkAddress gmAddress)
        {
            FwStatusWatchdog.TryRemove(gmAddress, out var _);
        }

        public void FwStatusWatchdogRemove(string groupId)
        {
            foreach (var gmAddress in FwStatusWatchdog.Where((x => x.Value == groupId)).Select((x => x.Key)).ToList())
            {
                FwStatusWatchdogRemove(gmAddress);
            }
        }

        /// <summary>
        /// A failure flag ends tracking for this member and cancels its group's timer. A member
        /// that reports no failure flag stays tracked here until it is removed explicitly.
        /// </summary>
        private void FwStatusWatchdogProcessScanResponse(RedboxDevice scanResponse)
        {
            var gmAddress = scanResponse.NetworkAddress;

            // No need to process if GM is not in watchdog
            if (!FwStatusWatchdog.TryGetValue(gmAddress, out var groupId))
            {
                return;
            }

            // Check for install failure or boot complete statuses in scan response
            if (scanResponse.Flags.HasFlag(RedboxDeviceFlags.FirmwareOtaError) || scanResponse.Flags.HasFlag(RedboxDeviceFlags.SliteUpgradeFailure))
            {
                // Reported as false when FirmwareOtaError is set and as true when only
                // SliteUpgradeFailure is set. The event handler is not awaited.
                var upgradeStatus = !scanResponse.Flags.HasFlag(RedboxDeviceFlags.FirmwareOtaError);
                GroupFirmwareStateChange(scanResponse.NetworkAddress, groupId, upgradeStatus);
                FwStatusWatchdogRemove(gmAddress);

                // Stop the timeout timer of this group
                if (FwStatusWatchdogTimers.TryGetValue(groupId, out var tok))
                {
                    tok.Cancel();
                }
            }
        }

        /// <summary>
        /// Raises GroupFirmwareStateTimedOut once the delay passes without cancellation. A
        /// cancelled timer removes its own entry instead.
        /// </summary>
        private void FwStatusTimeoutTimer(string groupKey, CancellationToken token, bool useDefaultDelay)
        {
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    var delay = useDefaultDelay ? FwStatusWatchdogTimerDefault : FwStatusWatchdogTimerExtended;
                    Log.Info($"Firmware Status watchdog delay for {groupKey}: {delay} min");
                    await Task.Delay(TimeSpan.FromMinutes(delay), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { }

                // If we did not finish within the initial delay, notify of a timeout to allow app to prompt to re-sync
                if (token.IsCancellationRequested)
                {
                    FwStatusWatchdogTimers.TryRemove(groupKey, out var _);
                    return;
                }

                await GroupFirmwareStateTimedOut(groupKey).ConfigureAwait(false);
            });
        }
        #endregion
        #endregion
        #region BleMeshProvisioningDevice
        /// <summary>
        /// The scan always stops after scanTimeout, which must be at least 1. The wait is ended
        /// only by a match or by the token.
        /// </summary>
        public async Task<BleMeshProvisioningDevice> WaitForBleMeshProvisioningDeviceScanResponse(
            Predicate<BleMeshProvisioningDevice> predicate,
            CancellationToken token,
            int scanTimeout = BleRouter.ShortScanTimeout
        )
        {
            if (scanTimeout < 1)
            {
                throw new ArgumentOutOfRangeException("scanTimeout must be greater than 0");
            }

            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            var cancellationTokenSource = new CancellationTokenSource(scanTimeout); // a timer that's used as a relative cancellation/time-out threshold
            var scanWatchdog = new ScanResponseFutureBleMeshProvisioning(predicate);

            BleMeshProvisioningDevice response = null;
            try
            {
                ActivateScans(cancellationTokenSource.Token);

                ScanWatchdogsBleMeshProvisioning.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                response = await scanWatchdog.WaitForScanDevice(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsBleMeshProvisioning.TryRemove(scanWatchdog.Id, out var _);
            }
            return response;
        }
        #endregion
        #region WRC Ble BleMeshProvisioningDevice
        // This is used to filter out certain devices from the scan list
        private void QueueBleMeshProvisioningScanResponse(BleDeviceBase device, BleMeshProvisioningData zoneData, int rssi)
        {
            var hasName = !string.IsNullOrWhiteSpace(device.Name);
            var bleMeshProvisioningDevice = new BleMeshProvisioningDevice(device, zoneData, rssi);

            if (bleMeshProvisioningDevice.Id == Guid.Empty)
            {
                return;
            }


            // Process all of the mesh provisioning watchdogs...
            var watchDogsKeysProvisioning = ScanWatchdogsBleMeshProvisioning.Keys.ToList();

            foreach (var wkey in watchDogsKeysProvisioning)
            {
                if (ScanWatchdogsBleMeshProvisioning.TryGetValue(wkey, out var itemProvisioning))
                {
                    itemProvisioning.Item1.EvaluateScan(bleMeshProvisioningDevice);
                }
            }


            // Process all of the RX mesh provisioning watchdogs...
            var watchDogsKeysWrc = ScanWatchdogsWrc.Keys.ToList();

            foreach (var wkey in watchDogsKeysWrc)
            {
                if (ScanWatchdogsWrc.TryGetValue(wkey, out var itemProvisioning))
                {
                    itemProvisioning.Item1.EvaluateScan(bleMeshProvisioningDevice);
                }
            }

            if (hasName)
            {
                _advertisementCollection.Enqueue(bleMeshProvisioningDevice);
            }
        }


        /// <summary>
        /// Mesh provisioning variant. Here ConnectionFuture is created up front whenever it was
        /// null, including when the client turns out to be already communicating.
        /// </summary>
        public async Task<BleMeshProvisioningClient> GetBleMeshProvisioningClientAsync(Guid id, bool autoConnect = true)
        {
            // Work with a connected client if we have one
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }
            // We're going to try to make a connection, so we need to make the future
            else
            {
                ConnectionFuture = new AutoResettingFuture<bool>();
            }

            BleMeshProvisioningClient client = null;
            bool clientFound;
            lock (BleMeshProvisioningClients)
            {
                clientFound = BleMeshProvisioningClients.TryGetValue(id, out client);
            }

            if (!clientFound & autoConnect)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateBleMeshProvisioningClient(id);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture?.SignalEvent(false);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.BtLink.IsCommunicating)
            {
                ConnectionFuture?.SignalEvent(true);
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (autoConnect)
            {
                try
                {
                    var bmpClient = await ConnectBleMeshProvisioningClientAsync(id, client).ConfigureAwait(false);
                    ConnectionFuture = null;
                    return bmpClient;
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
            }

            return null;
        }

        private BleMeshProvisioningClient InstantiateBleMeshProvisioningClient(Guid id)
        {
            var bleMeshProvisioningClient = new BleMeshProvisioningClient(Peripherals[id]);
            bleMeshProvisioningClient.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (BleMeshProvisioningClients)
            {
                BleMeshProvisioningClients[id] = bleMeshProvisioningClient;
            }
            return bleMeshProvisioningClient;
        }

        /// <summary>
        /// Failures return null without disconnecting the other clients.
        /// </summary>
        private async Task<BleMeshProvisioningClient> ConnectBleMeshProvisioningClientAsync(Guid id, BleMeshProvisioningClient client)
        {
            try
            {
                await WaitForAccessPointAvailability(id, new CancellationTokenSource(AllowedConnectionAttemptTimeout).Token).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                AppAnalytics.TrackException(ex, "Timeout while searching for AP");
                ConnectionFuture?.SignalEvent(false);
                return null;
            }
            catch (OperationCanceledException)
            {
                ConnectionFuture?.SignalEvent(false);
                return null;
            }

            if (client == null)
            {
                client = InstantiateBleMeshProvisioningClient(id);
            }

            TaskTools.DontBlock(StopScanningForDevices());

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);
                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
            }

            return null;
        }
        #endregion

        #region WRC Access Ble Mesh Proxy Device
        /// <summary>
        /// Stores the sequence number on the router before queuing, so RouteNextItem builds the
        /// proxy client with it.
        /// </summary>
        public async Task WithWrcProxyConnectionTo(
            Guid accessPointId,
            byte[] networkKey,
            byte[] applicationConfigurationKey,
            byte[] applicationControlKey,
            byte[] deviceKey,
            byte[] ivIndex,
            int sequenceNumber,
            Func<BleMeshProxyClient, Task> connectedTask,
            Func<bool, Task> onFailure = null,
            bool waitForDisconnect = false)
        {
            MeshSequenceNumber = sequenceNumber;

            if (waitForDisconnect)
            {
                WaitForDisconnect = new AutoResettingFuture<bool>();
            }

            if (onFailure == null)
            {
                onFailure = arg => TaskTools.NoOp();
            }

            var mshMaintTask =
              new BleConnectedTaskWrcProxy(accessPointId, networkKey, applicationConfigurationKey, applicationControlKey, deviceKey, ivIndex, connectedTask, onFailure);

            // Enqueue the item for processing
            _routingQueue.Enqueue(mshMaintTask);

            // Wait for the router to respond after execution
            await mshMaintTask.WaitToComplete().ConfigureAwait(false);

            // This was added in to send back a completion callback...
            // The router signals and drops the future as a routing cycle ends, which may be the cycle
            // before this task's: the disconnection is then awaited on the connection itself.
            var disconnection = WaitForDisconnect;
            if (waitForDisconnect && this.CurrentConnectionState != ConnectionState.Disconnected)
            {
                while (disconnection == null && ConnectedAccessPointId == accessPointId)
                {
                    await Task.Delay(50).ConfigureAwait(false);
                }
                await (disconnection?.ExpectEvent() ?? Task.CompletedTask).ConfigureAwait(false);
            }
        }
        public async Task<Guid> WaitForBleMeshProxyScanResponse(Predicate<BleMeshProxyDevice> predicate, CancellationToken token)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            // a timer that's used as a relative cancellation/time-out threshold
            var cancellationTokenSource = new CancellationTokenSource(ShortScanTimeout);
            var scanWatchdog = new ScanResponseFutureBleMeshProxy(predicate);

            var id = Guid.Empty;
            try
            {
                ActivateScans(cancellationTokenSource.Token);

                ScanWatchdogsWrcProxy.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                id = await scanWatchdog.WaitForScan(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsWrcProxy.TryRemove(scanWatchdog.Id, out var _);
            }
            return id;
        }
        public async Task<BleMeshProxyDevice> WaitForBleMeshProxyDeviceScanResponse(Predicate<BleMeshProxyDevice> predicate, CancellationToken token)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            // a timer that's used as a relative cancellation/time-out threshold
            var cancellationTokenSource = new CancellationTokenSource(ShortScanTimeout);
            var scanWatchdog = new ScanResponseFutureBleMeshProxy(predicate);

            BleMeshProxyDevice response = null;
            try
            {
                ActivateScans(cancellationTokenSource.Token);

                ScanWatchdogsWrcProxy.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                response = await scanWatchdog.WaitForScanDevice(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsWrcProxy.TryRemove(scanWatchdog.Id, out var _);
            }
            return response;
        }
        public BleMeshProxyClient GetBleMeshProxyClientFromUUID(string UUID)
        {
            return this.BleMeshProxyClients.FirstOrDefault(c => c.Value.DeviceUUID == UUID).Value;
        }
        /// <summary>
        /// Proxy variant of the client lookup. The mesh keys and the sequence number are used only
        /// when a new client is built, and an existing client for the id keeps its own values.
        /// </summary>
        public async Task<BleMeshProxyClient> GetBleMeshProxyClientAsync(
            Guid id,
            byte[] networkKey,
            byte[] applicationConfigurationKey,
            byte[] applicationControlKey,
            byte[] deviceKey,
            byte[] ivIndex,
            int sequenceNumber,
            bool autoConnect = true)
        {
            // Work with a connected client if we have one
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }
            // We're going to try to make a connection, so we need to make the future
            else
            {
                ConnectionFuture = new AutoResettingFuture<bool>();
            }

            BleMeshProxyClient client = null;
            bool clientFound;
            lock (BleMeshProvisioningClients)
            {
                clientFound = BleMeshProxyClients.TryGetValue(id, out client);
            }

            if (!clientFound & autoConnect)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateBleMeshProxyClient(
                        id: id,
                        networkKey: networkKey,
                        applicationConfigurationKey: applicationConfigurationKey,
                        applicationControlKey: applicationControlKey,
                        deviceKey: deviceKey,
                        ivIndex: ivIndex,
                        sequenceNumber: sequenceNumber);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture?.SignalEvent(false);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.BtLink.IsCommunicating)
            {
                ConnectionFuture?.SignalEvent(true);
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (autoConnect)
            {
                try
                {
                    var bmpClient = await ConnectBleMeshProxyClientAsync(
                        id: id,
                        client: client,
                        networkKey: networkKey,
                        applicationConfigurationKey: applicationConfigurationKey,
                        applicationControlKey: applicationControlKey,
                        deviceKey: deviceKey,
                        ivIndex: ivIndex,
                        sequenceNumber: sequenceNumber).ConfigureAwait(false);

                    ConnectionFuture = null;
                    return bmpClient;
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
            }

            return null;
        }

        private async Task<BleMeshProxyClient> ConnectBleMeshProxyClientAsync(
            Guid id,
            BleMeshProxyClient client,
            byte[] networkKey,
            byte[] applicationConfigurationKey,
            byte[] applicationControlKey,
            byte[] deviceKey,
            byte[] ivIndex,
            int sequenceNumber)
        {
            try
            {
                await WaitForAccessPointAvailability(id, new CancellationTokenSource(AllowedConnectionAttemptTimeout).Token).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                AppAnalytics.TrackException(ex, "Timeout while searching for AP");
                ConnectionFuture?.SignalEvent(false);
                return null;
            }
            catch (OperationCanceledException)
            {
                ConnectionFuture?.SignalEvent(false);
                return null;
            }

            if (client == null)
            {
                client = InstantiateBleMeshProxyClient(
                        id: id,
                        networkKey: networkKey,
                        applicationConfigurationKey: applicationConfigurationKey,
                        applicationControlKey: applicationControlKey,
                        deviceKey: deviceKey,
                        ivIndex: ivIndex,
                        sequenceNumber: sequenceNumber);
            }

            TaskTools.DontBlock(StopScanningForDevices());

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);
                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
            }

            return null;
        }
        private BleMeshProxyClient InstantiateBleMeshProxyClient(
            Guid id,
            byte[] networkKey,
            byte[] applicationConfigurationKey,
            byte[] applicationControlKey,
            byte[] deviceKey,
            byte[] ivIndex,
            int sequenceNumber)
        {
            var client = new BleMeshProxyClient(
                device: Peripherals[id],
                networkKey: networkKey,
                applicationConfigurationKey: applicationConfigurationKey,
                applicationControlKey: applicationControlKey,
                deviceKey: deviceKey,
                ivIndex: ivIndex,
                sequenceNumber: sequenceNumber);
            client.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (BleMeshProxyClients)
            {
                BleMeshProxyClients[id] = client;
            }
            return client;
        }

        /// <summary>
        /// Proxy advertisements are evaluated by the proxy watchdogs and by the OTA verification
        /// watchdogs, in that order.
        /// </summary>
        private void QueueBleMeshProxyScanResponse(BleDeviceBase device, BleMeshProxyData zoneData, int rssi)
        {
            var hasName = !string.IsNullOrWhiteSpace(device.Name);
            var bleMeshProxyDevice = new BleMeshProxyDevice(device, zoneData, rssi);

            if (bleMeshProxyDevice.Id == Guid.Empty)
            {
                return;
            }

            // Process all of the RX mesh proxy watchdogs...
            var watchDogsKeysProxy = ScanWatchdogsWrcProxy.Keys.ToList();

            foreach (var wkey in watchDogsKeysProxy)
            {
                if (ScanWatchdogsWrcProxy.TryGetValue(wkey, out var itemProxy))
                {
                    itemProxy.Item1.EvaluateScan(bleMeshProxyDevice);
                }
            }


            // Process all of the RX mesh provisioning watchdogs...
            var watchDogsKeysWrc = ScanWatchdogsWrc.Keys.ToList();

            foreach (var wkey in watchDogsKeysWrc)
            {
                if (ScanWatchdogsWrc.TryGetValue(wkey, out var itemProvisioning))
                {
                    itemProvisioning.Item1.EvaluateScan(bleMeshProxyDevice);
                }
            }

            if (hasName)
            {
                _advertisementCollection.Enqueue(bleMeshProxyDevice);
            }
        }
        #endregion


        #region WRC Ble WrcJalrotraConfigDeviceConnection

        // This is the main BLE access method to do work on a connected ble device
        // It will be queued up in a specific order and ensure that the connection is active
        // after the previous or new command(s) are issued
        public async Task WithWrcJalrotraConfigConnectionTo(
            Guid accessPointId,
            byte[] configurationPasscode,
            Func<WrcJalrotraConfigClient,
            Task> connectedTask,
            Func<bool, Task> onFailure = null,
            bool waitForDisconnect = false)
        {
            if (waitForDisconnect)
            {
                WaitForDisconnect = new AutoResettingFuture<bool>();
            }

            if (onFailure == null)
            {
                onFailure = arg => TaskTools.NoOp();
            }

            var wrctask = new BleConnectedTaskWrcJalrotraConfig(accessPointId, configurationPasscode, connectedTask, onFailure);

            // Enqueue the item for processing
            _routingQueue.Enqueue(wrctask);

            // Wait for the router to respond after execution
            await wrctask.WaitToComplete().ConfigureAwait(false);

            if (waitForDisconnect && this.CurrentConnectionState != ConnectionState.Disconnected)
            {
                await WaitForDisconnect.ExpectEvent().ConfigureAwait(false);
            }
        }
        public async Task<Guid> WaitForWrcJalrotraConfigScanResponse(Predicate<WrcJalrotraConfigDevice> predicate, CancellationToken token)
        {
            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            // a timer that's used as a relative cancellation/time-out threshold
            var cancellationTokenSource = new CancellationTokenSource(ShortScanTimeout);
            var scanWatchdog = new ScanResponseFutureWrcJalrotraConfig(predicate);

            var id = Guid.Empty;
            try
            {
                ActivateScans(cancellationTokenSource.Token);

                ScanWatchdogsWrcJalrotraConfig.TryAdd(scanWatchdog.Id, (scanWatchdog, token));
                id = await scanWatchdog.WaitForScan(token).ConfigureAwait(false);
            }
            finally
            {
                ScanWatchdogsWrcJalrotraConfig.TryRemove(scanWatchdog.Id, out var _);
            }
            return id;
        }
        /// <summary>
        /// Returns null instead of throwing when nothing matches within scanTimeout, which must be
        /// at least 1.
        /// </summary>
        public async Task<WrcJalrotraConfigDevice> WaitForWrcJalrotraConfigScanResponseDevice(Predicate<WrcJalrotraConfigDevice> predicate, int scanTimeout = ShortScanTimeout)
        {
            if (scanTimeout < 1)
            {
                throw new ArgumentOutOfRangeException("scanTimeout must be greater than 0");
            }

            WrcJalrotraConfigDevice device = null;

            // this will allow us to cancel a desired connection when the user wants to, but the user still want to connect to "something"
            // a timer that's used as a relative cancellation/time-out threshold
            var Token = new CancellationTokenSource(scanTimeout);
            var cancellationTokenSource = new CancellationTokenSource(scanTimeout);
            var scanWatchdog = new ScanResponseFutureWrcJalrotraConfig(predicate);
            try
            {
                // We want to be sure the app is scanning...
                ActivateScans(Token.Token);

                ScanWatchdogsWrcJalrotraConfig.TryAdd(scanWatchdog.Id, (scanWatchdog, cancellationTokenSource.Token));
                device = await scanWatchdog.WaitForScanDevice(cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {

            }
            finally
            {
                ScanWatchdogsWrcJalrotraConfig.TryRemove(scanWatchdog.Id, out var _);
            }

            return device;
        }
        /// <summary>
        /// Treats the firmware as verified once four consecutive matching scans report the same raw
        /// info. For example, readings A, A, B, B, B, B stop at the sixth reading. It returns null
        /// when 60000 ms pass without that happening.
        /// </summary>
        public async Task<WrcInfo> WaitForVerifiedWrcJalrotraConfigScanResponseDevice(Predicate<IBleDevice> predicate)
        {
            int ConsecutiveCount = 0;
            byte[] lastWrcInfo = new byte[17];
            WrcInfo wrcInfo;

            Log.Info("Start OTA Verification");

            var otaVerificationTokenSource = new CancellationTokenSource(OtaVerificationTimeoutMilliseconds);

            while (true)
            {
                var scanWatchdog = new ScanResponseFutureWrc(predicate);

                try
                {
                    // ThrowIfCancellationRequested raises OperationCanceledException, not
                    // TaskCanceledException, so the overall timeout falls through to the second
                    // catch and ends the loop.
                    otaVerificationTokenSource.Token.ThrowIfCancellationRequested();
                    
                    if (!Adapter.IsScanning)
                    {
                        var cancellationTokenSource =new CancellationTokenSource(ShortScanTimeout);
                        ActivateScans(cancellationTokenSource.Token);
                    }

                    // Each reading may take at most 5000 ms. A reading that times out is logged
                    // and does not reset the consecutive count.
                    var singleScanFailureTokenSource = new CancellationTokenSource(WithConnectionTimeout);
                    ScanWatchdogsWrc.TryAdd(scanWatchdog.Id, (scanWatchdog, singleScanFailureTokenSource.Token));
                    wrcInfo = await scanWatchdog.WaitForScanInfo(singleScanFailureTokenSource.Token).ConfigureAwait(false);

                    if (wrcInfo != null)
                    {
                        if (lastWrcInfo.SequenceEqual(wrcInfo.RawBytes))
                        {
                            if(++ConsecutiveCount == 4 )
                            {
                                break;
                            }
                        }
                        else
                        {
                            lastWrcInfo = wrcInfo.RawBytes;
                            ConsecutiveCount = 1;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    Log.Info("Timed out waiting for scan response");
                }
                catch (OperationCanceledException)
                {
                    Log.Error("OTA verificiation timed out");
                    wrcInfo = null;
                    break;
                }
                finally
                {
                    ScanWatchdogsWrc.TryRemove(scanWatchdog.Id, out var _);
                }
            }

            return wrcInfo;
        }

        // This will call the router with the already found device
        // The device must not have moved...
        // With askToBond false only a client that already exists is returned; no new connection
        // (and so no bonding with the device) is started.
        public async Task<WrcJalrotraConfigClient> GetWrcJalrotraConfigBleClientAsync(Guid id, byte[] passcode, bool askToBond = true)
        {
            // Work with a connected client if we have one
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }
            // We're going to try to make a connection, so we need to make the future
            else
            {
                ConnectionFuture = new AutoResettingFuture<bool>();
            }

            WrcJalrotraConfigClient client = null;
            bool clientFound;
            lock (WrcJalrotraConfigClients)
            {
                clientFound = WrcJalrotraConfigClients.TryGetValue(id, out client);
            }

            if (!clientFound & askToBond)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateWrcJalrotraConfigBleClient(id, passcode);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture?.SignalEvent(false);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.BtLink.IsCommunicating)
            {
                ConnectionFuture?.SignalEvent(true);
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (askToBond)
            {
                try
                {
                    var wrcClient = await ConnectWrcJalrotraConfigBleClientAsync(id, client, passcode).ConfigureAwait(false);
                    ConnectionFuture = null;
                    return wrcClient;
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
            }

            return null;
        }

        private WrcJalrotraConfigClient InstantiateWrcJalrotraConfigBleClient(Guid id, byte[] configurationPasscode)
        {
            var client = new WrcJalrotraConfigClient(Peripherals[id], configurationPasscode);
            client.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (WrcJalrotraConfigClients)
            {
                WrcJalrotraConfigClients[id] = client;
            }
            return client;
        }

        private async Task<WrcJalrotraConfigClient> ConnectWrcJalrotraConfigBleClientAsync(Guid id, WrcJalrotraConfigClient client, byte[] configurationPasscode)
        {
            try
            {
                await WaitForAccessPointAvailability(id, new CancellationTokenSource(AllowedConnectionAttemptTimeout).Token).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                AppAnalytics.TrackException(ex, "Timeout while searching for AP");
                ConnectionFuture?.SignalEvent(false);
                return null;
            }
            catch (OperationCanceledException)
            {
                ConnectionFuture?.SignalEvent(false);
                return null;
            }

            if (client == null)
            {
                client = InstantiateWrcJalrotraConfigBleClient(id, configurationPasscode);
            }

            TaskTools.DontBlock(StopScanningForDevices());

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);
                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
            }

            return null;
        }

        // This is used to filter out certain devices from the scan list
        private void QueueWrcJalrotraConfigScanResponse(BleDeviceBase device, WrcJalrotraConfigData zoneData, int rssi)
        {
            var hasName = !string.IsNullOrWhiteSpace(device.Name);
            var wrcJalrotraConfigDevice = new WrcJalrotraConfigDevice(device, zoneData, rssi);

            if (wrcJalrotraConfigDevice.Id == Guid.Empty)
            {
                return;
            }
            
            WrcJalrotraConfigPeripherals[wrcJalrotraConfigDevice.Id] = wrcJalrotraConfigDevice;

            // Process all of the RX wrc jalrotra config watchdogs...
            var watchDogsKeysRxWrcJalrotraConfig = ScanWatchdogsWrcJalrotraConfig.Keys.ToList();

            foreach (var wkey in watchDogsKeysRxWrcJalrotraConfig)
            {
                if (ScanWatchdogsWrcJalrotraConfig.TryGetValue(wkey, out var itemRxWrcJalrotraConfig))
                {
                    itemRxWrcJalrotraConfig.Item1.EvaluateScan(wrcJalrotraConfigDevice);
                }
            }
            
            // Process all of the RX mesh provisioning watchdogs...
            var watchDogsKeysWrc = ScanWatchdogsWrc.Keys.ToList();

            foreach (var wkey in watchDogsKeysWrc)
            {
                if (ScanWatchdogsWrc.TryGetValue(wkey, out var itemProvisioning))
                {
                    itemProvisioning.Item1.EvaluateScan(wrcJalrotraConfigDevice);
                }
            }

            if (hasName)
            {
                _advertisementCollection.Enqueue(wrcJalrotraConfigDevice);
            }
        }
        #endregion

        #region WRC Ble Smartphone Provisioning Connection

        // This is the main BLE access method to do work on a connected ble device
        // It will be queued up in a specific order and ensure that the connection is active
        // after the previous or new command(s) are issued
        public async Task WithWrcSmartphoneProvisioningConnectionTo(
            Guid accessPointId,
            byte[] configurationPasscode,
            Func<WrcSmartphoneProvisioningClient,
            Task> connectedTask,
            Func<bool, Task> onFailure = null,
            bool waitForDisconnect = false)
        {
            if (waitForDisconnect)
            {
                WaitForDisconnect = new AutoResettingFuture<bool>();
            }

            if (onFailure == null)
            {
                onFailure = arg => TaskTools.NoOp();
            }

            var wrcSmartphoneProvisioningTask = new BleConnectedTaskWrcSmartphoneProvisioner(accessPointId, configurationPasscode, connectedTask, onFailure);

            // Enqueue the item for processing
            _routingQueue.Enqueue(wrcSmartphoneProvisioningTask);

            // Wait for the router to respond after execution
            await wrcSmartphoneProvisioningTask.WaitToComplete().ConfigureAwait(false);

            // This was added in to send back a completion callback...
            if (waitForDisconnect && this.CurrentConnectionState != ConnectionState.Disconnected)
            {
                await WaitForDisconnect.ExpectEvent().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Smartphone provisioning devices are found through the proxy scan watchdogs.
        /// </summary>
        public async Task<Guid> WaitForWrcSmartphoneProvisioningScanResponse(Predicate<BleMeshProxyDevice> predicate, CancellationToken token)
        {
            return await this.WaitForBleMeshProxyScanResponse(predicate, token).ConfigureAwait(false);
        }

        // This will call the router with the already found device
        // The device must not have moved...
        public async Task<WrcSmartphoneProvisioningClient> GetWrcSmartphoneProvisioningBleClientAsync(
            Guid id,
            byte[] configurationPasscode,
            int sequenceNumber,
            bool autoConnect = true)
        {
            // Work with a connected client if we have one
            if (ConnectionFuture != null)
            {
                await ConnectionFuture.ExpectEvent().ConfigureAwait(false);
            }
            // We're going to try to make a connection, so we need to make the future
            else
            {
                ConnectionFuture = new AutoResettingFuture<bool>();
            }

            WrcSmartphoneProvisioningClient client = null;
            bool clientFound;
            lock (WrcSmartphoneProvisioningClients)
            {
                clientFound = WrcSmartphoneProvisioningClients.TryGetValue(id, out client);
            }

            if (!clientFound & autoConnect)
            {
                try
                {
                    ConnectionStateChange(ConnectionState.Scanning);

                    var probableConnectTokenSource = new CancellationTokenSource(AllowedConnectionAttemptTimeout);
                    await WaitForAccessPointAvailability(id, probableConnectTokenSource.Token).ConfigureAwait(false);
                    client = InstantiateSmartphoneProvisioningBleClient(id, sequenceNumber, configurationPasscode);
                }
                catch (KeyNotFoundException) { }
                catch (TaskCanceledException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                    ConnectionFuture?.SignalEvent(false);
                    ConnectionFuture = null;
                    return null;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown error");
                    Log.Error($"Could not instantiate BLE Client: {ex}");
                }
            }

            // Return a connected client if we have it.
            if (client != null && client.SmartphoneBtLink.IsCommunicating)
            {
                ConnectionFuture?.SignalEvent(true);
                ConnectionFuture = null;
                return client;
            }

            // Otherwise, connect to the client and return it
            if (autoConnect)
            {
                try
                {
                    var wrcClient = await ConnectWrcSmartphoneProvisioningBleClientAsync(id, client, sequenceNumber, configurationPasscode).ConfigureAwait(false);
                    ConnectionFuture = null;
                    return wrcClient;
                }
                catch (InvalidOperationException)
                {
                    ConnectionStateChange(ConnectionState.Disconnected);
                }
            }

            return null;
        }

        private WrcSmartphoneProvisioningClient InstantiateSmartphoneProvisioningBleClient(Guid id, int sequenceNumber, byte[] configurationPasscode)
        {
            var client = new WrcSmartphoneProvisioningClient(Peripherals[id], sequenceNumber, configurationPasscode);
            client.ConnectionStateChanged += CreateConnectionStateChangeHandler(id);
            lock (WrcSmartphoneProvisioningClients)
            {
                WrcSmartphoneProvisioningClients[id] = client;
            }
            return client;
        }

        private async Task<WrcSmartphoneProvisioningClient> ConnectWrcSmartphoneProvisioningBleClientAsync(Guid id, WrcSmartphoneProvisioningClient client, int sequenceNumber, byte[] configurationPasscode)
        {
            try
            {
                await WaitForAccessPointAvailability(id, new CancellationTokenSource(AllowedConnectionAttemptTimeout).Token).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                AppAnalytics.TrackException(ex, "Timeout while searching for AP");
                ConnectionFuture?.SignalEvent(false);
                return null;
            }
            catch (OperationCanceledException)
            {
                ConnectionFuture?.SignalEvent(false);
                return null;
            }

            if (client == null)
            {
                client = InstantiateSmartphoneProvisioningBleClient(id, sequenceNumber, configurationPasscode);
            }

            TaskTools.DontBlock(StopScanningForDevices());

            try
            {
                await client.ConnectAsync().ConfigureAwait(false);
                ConnectionFuture.SignalEvent(true);
                return client;
            }
            catch (BleConnectionFailureException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Failure");
                ConnectionFuture.SignalEvent(false);
            }
            catch (ConnectionAbortedException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Connection Aborted");
                ConnectionFuture.SignalEvent(false);
            }
            catch (TimeoutException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Timeout while connecting");
                ConnectionFuture.SignalEvent(false);
            }
            catch (OperationCanceledException)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                ConnectionFuture.SignalEvent(false);
            }
            catch (BleServiceInvalidGattException ex)
            {
                ConnectionStateChange(ConnectionState.Disconnected);
                AppAnalytics.TrackException(ex, "Invalid GATT");
                ConnectionFuture.SignalEvent(false);
                Log.Error($"BleServiceInvalidGattException {ex}");
                return null;
            }

            return null;
        }
        #endregion
    }
}
