/*
 * Wraps an Android Bluetooth device and its GATT connection for the shared BLE layer. Each
 * operation registers an expectation on the AndroidBleAdapter, which is also passed as the GATT
 * callback, issues the Android request, then awaits the adapter's result. Connection state lives
 * in a field set by adapter connect and disconnect events whose Guid matches Id, and
 * DisconnectAsync also sets it directly. Id is derived from the hardware address unless assigned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Android.App;
using Android.Runtime;

using Reflection = Java.Lang.Reflect;
using AndroidDevice = Android.Bluetooth.BluetoothDevice;
using ZalviRen.Utils.Bits;
using Android.Bluetooth;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.Android.BluetoothLE.Args;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public class AndroidBleDevice : BleDeviceBase
    {
        /// <summary>
        /// Requested by RequestMaxMtu; the awaited result is whatever the adapter's MTU callback
        /// reports.
        /// </summary>
        public const int MaxMtuSize = 251;
        protected AndroidDevice _nativeDevice;
        public global::Android.Bluetooth.BluetoothGatt Gatt { get; set; }
        public AndroidBleAdapter Adapter { get; set; }

        public AndroidBleDevice(AndroidDevice nativeDevice, global::Android.Bluetooth.BluetoothGatt gatt, AndroidBleAdapter adapter)
        {
            _id = Guid.Empty;
            _nativeDevice = nativeDevice;
            Gatt = gatt;
            Adapter = adapter;


            // Every device subscribes to all adapter events; the handlers compare Guids, and
            // Dispose(bool) removes the subscriptions.
            Adapter.DeviceConnected += DeviceConnectedHandler;
            Adapter.DeviceDisconnected += DeviceDisconnectedHandler;
            Adapter.CharacteristicValueUpdated += NotifyCharacteristicValueUpdated;
        }

        public override void Dispose()
        {
            Dispose(true);
        }

        public virtual void Dispose(bool disposing)
        {
            // Gatt is null until the first connection, so a device that never connected has none
            // to dispose.
            if (disposing && (Adapter != null))
            {
                Adapter.DeviceConnected -= DeviceConnectedHandler;
                Adapter.DeviceDisconnected -= DeviceDisconnectedHandler;
                Adapter.CharacteristicValueUpdated -= NotifyCharacteristicValueUpdated;
                Gatt?.Dispose();
            }
        }

        private void DeviceConnectedHandler(object sender, Guid id)
        {
            if (id == this.Id)
            {
                _state = ConnectionState.Connected;
                NotifyConnected();
            }
        }

        private void DeviceDisconnectedHandler(object sender, Guid id)
        {
            if (id == this.Id)
            {
                _state = ConnectionState.Disconnected;
                NotifyDisconnected();
            }
        }

        private Guid _id;
        public override Guid Id
        {
            get
            {
                // Guid.Empty marks an Id not yet computed, so the address is parsed on first read
                // and cached.
                if (_id == Guid.Empty)
                {
                    _id = GetIdFromAddress(_nativeDevice.Address);
                }
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public override string Name
        {
            get { return _nativeDevice.Name; }
        }

        private ConnectionState _state;
        public override ConnectionState State
        {
            get { return _state; }
        }

        public override async Task ConnectAsync(CancellationToken cancellationToken)
        {
            // Start waiting for the onConnected event
            
            var expectConnTask = Adapter.ExpectConnectedDevice(_nativeDevice.Address, cancellationToken);

            if (Adapter.IsScanning)
                Adapter.StopScanningForDevices();

            // This is a work-around for a bug that seems to exist on Android 6.0.1.
            // No issues observed on 5.1.1.
            // Disconnect webhook never fires on 6.0.1...unless we delay a short amount
            await Task.Delay(500).ConfigureAwait(false);

            // autoConnect false asks for a direct connection, and the returned Gatt replaces any
            // earlier one.
            Gatt = _nativeDevice.ConnectGatt(global::Android.App.Application.Context, false, Adapter, BluetoothTransports.Le);

            RefreshGatt(Gatt);

            await expectConnTask;
        }

        /// <summary>
        /// Invokes the non-public BluetoothGatt refresh method through Java reflection; returns
        /// false when the method is absent, throws or reports failure, and callers ignore the
        /// result.
        /// </summary>
        public bool RefreshGatt(global::Android.Bluetooth.BluetoothGatt gatt)
        {
            var method = gatt.Class.GetMethod("refresh", null);
            if (method != null)
            {
                try
                {
                    return (bool)method.Invoke(gatt);
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        public override async Task<int> RequestMaxMtu()
        {
            var mtuTask = Adapter.ExpectMtuUpdate();

            Gatt.RequestMtu(MaxMtuSize);

            return await mtuTask.ConfigureAwait(false);
        }

        public override async Task<List<IBleService>> DiscoverServicesAsync(IEnumerable<Guid> serviceIds, CancellationToken cancelToken = default)
        {
            Gatt.RequestConnectionPriority(GattConnectionPriority.High);
            var discoverTask = Adapter.ExpectDiscoveredServices(_nativeDevice.Address, cancelToken);


            // Discovery is requested three times, while only the single expectation above is
            // awaited.
            Gatt.DiscoverServices();
            Gatt.DiscoverServices();
            Gatt.DiscoverServices();



            var services = await discoverTask.ConfigureAwait(false);



            // Only services whose UUID is in serviceIds are wrapped, so an empty list yields an
            // empty result; each call builds new AndroidBleService wrappers.
            var serviceIdsList = serviceIds.ToList();

            return services
                .Where((s) => { return serviceIdsList.Contains(s.Uuid.ToGuid()); })
                .Select<BluetoothGattService, IBleService>((BluetoothGattService s) => { return new AndroidBleService(s, this); })
                .ToList();
        }


        public override async Task<int> GetConnectedRssiAsync()
        {
            var rssiTask = Adapter.ExpectReadRssi();

            Gatt.ReadRemoteRssi();

            return await rssiTask.ConfigureAwait(false);
        }

        public override async Task DisconnectAsync()
        {
            var devDisconnTask = Adapter.ExpectDisconnectedDevice(_nativeDevice.Address);

            try
            {
                RefreshGatt(Gatt);
                Gatt.Disconnect();

                // Set before the callback arrives, so pending RetryUntilSuccess loops in
                // characteristics stop at their next check.
                _state = ConnectionState.Disconnected;

                var disconnectedDevice = await devDisconnTask.ConfigureAwait(false);

                // From here on, the device object reported by the adapter's disconnect result is
                // used.
                _nativeDevice = disconnectedDevice;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes the values of the device's latest advertisement.
        /// </summary>
        internal void SetScanResponse(IList<BleAdvertisementValue> values)
        {
            ScanResponse = values;
        }

        /// <summary>
        /// Removes colons, drops the first four hex characters and copies the parsed bytes from
        /// index 10 of a zeroed 16-byte array. For "AA:BB:CC:DD:EE:FF" the hex passed on is
        /// "CCDDEEFF", so the first two address bytes do not affect the Id.
        /// </summary>
        public static Guid GetIdFromAddress(string address)
        {
            byte[] guidBytes = new byte[16];
            BitHelper.HexToBytes(address.Replace(":", "").Substring(4)).CopyTo(guidBytes, 10);

            var newGuid = new Guid(guidBytes);

            return newGuid;
        }
    }
}
