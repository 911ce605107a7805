// Stand-in host: puts the stand-in access point in range of the Android stand-in (stubs/Android), as the peripheral
// of a BluetoothDevice with its address and name. While it is in range, it advertises to running scans every half
// second (the manufacturer data and the complete local name) and answers connections with the nIO-BT service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;

namespace NConfigAccessPoint
{
    public sealed class AndroidPeripheral : IGattPeripheral, IDisposable
    {
        private const int AdvertisingIntervalMilliseconds = 500;
        private const int Rssi = -55;

        /// <summary>
        /// The client characteristic configuration descriptor, which switches notifications on.
        /// </summary>
        private static readonly Java.Util.UUID ClientConfiguration = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        private readonly AccessPoint _accessPoint;
        private readonly BluetoothDevice _device;
        private readonly Timer _advertising;
        private int _connections;

        private AndroidPeripheral(AccessPoint accessPoint)
        {
            _accessPoint = accessPoint;
            _device = new BluetoothDevice(AccessPoint.Address, accessPoint.Name, this);
            _advertising = new Timer(_ => Advertise(), null, 0, AdvertisingIntervalMilliseconds);
        }

        /// <summary>
        /// Puts the access point in range until the result is disposed.
        /// </summary>
        public static AndroidPeripheral PutInRange(AccessPoint accessPoint)
        {
            return new AndroidPeripheral(accessPoint);
        }

        public void Dispose()
        {
            _advertising.Dispose();
        }

        /// <summary>
        /// Peripherals do not advertise while a central is connected.
        /// </summary>
        private void Advertise()
        {
            if (Volatile.Read(ref _connections) > 0)
            {
                return;
            }
            var record = new List<byte>();
            AddStructure(record, AdvertisingDataType.ManufacturerSpecificData, _accessPoint.ManufacturerData);
            AddStructure(record, AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes(_accessPoint.Name));
            var scanner = BluetoothAdapter.DefaultAdapter.BluetoothLeScanner;
            scanner?.DeliverScanResult(new ScanResult(_device, new ScanRecord(record.ToArray()), Rssi, DateTime.UtcNow.Ticks * 100));
        }

        private static void AddStructure(List<byte> record, AdvertisingDataType type, byte[] data)
        {
            record.Add((byte)(data.Length + 1));
            record.Add((byte)type);
            record.AddRange(data);
        }

        public IList<BluetoothGattService> CreateServices()
        {
            return NlightBleLink.Services.Select(definition =>
            {
                var service = new BluetoothGattService(ToUuid(definition.Id), GattServiceType.Primary);
                foreach (var characteristicDefinition in definition.Characteristics)
                {
                    var characteristic = new BluetoothGattCharacteristic(ToUuid(characteristicDefinition.Id),
                        (GattProperty)characteristicDefinition.Properties, GattPermission.Read | GattPermission.Write);
                    characteristic.Descriptors.Add(new BluetoothGattDescriptor(ClientConfiguration, GattDescriptorPermission.Read | GattDescriptorPermission.Write));
                    service.Characteristics.Add(characteristic);
                }
                return service;
            }).ToList();
        }

        public void Connected(Action<Java.Util.UUID, byte[]> notify)
        {
            Interlocked.Increment(ref _connections);
            _accessPoint.Connect((characteristic, value) => notify(ToUuid(characteristic), value));
        }

        public void Written(Java.Util.UUID characteristic, byte[] value)
        {
            _accessPoint.Write(Guid.Parse(characteristic.ToString()), value);
        }

        public void Disconnected()
        {
            _accessPoint.Disconnect();
            Interlocked.Decrement(ref _connections);
        }

        private static Java.Util.UUID ToUuid(Guid id)
        {
            return Java.Util.UUID.FromString(id.ToString());
        }
    }
}
