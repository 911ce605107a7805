using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.Foundation
{
    public class BleCharacteristicWriteTests
    {
        private static MockBleCharacteristic Characteristic(BleCharacteristicProperties properties)
        {
            var device = new MockBleDevice(new List<BleServiceDefinition>());
            return new MockBleCharacteristic(device, Guid.NewGuid(), properties);
        }

        [Fact]
        public async Task FastWrite_SendsToAWriteWithoutResponseCharacteristic()
        {
            var characteristic = Characteristic(BleCharacteristicProperties.WriteWithoutResponse);
            var written = new List<byte[]>();
            characteristic.OnWrite += written.Add;

            await characteristic.FastWrite(new byte[30]);

            Assert.Equal(new[] { 20, 10 }, written.ConvertAll(w => w.Length));
        }

        [Fact]
        public async Task FastWrite_RefusesACharacteristicThatCannotBeWritten()
        {
            var characteristic = Characteristic(BleCharacteristicProperties.Read | BleCharacteristicProperties.Notify);

            await Assert.ThrowsAsync<InvalidOperationException>(() => characteristic.FastWrite(new byte[30]));
        }
    }
}
