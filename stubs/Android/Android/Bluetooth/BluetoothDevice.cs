// Stand-in for the Android API (Android.Bluetooth.BluetoothDevice), not Android: a remote device known by its
// address. A connection attempt reaches the peripheral its host gave it; without one it times out (see BluetoothGatt).
using Android.Content;

namespace Android.Bluetooth
{
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        /// <summary>
        /// Host side: a device with this address ("AA:BB:CC:DD:EE:FF") and advertised name, played by
        /// <paramref name="peripheral"/> when it is in range.
        /// </summary>
        public BluetoothDevice(string address, string name = null, IGattPeripheral peripheral = null)
        {
            Address = address;
            Name = name;
            Peripheral = peripheral;
        }

        internal IGattPeripheral Peripheral { get; }

        public string Address { get; }

        public string Name { get; }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
