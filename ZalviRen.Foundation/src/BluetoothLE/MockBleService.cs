/*
 * Builds an in-memory BLE service from a service definition. The constructor creates every
 * characteristic up front, all sharing the given mock device. Discovery therefore has nothing left
 * to do, and disposal passes down to those characteristics.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.BluetoothLE
{
    public class MockBleService : IBleService
    {
        private readonly BleServiceDefinition _definition;
        private readonly MockBleDevice _device;
        public Guid Id { get; private set; }
        public string Name
        {
            // No separate name is stored, so the name is the Id's Guid string.
            get { return Id.ToString(); }
        }
        public bool IsPrimary
        {
            get { return true; }
        }
        public IList<BleCharacteristicBase> Characteristics { get; private set; }

        public MockBleService(BleServiceDefinition definition, MockBleDevice device)
        {
            Id = definition.Id;
            _definition = definition;
            _device = device;
            Characteristics = new List<BleCharacteristicBase>();
            // Characteristics are added one per definition entry, in definition order.
            foreach (var cDef in _definition.Characteristics)
            {
                var id = cDef.Id;
                var properties = cDef.Properties;
                var c = new MockBleCharacteristic(_device, id, properties);
                Characteristics.Add(c);
            }
        }

        public void Dispose()
        {
            // Only the characteristics are disposed here; the device is left alone.
            foreach (var c in Characteristics)
            {
                c.Dispose();
            }
        }

        public Task DiscoverCharacteristicsAsync(CancellationToken ct = default(CancellationToken))
        {
            // The empty task completes without changing Characteristics.
            return Task.Run(() =>
            {
            });

        }
    }
}
