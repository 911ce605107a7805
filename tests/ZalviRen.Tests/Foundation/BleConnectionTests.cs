using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.Foundation
{
    public class BleConnectionTests
    {
        [Fact]
        public async Task Connect_RefusesADeviceWhoseGattLacksARequiredCharacteristic()
        {
            var serviceId = Guid.NewGuid();
            var responseId = Guid.NewGuid();
            var device = new MockBleDevice(new List<BleServiceDefinition>
            {
                new BleServiceDefinition(serviceId, new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(responseId, BleCharacteristicProperties.Notify)
                })
            });
            var connection = new BleConnection(device, new List<BleServiceDefinition>
            {
                new BleServiceDefinition(serviceId, new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(responseId, BleCharacteristicProperties.Notify),
                    new BleCharacteristicDefinition(Guid.NewGuid(), BleCharacteristicProperties.Write)
                })
            });

            await Assert.ThrowsAsync<BleServiceInvalidGattException>(() => connection.Connect());
        }
    }
}
