using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Simulated Bluetooth LE adapter. Registered <see cref="MockScanResponseGenerator"/>s stand
    /// for advertising peripherals: while a scan runs, each one is discovered once and then
    /// advertises its scan response as manufacturer data, with its other advertised values, every
    /// ScanIntervalMilliseconds.
    /// </summary>
    public class MockBleAdapter : IBleAdapter
    {
        private static readonly ILog Log = LogProvider.For<MockBleAdapter>();

        private const int ScanIntervalMilliseconds = 500;

        /// <summary>
        /// Signal strength reported for every simulated advertisement.
        /// </summary>
        private const int MockRssi = -55;

        private readonly ConcurrentDictionary<Guid, MockScanResponseGenerator> _generators = new ConcurrentDictionary<Guid, MockScanResponseGenerator>();

        /// <summary>
        /// Devices discovered in the current scan, by id; cleared when a scan starts.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MockBleDevice> _discoveredDevices = new ConcurrentDictionary<Guid, MockBleDevice>();

        private CancellationTokenSource _scanCancellationTokenSource;

        public event EventHandler<BleAdvertisementPackage> DeviceScanned = delegate { };
        public event EventHandler<BleDeviceBase> DeviceDiscovered = delegate { };
        public event EventHandler<BleAdapterState> StateChanged = delegate { };

        public bool IsScanning => _scanCancellationTokenSource != null;

        public ObservableCollection<BleDeviceBase> Devices { get; } = new ObservableCollection<BleDeviceBase>();

        /// <summary>
        /// Adds the peripheral, or replaces the one with the same Id. A running scan discovers it
        /// (again) with its next advertisement.
        /// </summary>
        public void AddScanningDevice(MockScanResponseGenerator generator)
        {
            _generators[generator.Id] = generator;
            _discoveredDevices.TryRemove(generator.Id, out _);
        }

        /// <summary>
        /// Removes the peripheral with this id; an unknown id is ignored.
        /// </summary>
        public void RemoveScanningDevice(Guid id)
        {
            _generators.TryRemove(id, out _);
            _discoveredDevices.TryRemove(id, out _);
        }

        public Task ScanForDevicesAsync(Guid serviceUuid = default(Guid), CancellationToken cancellationToken = default(CancellationToken))
        {
            return ScanForDevicesAsync(serviceUuid == default(Guid) ? new Guid[] { } : new Guid[] { serviceUuid }, cancellationToken);
        }

        /// <summary>
        /// Starts a scan for peripherals that have one of the given services (none given: every
        /// peripheral). The task ends as canceled once the token is cancelled or
        /// StopScanningForDevices runs; a scan already running is stopped first.
        /// </summary>
        public Task ScanForDevicesAsync(Guid[] serviceUuids, CancellationToken cancellationToken = default(CancellationToken))
        {
            Log.Info("Mock adapter: Starting a scan for devices.");
            _discoveredDevices.Clear();

            var scanTokenSource = new CancellationTokenSource();
            Interlocked.Exchange(ref _scanCancellationTokenSource, scanTokenSource)?.Cancel();

            var scanToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, scanTokenSource.Token).Token;
            var taskResult = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            scanToken.Register(() =>
            {
                Log.Info("Mock adapter: Stopping the scan for devices.");
                // Only this scan's own source is cleared; a newer scan keeps IsScanning true.
                Interlocked.CompareExchange(ref _scanCancellationTokenSource, null, scanTokenSource);
                taskResult.TrySetCanceled();
            });

            Task.Run(() => ScanContinuously(serviceUuids, scanToken));
            return taskResult.Task;
        }

        public void StopScanningForDevices()
        {
            Interlocked.Exchange(ref _scanCancellationTokenSource, null)?.Cancel();
        }

        private async Task ScanContinuously(Guid[] serviceUuids, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    foreach (var generator in _generators.Values)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (serviceUuids.Length == 0 || generator.Services.Any(s => serviceUuids.Contains(s.Id)))
                        {
                            Advertise(generator);
                        }
                    }

                    await Task.Delay(ScanIntervalMilliseconds, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// The first advertisement of a peripheral in a scan raises DeviceDiscovered with the
        /// device its generator builds; every advertisement raises DeviceScanned. A connected
        /// device does not advertise, as real peripherals stop advertising while connected, unless
        /// its generator keeps advertising while connected (the Redbox devices do).
        /// </summary>
        private void Advertise(MockScanResponseGenerator generator)
        {
            var values = new List<BleAdvertisementValue>();
            if (generator.ScanResponse != null)
            {
                values.Add(new BleAdvertisementValue(AdvertisingDataType.ManufacturerSpecificData, generator.ScanResponse));
            }
            if (generator.OtherAdvertisedValues != null)
            {
                values.AddRange(generator.OtherAdvertisedValues);
            }

            MockBleDevice device;
            var isNew = !_discoveredDevices.TryGetValue(generator.Id, out device);
            if (isNew)
            {
                device = generator.GenerateDevice();
            }
            if (device.State == ConnectionState.Connected && !generator.AdvertisesWhileConnected)
            {
                return;
            }

            device.SetScanResponse(values);
            device.Rssi = MockRssi;
            if (isNew)
            {
                _discoveredDevices[generator.Id] = device;
                lock (Devices)
                {
                    if (!Devices.Contains(device))
                    {
                        Devices.Add(device);
                    }
                }
                DeviceDiscovered(this, device);
            }

            DeviceScanned(this, new BleAdvertisementPackage(generator.Id, values, MockRssi));
        }
    }
}
