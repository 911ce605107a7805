// Stand-in for the Android API (Android.Bluetooth.BluetoothManager), not Android: the Bluetooth system service.
// No device is ever connected here.
using System.Collections.Generic;

namespace Android.Bluetooth
{
    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static readonly BluetoothManager Instance = new BluetoothManager();

        private BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter
        {
            get { return BluetoothAdapter.DefaultAdapter; }
        }

        public IList<BluetoothDevice> GetConnectedDevices(ProfileType profile)
        {
            return new List<BluetoothDevice>();
        }
    }
}
