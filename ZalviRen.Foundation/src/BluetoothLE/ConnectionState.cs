namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// State of a device, a connection or a client built on them. A device that was never
    /// connected reads Disconnected, so that value must stay 0. Names that other versions of
    /// the clients and the app use for the same state share its value.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected = 0,
        NotConnected = Disconnected,
        Dropped = Disconnected,
        Connecting = 1,
        Connected = 2,
        Established = Connected,
        Disconnecting = 3,
        /// <summary>
        /// A connection that ended and was disposed; it cannot be connected again.
        /// </summary>
        Dead = 4,
        Disposed = Dead,
        Scanning = 5,
        Degraded = 6,
        Authenticating = 7,
        Authenticated = 8,
        SecureConnected = Authenticated,
        /// <summary>
        /// The link is up and requests can be sent: the state the nLight clients report once
        /// connected, which the router and the page know as Connected (established).
        /// </summary>
        Ready = Connected,
        Communicating = Ready
    }
}
