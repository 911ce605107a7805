using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// A BLE link that can run an ECDH key exchange with its device, as the
    /// <see cref="Security.SecurityManager"/> handshakes require.
    /// </summary>
    public interface ISecureBleLink
    {
        /// <summary>
        /// Gets a value indicating whether the link has a connection to its device.
        /// </summary>
        bool HasConnection { get; }

        /// <summary>
        /// Gets or sets the shared secret derived from the last ECDH exchange.
        /// </summary>
        byte[] EcdhSharedSecret { get; set; }

        /// <summary>
        /// Sends the app's public key to the device and returns the device's public key.
        /// </summary>
        /// <param name="publicKey">The app's public key (possibly encrypted).</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>The key data the device answered with.</returns>
        Task<byte[]> ExchangeEcdhKeys(byte[] publicKey, CancellationToken token);
    }
}
