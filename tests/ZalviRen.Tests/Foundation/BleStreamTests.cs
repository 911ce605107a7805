using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.Foundation
{
    public class BleStreamTests
    {
        private static readonly Guid ServiceId = Guid.NewGuid();
        private static readonly Guid ReceiveId = Guid.NewGuid();
        private static readonly Guid TransmitId = Guid.NewGuid();
        private static readonly Guid ResetId = Guid.NewGuid();

        private static MockBleDevice Device(bool withReset)
        {
            var characteristics = new List<BleCharacteristicDefinition>
            {
                new BleCharacteristicDefinition(ReceiveId, BleCharacteristicProperties.Notify, false),
                new BleCharacteristicDefinition(TransmitId, BleCharacteristicProperties.Write, false)
            };
            if (withReset)
            {
                characteristics.Add(new BleCharacteristicDefinition(ResetId, BleCharacteristicProperties.Write, false));
            }
            return new MockBleDevice(new List<BleServiceDefinition> { new BleServiceDefinition(ServiceId, characteristics) });
        }

        private static MockBleCharacteristic Characteristic(MockBleDevice device, Guid id)
        {
            return (MockBleCharacteristic)device.GetService(ServiceId).Characteristics.Single(c => c.Id == id);
        }

        [Fact]
        public async Task Read_GetsTheNotifiedBytes_WhenTheResetCannotBeWritten()
        {
            var device = Device(withReset: false);
            var stream = new BleStream(device, ServiceId, ReceiveId, TransmitId, ResetId);
            await stream.WriteAsync(new byte[] { 0 }, 0, 1);
            var buffer = new byte[8];
            var read = stream.ReadAsync(buffer, 0, buffer.Length, CancellationToken.None);

            Characteristic(device, ReceiveId).Notify(new byte[] { 1, 2, 3 });

            Assert.Same(read, await Task.WhenAny(read, Task.Delay(2000)));
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(await read));
        }

        [Fact]
        public async Task ADisposedStream_NoLongerWritesResets()
        {
            var device = Device(withReset: true);
            var resets = 0;
            Characteristic(device, ResetId).OnWrite += _ => resets++;
            var stream = new BleStream(device, ServiceId, ReceiveId, TransmitId, ResetId);
            await stream.WriteAsync(new byte[] { 0 }, 0, 1);

            stream.Dispose();
            Characteristic(device, ReceiveId).Notify(new byte[] { 1 });

            Assert.Equal(0, resets);
        }
    }
}
