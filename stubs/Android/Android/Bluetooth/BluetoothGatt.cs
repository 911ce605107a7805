// Stand-in for the Android API (Android.Bluetooth.BluetoothGatt), not Android: a GATT client of a device that is
// not in range. The connection attempt fails after Android's 30 s connect timeout, reported to the callback as
// Disconnected; until then Disconnect ends the attempt (reported as Disconnected) and Close drops it silently.
// Operations need a connection, so they return false.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Bluetooth
{
    public sealed class BluetoothGatt : Java.Lang.Object
    {
        private const int ConnectTimeoutMilliseconds = 30 * 1000;

        private readonly BluetoothGattCallback _callback;
        private CancellationTokenSource _connectAttempt;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _callback = callback;
        }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();

        internal void Connect()
        {
            var attempt = new CancellationTokenSource();
            _connectAttempt = attempt;
            Task.Delay(ConnectTimeoutMilliseconds, attempt.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && Interlocked.CompareExchange(ref _connectAttempt, null, attempt) == attempt)
                {
                    _callback?.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected);
                }
            }, TaskScheduler.Default);
        }

        public void Disconnect()
        {
            var attempt = Interlocked.Exchange(ref _connectAttempt, null);
            if (attempt != null)
            {
                attempt.Cancel();
                Task.Run(() => _callback?.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
            }
        }

        public void Close()
        {
            Interlocked.Exchange(ref _connectAttempt, null)?.Cancel();
        }

        /// <summary>
        /// The hidden refresh(), which clears the cached services; reached by reflection.
        /// </summary>
        internal bool Refresh()
        {
            Services.Clear();
            return true;
        }

        public bool DiscoverServices()
        {
            return false;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return false;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return false;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            return false;
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            return false;
        }

        public bool RequestMtu(int mtu)
        {
            return false;
        }

        public bool RequestConnectionPriority(GattConnectionPriority connectionPriority)
        {
            return false;
        }

        public bool ReadRemoteRssi()
        {
            return false;
        }
    }
}
