using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.BluetoothLEZone
{
    /// <summary>
    /// A connection checks the device's GATT against the link's service definitions.
    /// </summary>
    public class BleConnectionGattTests
    {
        /// <summary>
        /// The nIO-BT service with the given characteristic left out of the device.
        /// </summary>
        private static MockBleDevice DeviceWithout(System.Guid characteristicId)
        {
            var service = NlightBleLink.Services.Single();
            var characteristics = service.Characteristics.Where(c => c.Id != characteristicId).ToList();
            return new MockBleDevice(new List<BleServiceDefinition> { new BleServiceDefinition(service.Id, characteristics) });
        }

        /// <summary>
        /// A link over the connection manager that writes the keep-alive characteristic.
        /// </summary>
        private class KeepAliveWriter : BleConnectionManagerBase
        {
            public KeepAliveWriter(BleDeviceBase device) : base(device)
            {
            }

            public Task WriteKeepAlive()
            {
                return WriteAsync(NlightBleLink.ServiceId, NlightBleLink.KeepAliveCharacteristicId, new byte[1]);
            }
        }

        [Fact]
        public async Task Device_without_a_required_characteristic_is_refused()
        {
            var device = DeviceWithout(NlightBleLink.StatusCharacteristicId);
            var connection = new BleConnection(device, NlightBleLink.Services);

            await Assert.ThrowsAsync<BleServiceInvalidGattException>(() => connection.Connect());
        }

        [Fact]
        public async Task Refused_device_is_disconnected()
        {
            var device = DeviceWithout(NlightBleLink.StatusCharacteristicId);
            var connection = new BleConnection(device, NlightBleLink.Services);

            await Assert.ThrowsAsync<BleServiceInvalidGattException>(() => connection.Connect());

            Assert.Equal(ConnectionState.Disconnected, device.State);
            Assert.Equal(ConnectionState.Dead, connection.State);
        }

        [Fact]
        public async Task Device_without_an_optional_characteristic_connects()
        {
            var device = DeviceWithout(NlightBleLink.KeepAliveCharacteristicId);
            var connection = new BleConnection(device, NlightBleLink.Services);

            await connection.Connect();

            Assert.Equal(ConnectionState.Connected, connection.State);
        }

        [Fact]
        public async Task A_write_to_an_optional_characteristic_the_device_lacks_reports_it_not_found()
        {
            var writer = new KeepAliveWriter(DeviceWithout(NlightBleLink.KeepAliveCharacteristicId));
            await writer.Connect(NlightBleLink.Services);

            await Assert.ThrowsAsync<BleCharacteristicNotFoundException>(() => writer.WriteKeepAlive());
        }
    }
}
