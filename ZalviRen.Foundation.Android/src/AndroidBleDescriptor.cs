/*
 * Adapts an Android GATT descriptor to IBleDescriptor: exposes the native object and derives Id by
 * parsing its UUID string in the hyphenated "d" Guid format, while Name is a plain settable
 * property.
 */
using Android.Bluetooth;
using ZalviRen.Foundation.BluetoothLE;
using System;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public class AndroidBleDescriptor : IBleDescriptor
    {
        protected BluetoothGattDescriptor _nativeDescriptor;
        public object NativeDescriptor { get { return _nativeDescriptor; } }

        public Guid Id
        {
            get
            {
                return Guid.ParseExact(_nativeDescriptor.Uuid.ToString(), "d");
            }
        }

        public string Name { get; set; }

        public AndroidBleDescriptor(BluetoothGattDescriptor nativeDescriptor)
        {
            _nativeDescriptor = nativeDescriptor;
        }
    }
}
