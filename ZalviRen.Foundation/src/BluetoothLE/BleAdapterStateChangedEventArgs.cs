using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// BluetoothLE adapter state changed event arguments.
    /// </summary>
    public class BleAdapterStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZalviRen.Foundation.BluetoothLE.BleAdapterStateChangedEventArgs" /> class.
        /// </summary>
        /// <param name="state">BleAdapterState State.</param>
        public BleAdapterStateChangedEventArgs(BleAdapterState state)
        {
            // The setter is protected, so subclasses may change AdapterState later. This
            // constructor is the only place shown that sets it.
            AdapterState = state;
        }

        /// <summary>
        /// Gets the state of the adapter that was mostly recently changed.
        /// </summary>
        /// <value>The state of the adapter.</value>
        public BleAdapterState AdapterState { get; protected set; }
    }
}
