/*
 * Drives BLE Mesh provisioning over PB-GATT through one provisioning link that is created lazily
 * around the device given to the constructor. ConnectAsync and DisconnectAsync raise the
 * transitional ConnectionState events themselves, and the link's own communication-state changes
 * are turned into Ready or NotConnected. InviteBleMeshNode and ProvisionBleMeshNode use that same
 * link. Provisioning runs in a fixed order: handshake, then confirmation, then provisioning data.
 * A rejected step, a TaskCanceledException or a missing characteristic gives null, and any other
 * exception reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Validation;
using ZalviRen.WRC.Core;
using ZalviRen.Utils.Logging;

namespace ZalviRen.BluetoothLE.Zone.Comm.ClientApis
{
    public class BleMeshProvisioningClient : IBleClient
    {
        private static readonly ILog Log = LogProvider.For<BleMeshProvisioningClient>();

        public string DeviceUUID { get; set; }

        protected BleDeviceBase _bleDevice;

        private BleMeshProvisioningLink _btLink;

        public event Action<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// The link is built and its event handler attached on first access only. _btLink is never
        /// cleared, so every later connect, disconnect and provisioning call reuses this same
        /// instance and its single subscription.
        /// </summary>
        public BleMeshProvisioningLink BtLink
        {
            get
            {
                if (_btLink == null)
                {
                    _btLink = InitBleAdapter(_bleDevice);
                    _btLink.CommunicationStateChanged += OnCommunicationStateChanged;
                }
                return _btLink;
            }
        }

        public BleMeshProvisioningClient(BleDeviceBase device)
        {
            _bleDevice = device;
        }

        public BleMeshProvisioningLink InitBleAdapter(BleDeviceBase device)
        {
            return new BleMeshProvisioningLink(device);
        }

        public async Task<ProvisioningCapabilitiesPdu> InviteBleMeshNode()
        {
            return await BtLink.InviteBleMeshNode().ConfigureAwait(false);
        }

        public async Task<byte[]> ProvisionBleMeshNode(byte[] networkKey, byte[] ivIndex, byte[] unicastAddress, byte[] netKeyIndex)
        {
            // The arrays are checked against lengths 16, 4, 2 and 2 before any traffic reaches the
            // link.
            ValidationHelper.ValidateForOutOfRange(networkKey, nameof(networkKey), 16);
            ValidationHelper.ValidateForOutOfRange(ivIndex, nameof(ivIndex), 4);
            ValidationHelper.ValidateForOutOfRange(unicastAddress, nameof(unicastAddress), 2);
            ValidationHelper.ValidateForOutOfRange(netKeyIndex, nameof(netKeyIndex), 2);

            try
            {
                // The token cancels after 10000 ms but is passed only to PerformHandshake, so the
                // limit applies to the handshake alone and not to the two steps that follow.
                CancellationTokenSource tokenSource = new CancellationTokenSource(10000);
                await BtLink.PerformHandshake(tokenSource.Token).ConfigureAwait(false);

                var confirm = await BtLink.SendConfirmation().ConfigureAwait(false);

                if ( !confirm)
                {
                    Log.Error($"{DateTime.Now}: Provisioning confirmation failed");
                    return null;
                }

                // The arguments go in the link's order (key, address, 0, key index, IV index),
                // which is not this method's parameter order.
                var result = await BtLink.SendProvisioning(networkKey, unicastAddress, 0, netKeyIndex, ivIndex).ConfigureAwait(false);
                // Item1 is the success flag and Item2 holds the bytes returned to the caller.
                if (!result.Item1)
                {
                    Log.Error($"{DateTime.Now}: Provisioning failed");
                    return null;
                }

                return result.Item2;
            }
            catch (TaskCanceledException)
            {
                Log.Error($"{DateTime.Now}:  Provisioning timed out");
                return null;
            }
            catch (BleCharacteristicNotFoundException)
            {
                Log.Error($"{DateTime.Now}:  Provisioning service missing characteristic");
                return null;
            }
        }

        /// <summary>
        /// Maps the link's flag to Ready (true) or NotConnected (false).
        /// </summary>
        protected void OnCommunicationStateChanged(bool canCommunicate)
        {
            if (canCommunicate)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Ready);

            }
            else
            {
                ConnectionStateChanged?.Invoke(ConnectionState.NotConnected);
            }
        }

        public async Task ConnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Connecting);
            // The link is pointed back at _bleDevice before every connect attempt, because the
            // link outlives single connections.
            BtLink.ResetDevice(_bleDevice);
            await BtLink.Connect(3).ConfigureAwait(false);

            // Connected is raised only when the link reports it is communicating. If it is not,
            // only a log line is written and no state event is raised here.
            if (BtLink.IsCommunicating)
            {
                Log.Info($"Connected to BLE Mesh device (PB-GATT)");
                ConnectionStateChanged?.Invoke(ConnectionState.Connected);

                // The MTU request runs after Connected has been raised. A result of zero or less
                // is not logged.
                int maxMtu = await _bleDevice.RequestMaxMtu().ConfigureAwait(false);
                if (maxMtu > 0)
                {
                    Log.Info($"Android Mtu Size {maxMtu}");
                }
            }
            else
            {
                Log.Info($"Failed to Connect to BLE Mesh device (PB-GATT)");
            }
        }

        public async Task DisconnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnecting);
            await BtLink.Disconnect().ConfigureAwait(false);
            // NotConnected is raised once Disconnect completes, and the link's handler may raise
            // it as well.
            ConnectionStateChanged?.Invoke(ConnectionState.NotConnected);
        }
    }
}
