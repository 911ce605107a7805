using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A connection attempt was stopped by a manual disconnect before it completed.
    /// </summary>
    public class ConnectionAbortedException : Exception
    {
        public ConnectionAbortedException(string message) : base(message) { }
    }
}
