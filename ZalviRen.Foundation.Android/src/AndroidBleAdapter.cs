using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using ZalviRen.Foundation.BluetoothLE;
using System.Linq;
using System.Collections.Generic;
using Android.OS;
using ZalviRen.Foundation.Android.BluetoothLE.Args;
using Android.App;
using Android.Content;
using ZalviRen.Utils.Logging;
using Android.Bluetooth.LE;
using ZalviRen.Utils.Threading;
using System.Timers;
using System.Collections.Concurrent;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    /// <summary>
    /// One instance is both the GATT callback for every connection it opens and the owner of the
    /// scan. Callback results are handed to the pending awaiters of the Expect methods.
    /// </summary>
    public class AndroidBleAdapter : BluetoothGattCallback, IBleAdapter
    {
        private static readonly ILog Log = LogProvider.For<AndroidBleAdapter>();

        #region Fields
        protected BluetoothManager _manager;

        private CancellationTokenSource _scanCancellationTokenSource;
        /// <summary>
        /// Each parsed advertisement sets this and every keep-alive tick clears it. A whole tick
        /// without an advertisement makes the timer restart the scan.
        /// </summary>
        private bool _hasReceivedScanSinceLastCheck;
        private readonly BleScanCallback _scanCallback;
        #endregion

        #region Properties

        public IList<BluetoothDevice> ConnectedDevices { get => _manager.GetConnectedDevices(ProfileType.Gatt); }
        #endregion

        #region Events
        /// <summary>
        /// Occurs each time an advertisement is received from a device during a scan.
        /// </summary>
        public event EventHandler<BleAdvertisementPackage> DeviceScanned = delegate { };


        /// <summary>
        /// Occurs when a new, unique device is discovered.  Each device returned will be unique from any
        /// other device returned previously.
        /// </summary>
        public event EventHandler<BleDeviceBase> DeviceDiscovered = delegate { };

        /// <summary>
        /// Occurs when an <see cref="IBleDevice" /> is successfully connected by this adapter.
        /// </summary>
        internal event EventHandler<Guid> DeviceConnected = delegate { };

        /// <summary>
        /// Occurs when this adapter is notified that a <see cref="IBleDevice" /> has been disconnected.
        /// </summary>
        internal event EventHandler<Guid> DeviceDisconnected = delegate { };


        /// <summary>
        /// Occurs when this adapter receives a value update on a <see cref="ICharacteristic" />.
        /// </summary>
        internal event Action<Guid> CharacteristicValueUpdated = delegate { };

        /// <summary>
        /// Occurs when the state of this adapter changes.
        /// </summary>
        public event EventHandler<BleAdapterState> StateChanged = delegate { };


        /// <summary>
        /// Keyed by device address, so awaiters for different devices are signalled independently.
        /// </summary>
        protected ParametrizedEventFuture<string, ConnectedDeviceEventArgs> ConnectedDeviceEventSink { get; set; } = new ParametrizedEventFuture<string, ConnectedDeviceEventArgs>();
        
        protected ParametrizedEventFuture<string, BluetoothDevice> DisconnectedDeviceEventSink { get; set; } = new ParametrizedEventFuture<string, BluetoothDevice>();

        protected ParametrizedEventFuture<string, IList<BluetoothGattService>> DiscoveredServicesEventSink { get; set; } = new ParametrizedEventFuture<string, IList<BluetoothGattService>>();

        /// <summary>
        /// Keyed by descriptor UUID only; the device address is not part of the key.
        /// </summary>
        protected ParametrizedEventFuture<Java.Util.UUID, BluetoothGattDescriptor> WroteDescriptorEventSink { get; set; } = new ParametrizedEventFuture<Java.Util.UUID, BluetoothGattDescriptor>();
        
        protected ParametrizedEventFuture<Java.Util.UUID, (BluetoothGattCharacteristic, GattStatus)> WroteCharacteristicValueEventSink { get; set; } = new ParametrizedEventFuture<Java.Util.UUID, (BluetoothGattCharacteristic, GattStatus)>();

        /// <summary>
        /// Not keyed, so an RSSI result from any connection goes to the current awaiter.
        /// </summary>
        private AutoResettingFuture<int> ReadRSSIEventSink { get; set; } = new AutoResettingFuture<int>();

        private AutoResettingFuture<int> SetMtuEventSink { get; set; } = new AutoResettingFuture<int>();
        #endregion

        public ScanMode ScanMode { get; set; } = ScanMode.Balanced;

        /// <summary>
        /// Used as a set; the byte value is never read. It is cleared when a scan starts or stops,
        /// so every scan reports each device again.
        /// </summary>
        private ConcurrentDictionary<Guid, byte> _discoveredIds = new ConcurrentDictionary<Guid, byte>();

        /// <summary>
        /// Ticks every 30 s (30 * 1000 ms) and is the window in which an advertisement must arrive.
        /// </summary>
        private readonly System.Timers.Timer _continuousScanKeepAliveTimer = new System.Timers.Timer(30 * 1000);
        public AndroidBleAdapter()
        {
            Context ctx = global::Android.App.Application.Context;
            _manager = (BluetoothManager)ctx.GetSystemService(Context.BluetoothService);
            _scanCallback = new BleScanCallback(this);


            _continuousScanKeepAliveTimer.AutoReset = true;
            // Runs on a thread-pool thread. If a scan is active but silent for a whole tick, the
            // scan is stopped, paused for 1 s and started again. The start is skipped if scanning
            // stopped during the pause.
            _continuousScanKeepAliveTimer.Elapsed += async (sender, e) =>
            {
                if (IsScanning && _scanCallback != null && !_hasReceivedScanSinceLastCheck)
                {
                    
                    Log.Info("Scan keep alive activated.");
                    var scanner = Adapter.BluetoothLeScanner;

                    scanner?.StopScan(_scanCallback);
                    await Task.Delay(1000).ConfigureAwait(false);
                    if (IsScanning && scanner != null)
                    {
                        scanner.StartScan(null, BuildScanSettings(), _scanCallback);
                    }
                }

                // Cleared on every tick, including after a restart, so each window starts empty.
                _hasReceivedScanSinceLastCheck = false;
            };
        }

        public Task<ConnectedDeviceEventArgs> ExpectConnectedDevice(string address, CancellationToken cancellationToken)
        {
            return ConnectedDeviceEventSink.ExpectEvent(address, cancellationToken);
        }

        public Task<BluetoothDevice> ExpectDisconnectedDevice(string address)
        {
            // Uses a token that never cancels, so this waits until a disconnect is reported for
            // the address.
            return DisconnectedDeviceEventSink.ExpectEvent(address, new CancellationToken());
        }

        public Task<IList<BluetoothGattService>> ExpectDiscoveredServices(string address, CancellationToken cancelToken = default(CancellationToken))
        {
            return DiscoveredServicesEventSink.ExpectEvent(address, cancelToken);
        }


        public Task<BluetoothGattDescriptor> ExpectWroteDescriptor(Java.Util.UUID uuid, CancellationToken ct = default(CancellationToken))
        {
            return WroteDescriptorEventSink.ExpectEvent(uuid, ct);
        }

        public Task<(BluetoothGattCharacteristic, GattStatus)> ExpectWroteCharacteristicValue(Java.Util.UUID uuid)
        {
            // Uses a token that never cancels; it completes only when a write for this UUID is
            // reported.
            return WroteCharacteristicValueEventSink.ExpectEvent(uuid, new CancellationToken());
        }

        public Task<int> ExpectReadRssi(CancellationToken ct = default(CancellationToken))
        {
            return ReadRSSIEventSink.ExpectEvent(ct);
        }

        public Task<int> ExpectMtuUpdate(CancellationToken ct = default(CancellationToken))
        {
            return SetMtuEventSink.ExpectEvent(ct);
        }


        #region Properties

        /// <summary>
        /// Gets the Android Bluetooth adapter underpinning this adapter.
        /// </summary>
        public BluetoothAdapter Adapter => _manager.Adapter;

        /// <summary>
        /// Gets whether the adapter is currently performing a device discover scan or not.
        /// </summary>
        public bool IsScanning => _scanCancellationTokenSource != null;

        /// <summary>
        /// Gets the devices found by scans, one per id; a device's Rssi and ScanResponse follow its
        /// latest advertisement.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<BleDeviceBase> Devices { get; } = new System.Collections.ObjectModel.ObservableCollection<BleDeviceBase>();


        #endregion

        /// <summary>
        /// Initiates device discovery based on a specific <param name="serviceUuid" />  or a <param name="serviceUuids" /> in the form of an array.
        /// </summary>
        /// <param name="serviceUuid">Service identifier to narrow the device scan results.</param>
        /// <param name="cancellationToken">Cancellation token to allow for stopping a scan.</param>
        /// <returns>Task representing the discovery process.</returns>
        public Task ScanForDevicesAsync(Guid serviceUuid = default(Guid), CancellationToken cancellationToken = default(CancellationToken))
        {
            // Guid.Empty stands for "no filter" and becomes an empty array, which starts an
            // unfiltered scan.
            return ScanForDevicesAsync(serviceUuid == default(Guid) ? new Guid[] { } : new Guid[] { serviceUuid }, cancellationToken);
        }

        /// <summary>
        /// Initiates device discovery based on a specific <param name="serviceUuid" />  or a <param name="serviceUuids" /> in the form of an array.
        /// </summary>
        /// <param name="serviceUuids">Service identifiers to narrow the device scan results.</param>
        /// <param name="cancellationToken">Cancellation token to allow for stopping a scan.</param>
        /// <returns>Task representing the discovery process.</returns>
        public Task ScanForDevicesAsync(Guid[] serviceUuids, CancellationToken cancellationToken = default(CancellationToken))
        {
            _discoveredIds.Clear();
            Log.Info("Adapter: Starting a scan for devices.");

            // Any scan already running is ended first, so its task completes as canceled.
            StopScanningForDevices();

            // IsScanning becomes true here and stays true until this field is set back to null.
            _scanCancellationTokenSource = new CancellationTokenSource();

            // Fires when either the caller's token or StopScanningForDevices cancels.
            var linkSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _scanCancellationTokenSource.Token).Token;
            linkSource.Register(() =>
            {
                Log.Info("Adapter: Stopping the scan for devices.");
                // Clearing the field here makes IsScanning false after a cancellation by the
                // caller as well.
                _scanCancellationTokenSource = null;
            });

            // Only SetCanceled is registered, so the returned task ends only as canceled, when the
            // scan stops.
            var taskResult = new TaskCompletionSource<bool>();
            linkSource.Register(taskResult.SetCanceled);
            ScanContinuously(serviceUuids, linkSource);

            return taskResult.Task;
        }

        /// <summary>
        /// Stops a current scanner from scanning for BLE devices.
        /// </summary>
        public void StopScanningForDevices()
        {
            _discoveredIds.Clear();
            // Exchange lets only one of several concurrent callers obtain and cancel the source.
            var scanTokenSource = Interlocked.Exchange(ref _scanCancellationTokenSource, null);
            if (scanTokenSource != null)
                scanTokenSource.Cancel();
        }

        private void ScanContinuously(Guid[] serviceUuids, CancellationToken cancellationToken)
        {
            // Read once: BluetoothLeScanner is null while Bluetooth is off, and no scan is then
            // started; the scan task ends, as canceled, when the scan is stopped.
            var scanner = Adapter.BluetoothLeScanner;

            //if cancelToken canceled while continuous scan, tell Android to stop
            cancellationToken.Register(() =>
            {
                // StopScan is skipped while the radio is off or turning off.
                if (scanner != null && Adapter.State != State.TurningOff && Adapter.State != State.Off)
                {
                    _continuousScanKeepAliveTimer.Stop();
                    scanner.StopScan(_scanCallback);
                }
            });

            // Stopping first restarts the 30 s interval for the new scan.
            _continuousScanKeepAliveTimer.Stop();
            //if no filters, then just start and return
            if (serviceUuids.Length == 0)
            {
                // The keep-alive timer is started only for unfiltered scans.
                _continuousScanKeepAliveTimer.Start();
                scanner?.StartScan(null, BuildScanSettings(), _scanCallback);
                return;
            }

            //for each filter, register it
            List<ScanFilter> filters = new List<ScanFilter>();
            // One builder is reused. Each Build takes the current UUID, giving one filter per
            // service, and Android reports a result that matches any of them.
            using (var bldr = new ScanFilter.Builder())
            {
                foreach (var guid in serviceUuids)
                {
                    bldr.SetServiceUuid(guid.ToPUuid());
                    filters.Add(bldr.Build());
                }
            }

            scanner?.StartScan(filters, BuildScanSettings(), _scanCallback);
        }

        /// <summary>
        /// ScanMode is read on every build, so a change applies from the next start or keep-alive
        /// restart.
        /// </summary>
        private ScanSettings BuildScanSettings()
        {
            var logBldr = new ScanSettings.Builder();
            logBldr.SetScanMode(this.ScanMode);

            return logBldr.Build();
        }

        /// <summary>
        /// Called for every advertisement. The first sighting of an id in a scan raises
        /// DeviceDiscovered; every record that parses raises DeviceScanned.
        /// </summary>
        public void NotifyDeviceScanned(BluetoothDevice bleDevice, int rssi, byte[] scanRecord)
        {
            var deviceId = AndroidBleDevice.GetIdFromAddress(bleDevice.Address);
            AndroidBleDevice dev = null;

            if (_discoveredIds.ContainsKey(deviceId) == false)
            {

                dev = new AndroidBleDevice(bleDevice, null, this);

                _discoveredIds.TryAdd(dev.Id, 0x00);
                DeviceDiscovered(this, dev);
            }

            // A record that throws FormatException is logged and dropped: DeviceScanned is not
            // raised and the keep-alive flag is not set.
            try
            {
                List<BleAdvertisementValue> values = BleAdvertisementValue.ParseScanRecord(scanRecord).ToList();
                BleAdvertisementPackage package = new BleAdvertisementPackage(deviceId, values, rssi);
                UpdateDevices(deviceId, bleDevice, dev, values, rssi);

                DeviceScanned(this, package);

                _hasReceivedScanSinceLastCheck = true; //the keep alive timer restarts the scan only while this stays false

            }
            catch (FormatException e)
            {
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// The listed device with this id takes the advertisement (values first, then the RSSI,
        /// whose PropertyChanged tells listeners to read them); a device not yet listed is added
        /// with them: the one just discovered, else a new one.
        /// </summary>
        private void UpdateDevices(Guid deviceId, BluetoothDevice bleDevice, AndroidBleDevice discoveredDevice, List<BleAdvertisementValue> values, int rssi)
        {
            lock (Devices)
            {
                var device = Devices.FirstOrDefault(d => d.Id == deviceId) as AndroidBleDevice;
                var isNew = device == null;
                if (isNew)
                {
                    device = discoveredDevice ?? new AndroidBleDevice(bleDevice, null, this);
                }

                device.SetScanResponse(values);
                device.Rssi = rssi;
                if (isNew)
                {
                    Devices.Add(device);
                }
            }
        }

        #region Callbacks

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            base.OnConnectionStateChange(gatt, status, newState);

            Log.Info($"OnConnectionStateChange: {newState} {(newState == ProfileState.Connected || newState == ProfileState.Connecting ? "to" : "from")} {gatt.Device.Address}, {status:F}");

            if (newState == ProfileState.Connected)
            {
                DeviceConnected?.Invoke(this, AndroidBleDevice.GetIdFromAddress(gatt.Device.Address));
                ConnectedDeviceEventSink.SignalEvent(gatt.Device.Address, new ConnectedDeviceEventArgs()
                {
                    ConnectionSuccess = true,
                    BluetoothDevice = gatt.Device
                });
            }

            else if (newState == ProfileState.Disconnected)
            {
                // Device and address are read before Close and Dispose, after which gatt must not
                // be used.
                var btDevice = gatt.Device;
                var address = btDevice.Address;
                var id = AndroidBleDevice.GetIdFromAddress(address);

                gatt.Close();
                gatt.Dispose();

                DeviceDisconnected?.Invoke(this, id);
                // Disconnect awaiters are signalled only after the GATT handle has been closed.
                DisconnectedDeviceEventSink.SignalEvent(address, btDevice);
            }
        }

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
            base.OnMtuChanged(gatt, mtu, status);
            Log.Info($"OnMtuChanged: {mtu}, {status:F}");
            // Signalled whatever the status is; the awaiter receives the MTU but not the status.
            SetMtuEventSink.SignalEvent(mtu);
        }

        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
            base.OnReadRemoteRssi(gatt, rssi, status);
            Log.Info($"OnReadRemoteRssi: {rssi}, {status:F}");
            // Signalled whatever the status is; only the RSSI value is delivered.
            ReadRSSIEventSink.SignalEvent(rssi);
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);

            Log.Info($"OnServicesDiscovered: {status:F}");

            // The service list is delivered even when discovery reports a failure status.
            DiscoveredServicesEventSink.SignalEvent(gatt.Device.Address, gatt.Services);
        }

        public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            base.OnDescriptorRead(gatt, descriptor, status);
            Log.Info($"OnDescriptorRead: {status:F}");
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            base.OnDescriptorWrite(gatt, descriptor, status);
            Log.Info($"OnDescriptorWrite: {status:F}");
            // Completes on any status; the status is not passed to the awaiter.
            WroteDescriptorEventSink.SignalEvent(descriptor.Uuid, descriptor);
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);

            byte[] vals = characteristic.GetValue();
            if (vals == null)
            {
                Log.Info($"OnCharacteristicRead: empty");
            }
            else
            {
                Log.Info($"OnCharacteristicRead: {vals.Length} bytes");
            }

            // Reads and notifications both report only the UUID; handlers get the value from the
            // characteristic themselves.
            CharacteristicValueUpdated(characteristic.Uuid.ToGuid());
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);
            CharacteristicValueUpdated(characteristic.Uuid.ToGuid());
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicWrite(gatt, characteristic, status);

            // Only failures are logged; the status is passed to the awaiter in every case.
            if(status != GattStatus.Success)
            {
                Log.Info($"OnCharacteristicWrite: {status:F}");
            }

            WroteCharacteristicValueEventSink.SignalEvent(characteristic.Uuid, (characteristic, status));
        }

        public override void OnReliableWriteCompleted(BluetoothGatt gatt, GattStatus status)
        {
            base.OnReliableWriteCompleted(gatt, status);
            Log.Info($"OnReliableWriteCompleted: {status:F}");
        }

        #endregion

        #region Event Invokers

        public void NotifyStateChanged(BleAdapterState state)
        {
            // StateChanged starts with an empty handler, so Invoke needs no null check.
            StateChanged.Invoke(this, state);
        }
        #endregion

        public void SetDefaultServices(IEnumerable<Guid> services)
        {
            throw new NotSupportedException();
        }
    }
}
