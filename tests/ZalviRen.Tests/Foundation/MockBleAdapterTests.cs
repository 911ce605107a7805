using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.Foundation
{
    public class MockBleAdapterTests
    {
        private static readonly Guid ServiceId = Guid.NewGuid();

        /// <summary>
        /// Caches its device, as the Redbox simulator's generator does.
        /// </summary>
        private class CachingGenerator : MockScanResponseGenerator
        {
            public MockBleDevice CurrentDevice;

            public CachingGenerator(Guid id) : base(new List<BleServiceDefinition> { new BleServiceDefinition(ServiceId, new List<BleCharacteristicDefinition>()) }, id)
            {
            }

            public override MockBleDevice GenerateDevice()
            {
                return CurrentDevice ?? (CurrentDevice = base.GenerateDevice());
            }
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task Scan_DiscoversEachPeripheralOnce_ThenKeepsAdvertisingItsScanResponse_UntilCancelled()
        {
            var adapter = new MockBleAdapter();
            var generator = new CachingGenerator(Guid.NewGuid()) { ScanResponse = new byte[] { 0x03, 0x11, 0x30, 0x46 } };
            adapter.AddScanningDevice(generator);
            var discovered = new ConcurrentQueue<BleDeviceBase>();
            var scanned = new ConcurrentQueue<BleAdvertisementPackage>();
            adapter.DeviceDiscovered += (s, d) => discovered.Enqueue(d);
            adapter.DeviceScanned += (s, p) => scanned.Enqueue(p);

            var cts = new CancellationTokenSource();
            var scan = adapter.ScanForDevicesAsync(cancellationToken: cts.Token);
            await WaitUntil(() => scanned.Count >= 3);

            Assert.False(scan.IsCompleted);
            Assert.True(adapter.IsScanning);
            Assert.Same(generator.CurrentDevice, Assert.Single(discovered));
            Assert.True(scanned.Count >= 3);
            Assert.All(scanned, p =>
            {
                Assert.Equal(generator.Id, p.DeviceId);
                var value = Assert.Single(p.Values);
                Assert.Equal(AdvertisingDataType.ManufacturerSpecificData, value.Type);
                Assert.Equal(generator.ScanResponse, value.Data);
            });

            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
            Assert.False(adapter.IsScanning);
        }

        [Fact]
        public async Task StopScanningForDevices_EndsTheScanAsCanceled_AndIsSafeToCallTwice()
        {
            var adapter = new MockBleAdapter();
            var scan = adapter.ScanForDevicesAsync();
            Assert.True(adapter.IsScanning);

            adapter.StopScanningForDevices();
            adapter.StopScanningForDevices();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
            Assert.True(scan.IsCanceled);
            Assert.False(adapter.IsScanning);
        }
    }
}
