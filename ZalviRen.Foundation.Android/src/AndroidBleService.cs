/*
 * Wraps an Android GATT service found during device discovery and exposes its characteristics as
 * AndroidBleCharacteristic objects bound to the same device. The wrappers are built lazily in
 * Characteristics and rebuilt whenever their count differs from the native list; a null native
 * list counts as empty. DiscoverCharacteristicsAsync completes at once without any Android call,
 * and characteristics are read from the native service as it stands.
 */
using Android.Bluetooth;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public class AndroidBleService : IBleService, IDisposable
    {
        protected BluetoothGattService _nativeService;

        public AndroidBleDevice Device
        {
            get;
            set;
        }

        protected IList<BleCharacteristicBase> _characteristics = new List<BleCharacteristicBase>();

        public AndroidBleService(BluetoothGattService nativeService, AndroidBleDevice device)
        {
            _nativeService = nativeService;
            Device = device;
        }

        public Guid Id
        {
            get
            {
                return _nativeService.Uuid.ToGuid();
            }
        }

        public string Name
        {
            get;
            set;
        }

        public bool IsPrimary
        {
            get { return _nativeService.Type == GattServiceType.Primary; }
        }

        public IList<BleCharacteristicBase> Characteristics
        {
            get
            {
                IList<BluetoothGattCharacteristic> nativeChars = _nativeService.Characteristics ?? new BluetoothGattCharacteristic[0];

                // Only the count is compared, so a native list replaced by one of the same size
                // keeps the old wrappers; each rebuilt wrapper subscribes to the adapter's value
                // event.
                if (_characteristics.Count != nativeChars.Count)
                {
                    _characteristics.Clear();
                    foreach (var c in nativeChars)
                    {
                        _characteristics.Add(new AndroidBleCharacteristic(c, Device));
                    }
                }

                return _characteristics;
            }
        }

        public void Dispose()
        {
            foreach (var c in Characteristics)
            {
                c.Dispose();
            }
        }

        public Task DiscoverCharacteristicsAsync(CancellationToken ct = default)
        {
            return Task.FromResult(0);
        }
    }
}
