// Stand-in for the Android API (Android.Bluetooth.BluetoothDevice), not Android: a remote device known by its
// address. No device is in range here, so a connection attempt times out (see BluetoothGatt).
using Android.Content;

namespace Android.Bluetooth
{
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        /// <summary>
        /// Host side: a device with this address ("AA:BB:CC:DD:EE:FF") and advertised name.
        /// </summary>
        public BluetoothDevice(string address, string name = null)
        {
            Address = address;
            Name = name;
        }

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
