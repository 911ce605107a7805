// Stand-in for the Android API, not Android: the host side of a peripheral in range. A host (an example, a test)
// gives a BluetoothDevice one; the BluetoothGatt that connects to the device then talks to it (see BluetoothGatt).
using System;
using System.Collections.Generic;

namespace Android.Bluetooth
{
    /// <summary>
    /// Host side: a peripheral that a central can connect to.
    /// </summary>
    public interface IGattPeripheral
    {
        /// <summary>
        /// The services a central discovers on the connection that has just been made (with their characteristics
        /// and descriptors).
        /// </summary>
        IList<BluetoothGattService> CreateServices();

        /// <summary>
        /// A central has connected; the peripheral notifies a characteristic's value through
        /// <paramref name="notify"/> until it is disconnected.
        /// </summary>
        void Connected(Action<Java.Util.UUID, byte[]> notify);

        /// <summary>
        /// The central wrote this value to a characteristic.
        /// </summary>
        void Written(Java.Util.UUID characteristic, byte[] value);

        /// <summary>
        /// The central has disconnected.
        /// </summary>
        void Disconnected();
    }
}
