using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// Wrc Smartphone Provisioning Device Link implementation.
    /// </summary>
    public class WrcSmartphoneProvisioningDeviceLink : BleMeshProxyLink
    {
        private static readonly ILog Log = LogProvider.For<WrcSmartphoneProvisioningDeviceLink>();

        /// <summary>
        /// The key exchange service characteristic attributes
        /// </summary>
        private static readonly Guid KeyExchangeServiceId = Guid.Parse("a66e6613-cdac-464a-9b00-592a423f69f6");
        private static readonly Guid WriteControlKey = Guid.Parse("f774297f-3d49-4a37-b8cc-8b7f64ab98b1");
        private static readonly Guid WriteConfigurationKey = Guid.Parse("d8f69cda-c15f-458b-8ac8-ba2791d0d132");
        private static readonly Guid ReadPublicKey = Guid.Parse("4a52b04c-2272-4319-957d-9da0d75538c6");
        private static readonly Guid Authenticate = Guid.Parse("73a52a46-66a8-4ef8-82aa-a166486eba12");

        /// <summary>
        /// The WRC smartphone provisioning service and characteristic ids
        /// </summary>
        public static readonly Guid SmartphoneProvisioningServiceId = Guid.Parse("6f812acc-77c0-4f98-be36-4fbcb7011136");

        /// <summary>
        /// The generate configuration device.
        /// </summary>
        public static readonly Guid GenerateConfigDevice = Guid.Parse("8308df5b-4221-43f1-a661-547b368eb415");

        /// <summary>
        /// The generate control device.
        /// </summary>
        public static readonly Guid GenerateControlDevice = Guid.Parse("b68bc050-8b31-4490-b471-b7fa70cc09df");

        /// <summary>
        /// The device key
        /// </summary>
        public static readonly Guid ReadDeviceKey = Guid.Parse("3b803b82-123d-4abc-9387-015e96fbf680");

        /// <summary>
        /// The network key
        /// </summary>
        public static readonly Guid ReadNetworkKey = Guid.Parse("ee82fda2-23e2-4167-9d84-6010badf9770");

        /// <summary>
        /// The configuration application key
        /// </summary>
        public static readonly Guid ReadConfigAppKey = Guid.Parse("d37cb9d0-d3d0-434e-b1c6-cc8be052ebc5");

        /// <summary>
        /// The control application key
        /// </summary>
        public static readonly Guid ReadControlAppKey = Guid.Parse("3cdd74bd-f56d-4445-b85c-c4dc92453c81");

        /// <summary>
        /// The unicast address
        /// </summary>
        public static readonly Guid ReadUnicastAddress = Guid.Parse("44102527-fb3e-4c06-bce2-dec254e1ae69");

        /// <summary>
        /// The uuid
        /// </summary>
        public static readonly Guid ReadUUID = Guid.Parse("29d479a0-2f9b-4369-ba2b-86353301f50d");

        /// <summary>
        /// The iv index
        /// </summary>
        public static readonly Guid ReadIvIndex = Guid.Parse("ebf2ce6b-b501-4606-91da-b77b78c3f7bb");


        /// <summary>
        /// The smartphone services.
        /// </summary>
        public static readonly List<BleServiceDefinition> SmartphoneServices = new List<BleServiceDefinition>
        {
            new BleServiceDefinition(
                SmartphoneProvisioningServiceId,
                new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(GenerateConfigDevice, BleCharacteristicProperties.Write),
                    new BleCharacteristicDefinition(GenerateControlDevice, BleCharacteristicProperties.Write),
                    new BleCharacteristicDefinition(ReadDeviceKey, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadNetworkKey, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadConfigAppKey, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadControlAppKey, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadUnicastAddress, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadUUID, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(ReadIvIndex, BleCharacteristicProperties.Read)
                }),
            new BleServiceDefinition(
                KeyExchangeServiceId,
                new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(ReadPublicKey, BleCharacteristicProperties.Read),
                    new BleCharacteristicDefinition(WriteControlKey, BleCharacteristicProperties.Write),
                    new BleCharacteristicDefinition(WriteConfigurationKey, BleCharacteristicProperties.Write),
                    new BleCharacteristicDefinition(Authenticate, BleCharacteristicProperties.Write)
                })
        };

  /// <summary>
  /// False until the KEK handshake completes. Encode and Decode also check RunEncryption, so both
  /// must be on for data to be transformed.
  /// </summary>
  private bool _useEncryption;

        /// <summary>
        /// SmartphoneServices is static and shared by every instance. The lock and flag make sure
        /// the base Services are appended once per process, taken from the first instance built.
        /// </summary>
        private static readonly object ServicesMergeLock = new object();
        private static bool _servicesMerged;

        /// <summary>
        /// Initializes a new instance of the <see cref="WrcSmartphoneProvisioningDeviceLink" /> class.
        /// </summary>
        /// <param name="device">The BLE device.</param>
        /// <param name="ivIndex">iv index</param>
        /// <param name="networkKey">network key</param>
        /// <param name="applicationConfigurationKey">application configuration key</param>
        /// <param name="applicationControlKey">application control key</param>
        /// <param name="deviceKey">device key key</param>
        /// <param name="sequenceNumber">sequence number</param>
        public WrcSmartphoneProvisioningDeviceLink(BleDeviceBase device, byte[] ivIndex, byte[] networkKey, byte[] applicationConfigurationKey, byte[] applicationControlKey, byte[] deviceKey, int sequenceNumber)
            : base(device, ivIndex, networkKey, applicationConfigurationKey, applicationControlKey, deviceKey, sequenceNumber)
        {

            // These handlers only log. The values themselves come from SmartphoneProvisioningRead.
            AddNotifyHandler(ReadDeviceKey, ReadNotify);
            AddNotifyHandler(ReadNetworkKey, ReadNotify);
            AddNotifyHandler(ReadConfigAppKey, ReadNotify);
            AddNotifyHandler(ReadControlAppKey, ReadNotify);
            AddNotifyHandler(ReadUnicastAddress, ReadNotify);
            AddNotifyHandler(ReadUUID, ReadNotify);
            AddNotifyHandler(ReadIvIndex, ReadNotify);

            SmartphoneSecurity = new SecurityManager(false);

            // merge in the base mesh proxy services
            lock (ServicesMergeLock)
            {
                if (!_servicesMerged)
                {
                    SmartphoneServices.AddRange(Services);
                    _servicesMerged = true;
                }
            }
        }

        /// <summary>
        /// Gets the smartphone security.
        /// </summary>
        /// <value>
        /// The smartphone security.
        /// </value>
        public SecurityManager SmartphoneSecurity { get; private set; }

        /// <summary>
        /// Gets the smartphone ECDH shared secret.
        /// This value is computed as part of the key exchange protocol, and
        /// used to info the <see cref="SmartphoneSecurity"/> object.
        /// </summary>
        /// <value>
        /// The smartphone ECDH shared secret.
        /// </value>
        public byte[] SmartphoneEcdhSharedSecret { get; set; }

        /// <summary>
        /// Reads the Notify.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        private void ReadNotify(byte[] rawData)
        {
            Log.Info("Received Read Notify response");
        }

        /// <summary>
        /// Updates the proxy link keys.
        /// </summary>
        /// <param name="ivIndex">Index of the iv.</param>
        /// <param name="networkKey">The network key.</param>
        /// <param name="applicationConfigurationKey">The application configuration key.</param>
        /// <param name="applicationControlKey">The application control key.</param>
        public void UpdateProxyLinkKeys(byte[] ivIndex, byte[] networkKey, byte[] applicationConfigurationKey, byte[] applicationControlKey)
        {
            // The arrays are stored by reference, not copied.
            IvIndex = ivIndex;
            NetworkKey = networkKey;
            ApplicationConfigurationKey = applicationConfigurationKey;
            ApplicationControlKey = applicationControlKey;
        }

        /// <summary>
        /// Updates the proxy link device key.
        /// </summary>
        /// <param name="deviceKey">The device key.</param>
        public override void UpdateProxyLinkDeviceKey(byte[] deviceKey)
        {
            DeviceKey = deviceKey;
        }

        /// <summary>
        /// Wrc Smartphone Provisioning Write.
        /// </summary>
        /// <param name="serviceId">The service id.</param>
        /// <param name="characteristic">The characteristic id.</param>
        /// <param name="payload">The payload to write.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task SmartphoneProvisioningWrite(Guid serviceId, Guid characteristic, byte[] payload)
        {
            // The length logged here is also the encoded length, because counter mode keeps the
            // length unchanged.
            Log.Info($"Write {payload.Length} bytes to {characteristic} ");
            // The payload is encoded only after PerformHandshake has switched this flag on.
            if (_useEncryption)
            {
                payload = SmartphoneSecurity.Encode(payload);
            }
            await WriteAsync(serviceId, characteristic, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Wrc Smartphone Provisioning Read.
        /// </summary>
        /// <param name="serviceId">The service id.</param>
        /// <param name="characteristic">The characteristic id.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task<byte[]> SmartphoneProvisioningRead(Guid serviceId, Guid characteristic)
        {
            var result = await ReadAsync(serviceId, characteristic).ConfigureAwait(false);
            if (_useEncryption) { result = SmartphoneSecurity.Decode(result); }

            return result;
        }

        /// <summary>
        /// Just-once device connection. The device will be connected, but no services will be resolved.
        /// </summary>
        /// <param name="connectionAttempts">How many attempts should be made to make the connection.</param>
        /// <returns>
        /// Awaitable Task.
        /// </returns>
        public override async Task Connect(int connectionAttempts = 1)
        {
            // Returns at once while a connection is in use, without any attempt.
            if (IsCommunicating) { return; }
            // A count of 0 or less makes no attempt and throws nothing.
            for (var i = 0; i < connectionAttempts; i++)
            {
                if (i > 0)
                {
                    Log.Info($"Retrying connection (Attempt {i + 1}/{connectionAttempts})");
                }

                try
                {
                    await JotConnect(SmartphoneServices, JotConnectionTimeout).ConfigureAwait(false);
                }
                catch (BleConnectionFailureException e)
                {
                    // Only BleConnectionFailureException leads to a retry. The last attempt passes
                    // it on.
                    if (i == connectionAttempts - 1)
                    {
                        throw e;
                    }

                    continue;
                }

                // Stops after the first successful attempt.
                break;
            }
        }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        /// <returns>awaitable task</returns>
        public override async Task Disconnect()
        {
            await base.Disconnect().ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the handshake.
        /// </summary>
        /// <param name="configurationPasscode">The configuration passcode.</param>
        /// <param name="token">The cancellation token</param>
        /// <returns>awaitable task, firing to acknowledge id the handshake was a success</returns>
        public async Task<bool> PerformHandshake(byte[] configurationPasscode, CancellationToken token)
        {
            try
            {
                // Runs while _useEncryption is still false, so the key exchange in
                // ExchangeEcdhKeys is protected only by the passcode-derived key.
                await SmartphoneSecurity.PerformHandshakeWithKek(this, configurationPasscode, token).ConfigureAwait(false);

                _useEncryption = true;

                // This is the first write through the new encode stream, so the passcode takes the
                // first bytes of its keystream.
                await SmartphoneProvisioningWrite(KeyExchangeServiceId, Authenticate, configurationPasscode).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any failure, including cancellation, gives false. If only this write fails,
                // _useEncryption stays true.
                Log.Error($"Wrc Smartphone Provisioning Authentication failed: {e}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exchanges ECDH Keys.
        /// </summary>
        /// <param name="encryptedPublicKey">The local public key.  It is unexpected that anybody outside of the this library would require this function.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>remote public key</returns>
        public override async Task<byte[]> ExchangeEcdhKeys(byte[] encryptedPublicKey, CancellationToken token)
        {
            // The 64-byte key may arrive split over several reads.
            var encryptedKey = new byte[SecurityManager.publicKeySize];
            var receiveCount = 0;
            // Sent through SmartphoneProvisioningWrite, so it goes out as given only while
            // _useEncryption is false.
            await  SmartphoneProvisioningWrite(KeyExchangeServiceId, WriteConfigurationKey, encryptedPublicKey).ConfigureAwait(false);
            while (receiveCount < SecurityManager.publicKeySize)
            {
                var publicKeyRxData = await SmartphoneProvisioningRead(KeyExchangeServiceId, ReadPublicKey).ConfigureAwait(false);
                // Each read must fit in the space left. For example, reads of 20, 20, 20 and 4
                // fill 64 bytes. An empty read adds nothing and the loop reads again.
                if (publicKeyRxData == null || publicKeyRxData.Length > SecurityManager.publicKeySize - receiveCount)
                {
                    throw new ArgumentException($"Unexpected public key data length. Received so far: {receiveCount}, expected: {SecurityManager.publicKeySize}");
                }

                publicKeyRxData.CopyTo(encryptedKey, receiveCount);
                receiveCount += publicKeyRxData.Length;
                // Cancellation is checked only after a read completes, not while one is pending.
                if (token.IsCancellationRequested)
                {
                    var rx = publicKeyRxData != null ? BitHelper.BytesToHex(publicKeyRxData) : "";
                    Log.Info($"ECDH Key exchange cancelled. Length of key received: {receiveCount}. Key Data: {rx}");
                    token.ThrowIfCancellationRequested();
                }
            }

            return encryptedKey;
        }

        /// <summary>
        /// Resets the SmartphoneHandshake.
        /// </summary>
        public void ResetSmartphoneHandshake()
        {
            // Clears both streams and the flag, so the next handshake starts from plain reads and
            // writes.
            SmartphoneSecurity.Reset();
            _useEncryption = false;
        }
    }
}
