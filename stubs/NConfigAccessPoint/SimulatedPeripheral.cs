// Stand-in host: puts the stand-in access point in range of the project's simulated adapter (001's MockBleAdapter),
// which advertises its manufacturer data and complete local name while a scan runs. The device a scan finds takes
// the writes to its characteristics to the access point and notifies what the access point answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;

namespace NConfigAccessPoint
{
    public sealed class SimulatedPeripheral : MockScanResponseGenerator
    {
        private readonly AccessPoint _accessPoint;
        private MockBleDevice _device;

        private SimulatedPeripheral(AccessPoint accessPoint, Guid id)
            : base(NlightBleLink.Services, id)
        {
            _accessPoint = accessPoint;
            ScanResponse = accessPoint.ManufacturerData;
            OtherAdvertisedValues = new List<BleAdvertisementValue>
            {
                new BleAdvertisementValue(AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes(accessPoint.Name))
            };
        }

        /// <summary>
        /// Puts the access point in range of <paramref name="adapter"/>, under AccessPoint.Id unless another id
        /// is given (for a second access point).
        /// </summary>
        public static SimulatedPeripheral PutInRange(MockBleAdapter adapter, AccessPoint accessPoint, Guid? id = null)
        {
            var peripheral = new SimulatedPeripheral(accessPoint, id ?? AccessPoint.Id);
            adapter.AddScanningDevice(peripheral);
            return peripheral;
        }

        /// <summary>
        /// Every scan finds the same device, wired to the access point once.
        /// </summary>
        public override MockBleDevice GenerateDevice()
        {
            if (_device != null)
            {
                return _device;
            }

            var device = base.GenerateDevice();
            device.SetDeviceName(_accessPoint.Name);
            var characteristics = device.GetService(NlightBleLink.ServiceId).Characteristics.Cast<MockBleCharacteristic>().ToList();
            foreach (var characteristic in characteristics)
            {
                var id = characteristic.Id;
                characteristic.OnWrite += value => _accessPoint.Write(id, value);
            }
            device.Connected += (sender, e) => _accessPoint.Connect((id, value) => characteristics.First(c => c.Id == id).Notify(value));
            device.Disconnected += (sender, e) =>
            {
                _accessPoint.Disconnect();
                // A PIN code written on the connection shows in the next advertisements.
                ScanResponse = _accessPoint.ManufacturerData;
            };
            _device = device;
            return device;
        }
    }
}
