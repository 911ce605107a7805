/*
 * Connects to a smartphone provisioning GATT service and authenticates with a 4-byte passcode.
 * Once connected, it can write a passcode to generate a configuration device, or read keys, the IV
 * index, the unicast address and the UUID. It reuses the mesh proxy base, but builds its own link
 * on first use and registers that link as the base link. Connecting arms AuthenticationFuture,
 * starts the link and waits. The link's communication-state callback then runs the ECDH handshake
 * and signals the future with the result, and a loss of communication resets the handshake on the
 * link.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Utils.Logging;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class WrcSmartphoneProvisioningClient : BleMeshProxyClient
    {
        /// <summary>
        /// The configuration device passcode
        /// </summary>
        private readonly byte[] _configurationPasscode;

        /// <summary>
        /// The size of the passcode in bytes. This will be used for verification only supports the value 4 at this time.
        /// </summary>
        private const int PasscodeSizeInBytes = 4;

        /// <summary>
        /// Maximum passcode value
        /// </summary>
        private const uint MaxPasscodeValue = 1000000;

        private static readonly ILog Log = LogProvider.For<WrcSmartphoneProvisioningClient>();

        /// <summary>
        /// Event called when connected and performing handshake.
        /// </summary>
        public AutoResettingFuture<bool> AuthenticationFuture;

        /// <summary>
        /// Created on first access to SmartphoneBtLink and then kept; ConnectAsync points it at
        /// BleDevice again with ResetDevice rather than building a new link.
        /// </summary>
        private WrcSmartphoneProvisioningDeviceLink _smartphoneBtLink;

        public override event Action<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Constructs a configuration device client using the specified parameters.
        /// </summary>
        /// <param name="device">Device.</param>
        public WrcSmartphoneProvisioningClient(BleDeviceBase device, int sequenceNumber, byte[] configurationPasscode) : 
            base(device, null, null, null, null, null, sequenceNumber)
        {
            // The passcode must be exactly 4 bytes; a null array fails here with
            // NullReferenceException before any check runs.
            if (configurationPasscode.Length != PasscodeSizeInBytes)
            {
                throw new ArgumentException(string.Format("Passcode must be {0} in length", PasscodeSizeInBytes));
            }

            // The bytes are read as an unsigned 32-bit value in platform byte order; values up to
            // and including 1000000 pass, and 1000001 throws.
            if (BitConverter.ToUInt32(configurationPasscode, 0) > MaxPasscodeValue)
            {
                throw new ArgumentOutOfRangeException("Passcode greater than maximum allowed");
            }

            // Stored on the base property, which SmartphoneBtLink, ConnectAsync and the MTU
            // request read.
            BleDevice = device;
            _configurationPasscode = configurationPasscode;
        }

        public WrcSmartphoneProvisioningDeviceLink SmartphoneBtLink
        {
            get
            {
                if (_smartphoneBtLink == null)
                {
                    _smartphoneBtLink = SmartphoneInitBleAdapter(BleDevice, SequenceNumber);
                    // Subscribed only when the link is created, so the handler is not attached
                    // twice.
                    _smartphoneBtLink.CommunicationStateChanged += OnCommunicationStateChanged;
                    // Assigning the base BtLink lets base members that use it reach this same
                    // link, but only after this getter has run once.
                    BtLink = _smartphoneBtLink;
                }
                return _smartphoneBtLink;
            }
        }

        private WrcSmartphoneProvisioningDeviceLink SmartphoneInitBleAdapter(BleDeviceBase device, int sequenceNumber)
        {
            // Passes through the constructor's sequence number; the key and IV values are taken
            // from the base properties at the moment the link is first built.
            return new WrcSmartphoneProvisioningDeviceLink(device, IvIndex, NetworkKey, ApplicationConfigurationKey, ApplicationControlKey, DeviceKey, sequenceNumber);
        }

        public async Task GenerateConfigurationDevice(byte[] configurationPasscode)
        {
            // The passcode bytes are written unchanged, with none of the length or range checks
            // the constructor applies.
            await SmartphoneBtLink.SmartphoneProvisioningWrite(
                WrcSmartphoneProvisioningDeviceLink.SmartphoneProvisioningServiceId,
                WrcSmartphoneProvisioningDeviceLink.GenerateConfigDevice,
                configurationPasscode).ConfigureAwait(false);
        }

        private async Task<byte[]> ReadFromCharacteristic(Guid characteristic)
        {
            // Every Read method goes through here on the same provisioning service, differing only
            // in the characteristic.
            return await SmartphoneBtLink.SmartphoneProvisioningRead(
                WrcSmartphoneProvisioningDeviceLink.SmartphoneProvisioningServiceId,
                characteristic).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadConfigApplicationKey()
        {
            return await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadConfigAppKey).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadControlApplicationKey()
        {
            return await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadControlAppKey).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadDeviceKey()
        {
            return await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadDeviceKey).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadIvIndex()
        {
            return await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadIvIndex).ConfigureAwait(false);
        }

        public async Task<byte[]> ReadNetworkKey()
        {
            return await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadNetworkKey).ConfigureAwait(false);
        }

        public async Task<UnicastAddress> ReadUnicastAddress()
        {
            // The characteristic bytes are reversed before the address is built, so a read of
            // {0x01, 0x02} yields an address from {0x02, 0x01}.
            return new UnicastAddress((await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadUnicastAddress).ConfigureAwait(false)).Reverse().ToArray());
        }

        public async Task<string> ReadUUID()
        {
            // The raw characteristic bytes are turned into text by BitHelper.BytesToHex.
            return BitHelper.BytesToHex(await ReadFromCharacteristic(WrcSmartphoneProvisioningDeviceLink.ReadUUID).ConfigureAwait(false));
        }

        /// <summary>
        /// Raises SecureConnected before the handshake has run; the result goes out only through
        /// AuthenticationFuture, so it is dropped when no ConnectAsync is waiting.
        /// </summary>
        protected override async void OnCommunicationStateChanged(bool canCommunicate)
        {
            if (canCommunicate)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.SecureConnected);

                bool success = await PostConnectAsync().ConfigureAwait(false);

                if (AuthenticationFuture != null)
                {
                    AuthenticationFuture.SignalEvent(success);
                }
            }
            else
            {
                // Handshake state on the link is cleared before Disconnected is raised.
                PostDisconnectAsync();
                ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Connects to the device and performs the security handshake.
        /// </summary>
        public override async Task ConnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Connecting);
            SmartphoneBtLink.ResetDevice(BleDevice);

            AuthenticationFuture = new AutoResettingFuture<bool>();
            // The future and its wait are set up before Connect, so a handshake result signalled
            // while Connect is still running has a listener.
            var expectEventTask = AuthenticationFuture.ExpectEvent();

            await SmartphoneBtLink.Connect().ConfigureAwait(false);
            var success = await expectEventTask.ConfigureAwait(false);

            // Cleared so that later state changes from the link do not signal a wait that has
            // already finished.
            AuthenticationFuture = null;

            if (success)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Connected);
                Log.Info("Connected to WRC Smartphone Provisioning GATT");

                // The MTU request happens only after authentication; a non-positive result is not
                // logged and is not treated as a failure.
                var mtuSize = await BleDevice.RequestMaxMtu().ConfigureAwait(false);
                if (mtuSize > 0)
                {
                    Log.Info($"Android Mtu Size {mtuSize}");
                }
            }
            else
            {
                // Disconnect.
                await DisconnectAsync().ConfigureAwait(false);
                // DisconnectAsync has already run, so the link is not left connected when the
                // exception reaches the caller.
                Log.Error("WRC Smartphone Provisioning GATT Security handshake failed.");
                throw new BleConnectionFailureException("Security handshake failed.");
            }
        }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        public override async Task DisconnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnecting);
            await SmartphoneBtLink.Disconnect().ConfigureAwait(false);
            // Disconnected is raised 100 ms after the link disconnect; OnCommunicationStateChanged
            // may raise it again when the link reports lost communication.
            await Task.Delay(100).ConfigureAwait(false);
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
        }

        private async Task<bool> PostConnectAsync()
        {
            bool succeeded = false;
            try
            {
                // Ecdh Handshake must complete within 1.5s
                CancellationTokenSource cts = new CancellationTokenSource(1500);
                // A timeout shows up as TaskCanceledException; every exception is logged and
                // turned into false, so ConnectAsync sees a failed handshake instead of an
                // exception.
                succeeded = await SmartphoneBtLink
                    .PerformHandshake(_configurationPasscode, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                Log.Error("ECDH Handshake timed out");
            }
            catch (BleCharacteristicNotFoundException)
            {
                Log.Error("ECDH Handshake missing characteristic");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the stack trace.
                Log.Error("ECDH Handshake failed: " + ex.Message);
            }
            return succeeded;
        }

        public void PostDisconnectAsync()
        {
            // Runs from OnCommunicationStateChanged when the link reports it cannot communicate,
            // clearing the link's handshake state.
            SmartphoneBtLink.ResetSmartphoneHandshake();
        }
    }
}
