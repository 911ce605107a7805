// Stand-in for the Android API (Android.Bluetooth.BluetoothGattCharacteristic), not Android: a characteristic with
// its cached value and descriptors.
using System.Collections.Generic;
using System.Linq;

namespace Android.Bluetooth
{
    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] _value;

        public BluetoothGattCharacteristic(Java.Util.UUID uuid, GattProperty properties, GattPermission permissions)
        {
            Uuid = uuid;
            Properties = properties;
        }

        public Java.Util.UUID Uuid { get; }

        public GattProperty Properties { get; }

        public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();

        /// <summary>
        /// The descriptor with this UUID, or null when the characteristic has none.
        /// </summary>
        public BluetoothGattDescriptor GetDescriptor(Java.Util.UUID uuid)
        {
            return Descriptors.FirstOrDefault(descriptor => descriptor.Uuid.Equals(uuid));
        }

        public byte[] GetValue()
        {
            return _value;
        }

        public bool SetValue(byte[] value)
        {
            _value = value;
            return true;
        }
    }
}
