// Stand-in for the Android API (Android.Bluetooth.BluetoothGatt), not Android: a GATT client. A device whose host
// gave it a peripheral (IGattPeripheral) connects to it: services are discovered from the peripheral, writes are
// handed to it, and its notifications of characteristics with notifications on come back through
// OnCharacteristicChanged; the callbacks come one at a time and in order, as Android's do. A device without one is
// not in range: the connection attempt fails after Android's 30 s connect timeout, reported to the callback as
// Disconnected, and until then Disconnect ends the attempt (reported as Disconnected) and Close drops it silently.
// Operations need a connection, so without one they return false; reads, MTU, priority and RSSI requests always do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Bluetooth
{
    public sealed class BluetoothGatt : Java.Lang.Object
    {
        private const int ConnectTimeoutMilliseconds = 30 * 1000;

        private readonly BluetoothGattCallback _callback;
        private readonly object _lock = new object();
        private readonly HashSet<Java.Util.UUID> _notifying = new HashSet<Java.Util.UUID>();
        private CancellationTokenSource _connectAttempt;
        private Task _callbacks = Task.CompletedTask;
        private IGattPeripheral _peripheral;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _callback = callback;
        }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();

        internal void Connect()
        {
            var peripheral = Device.Peripheral;
            if (peripheral != null)
            {
                Post(() =>
                {
                    lock (_lock)
                    {
                        _peripheral = peripheral;
                    }
                    peripheral.Connected(Notify);
                    _callback?.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
                });
                return;
            }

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
            if (TakePeripheral(out var peripheral))
            {
                Post(() =>
                {
                    peripheral.Disconnected();
                    _callback?.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
                });
                return;
            }

            var attempt = Interlocked.Exchange(ref _connectAttempt, null);
            if (attempt != null)
            {
                attempt.Cancel();
                Task.Run(() => _callback?.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
            }
        }

        public void Close()
        {
            if (TakePeripheral(out var peripheral))
            {
                Post(peripheral.Disconnected);
            }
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
            return WhenConnected(peripheral =>
            {
                if (Services.Count == 0)
                {
                    foreach (var service in peripheral.CreateServices())
                    {
                        Services.Add(service);
                    }
                }
                _callback?.OnServicesDiscovered(this, GattStatus.Success);
            });
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return false;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = characteristic.GetValue()?.ToArray();
            return WhenConnected(peripheral =>
            {
                peripheral.Written(characteristic.Uuid, value);
                _callback?.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            });
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            return WhenConnected(_ => _callback?.OnDescriptorWrite(this, descriptor, GattStatus.Success));
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (_lock)
            {
                if (_peripheral == null)
                {
                    return false;
                }
                if (enable)
                {
                    _notifying.Add(characteristic.Uuid);
                }
                else
                {
                    _notifying.Remove(characteristic.Uuid);
                }
                return true;
            }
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

        /// <summary>
        /// The peripheral notifies a characteristic: the discovered characteristic with that UUID takes the value
        /// and the callback hears of it, when its notifications are on.
        /// </summary>
        private void Notify(Java.Util.UUID uuid, byte[] value)
        {
            Post(() =>
            {
                lock (_lock)
                {
                    if (_peripheral == null || !_notifying.Contains(uuid))
                    {
                        return;
                    }
                }
                var characteristic = Services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.Equals(uuid));
                if (characteristic != null)
                {
                    characteristic.SetValue(value);
                    _callback?.OnCharacteristicChanged(this, characteristic);
                }
            });
        }

        private bool TakePeripheral(out IGattPeripheral peripheral)
        {
            lock (_lock)
            {
                peripheral = _peripheral;
                _peripheral = null;
                _notifying.Clear();
                return peripheral != null;
            }
        }

        /// <summary>
        /// Runs the operation after the ones before it, when connected; false when not.
        /// </summary>
        private bool WhenConnected(Action<IGattPeripheral> operation)
        {
            IGattPeripheral peripheral;
            lock (_lock)
            {
                peripheral = _peripheral;
            }
            if (peripheral == null)
            {
                return false;
            }
            Post(() => operation(peripheral));
            return true;
        }

        /// <summary>
        /// Queues work after everything queued before it, off the caller's thread.
        /// </summary>
        private void Post(Action work)
        {
            lock (_lock)
            {
                _callbacks = _callbacks.ContinueWith(_ => work(), TaskScheduler.Default);
            }
        }
    }
}
