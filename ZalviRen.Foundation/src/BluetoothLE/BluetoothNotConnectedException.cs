/*
 * Marks an operation that needs a Bluetooth connection; catch blocks for InvalidOperationException
 * also catch it.
 */
using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    public class BluetoothNotConnectedException : InvalidOperationException
    {
        public BluetoothNotConnectedException(string message) : base(message) { }
        public BluetoothNotConnectedException(string message, Exception ex) : base(message, ex) { }
    }
}
