/*
 * Payload signalled per device address when a GATT connection reports Connected.
 */
namespace ZalviRen.Foundation.Android.BluetoothLE.Args
{
    public class ConnectedDeviceEventArgs
    {
        public bool ConnectionSuccess { get; set; }
        public global::Android.Bluetooth.BluetoothDevice BluetoothDevice { get; set; }
    }
}
