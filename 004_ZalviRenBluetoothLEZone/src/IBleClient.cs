using System;
using System.Threading.Tasks;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// A client that connects to one BLE device and reports its connection state.
    /// </summary>
    public interface IBleClient
    {
        /// <summary>
        /// Raised whenever the client's connection state changes.
        /// </summary>
        event Action<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Connects to the device.
        /// </summary>
        Task ConnectAsync();

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        Task DisconnectAsync();
    }
}
