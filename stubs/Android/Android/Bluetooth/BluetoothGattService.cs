// Stand-in for the Android API (Android.Bluetooth.BluetoothGattService), not Android: a GATT service and its
// characteristics.
using System.Collections.Generic;

namespace Android.Bluetooth
{
    public class BluetoothGattService : Java.Lang.Object
    {
        public BluetoothGattService(Java.Util.UUID uuid, GattServiceType serviceType)
        {
            Uuid = uuid;
            Type = serviceType;
        }

        public Java.Util.UUID Uuid { get; }

        public GattServiceType Type { get; }

        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
    }
}
