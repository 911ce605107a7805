// Stand-in for the Android API (Android.Bluetooth.BluetoothGattDescriptor), not Android: a descriptor with its
// cached value, and the client-configuration values that switch notifications or indications on.
using System.Collections.Generic;

namespace Android.Bluetooth
{
    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        private byte[] _value;

        public BluetoothGattDescriptor(Java.Util.UUID uuid, GattDescriptorPermission permissions)
        {
            Uuid = uuid;
        }

        public static IList<byte> EnableNotificationValue
        {
            get { return new byte[] { 0x01, 0x00 }; }
        }

        public static IList<byte> EnableIndicationValue
        {
            get { return new byte[] { 0x02, 0x00 }; }
        }

        public Java.Util.UUID Uuid { get; }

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
