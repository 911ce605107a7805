/*
 * Manages a GATT connection to a configuration device exposing a configuration service and a
 * key-exchange service, both declared in Services and passed to the base connect call. Connect
 * retries failed connections. After PerformHandshake runs the SecurityManager handshake,
 * _useEncryption makes every write, read and incoming indication pass through Security.Encode or
 * Decode until ResetHandshake clears it. Indications on the OTA ack characteristic are parsed into
 * _deviceResponse, which WaitForResponse returns once a notification arrives. ExchangeEcdhKeys
 * writes a public key and reads back chunks until 64 bytes are collected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class WrcJalrotraConfigDeviceLink : BleLinkBase, ISecureBleLink
    {
        #region --Members--
        /// <summary>
        /// Shared switch for encoding on all I/O paths. It is set in PerformHandshake only after
        /// the SecurityManager handshake returns, and cleared by ResetHandshake.
        /// </summary>
        private bool _useEncryption;

        private const BleCharacteristicProperties _readAndWriteProperties = BleCharacteristicProperties.Read | BleCharacteristicProperties.Write;

        /// <summary>
        /// The logger for the class
        /// </summary>
        private static readonly ILog Log = LogProvider.For<WrcJalrotraConfigDeviceLink>();

        /// <summary>
        /// Key-exchange service and its characteristics, used by the handshake and by
        /// ExchangeEcdhKeys.
        /// </summary>
        private static readonly Guid KeyExchangeServiceId = Guid.Parse("a66e6613-cdac-464a-9b00-592a423f69f6");
        private static readonly Guid WriteControlKey = Guid.Parse("f774297f-3d49-4a37-b8cc-8b7f64ab98b1");
        private static readonly Guid WriteConfigurationKey = Guid.Parse("d8f69cda-c15f-458b-8ac8-ba2791d0d132");
        private static readonly Guid ReadPublicKey = Guid.Parse("4a52b04c-2272-4319-957d-9da0d75538c6");
        private static readonly Guid Authenticate = Guid.Parse("73a52a46-66a8-4ef8-82aa-a166486eba12");

        /// <summary>
        /// Configuration service ID. It is also the fixed service used by WaitForResponse and
        /// JalrotraConfigWriteWithoutResponse.
        /// </summary>
        public static readonly Guid JalrotraConfigServiceId = Guid.Parse("24f71738-1921-45f1-9a58-ff1fd1c6983c");
        public static readonly Guid StartNewNetwork = Guid.Parse("2c1a1531-e8df-4d85-a63f-7a5b861e2a2f");
        public static readonly Guid OtaActionCharacteristicId = Guid.Parse("647fdfce-af66-4953-9459-a52b6827fcc0");
        public static readonly Guid OtaRawDataCharacteristicId = Guid.Parse("adcab4d9-13f0-4048-917f-8089184cfdb6");
        private static readonly Guid OTADeviceAckCharacteristicId = Guid.Parse("1d8db4c1-7d07-4a00-9eb0-59d1cf738036");
        private static readonly Guid EnterPbGattMode = Guid.Parse("c405c718-c4a0-45d3-8e9a-1f71373c74e3");
        public static readonly Guid RestoreManufacturing = Guid.Parse("0f4a4580-baea-4937-bbcf-c303feaeb924");
        public static readonly Guid ConfigurationDevicePassCode = Guid.Parse("105bec7c-557e-4255-b758-6c619a02e8de");

        private static readonly Guid ControlDevicePassCode = Guid.Parse("e0741e3d-b8c6-4f1e-954c-2e6b19d3df73");
        private static readonly Guid ReadFirmwareNumber = Guid.Parse("008b7e38-7309-40a6-b6f7-5129e8275867");
        public static readonly Guid Curtsy = Guid.Parse("627098f2-6bf3-4651-b3bb-0457b2556212");

        private readonly Guid TestCommandTx = Guid.Parse("d19695c5-15b6-43d1-9754-bef861213555");
        private readonly Guid TestCommandRx = Guid.Parse("8f1cdfa7-0b92-4db0-b0ef-5053e0d55716");
        #endregion

        #region --Constructors--
        /// <summary>
        /// Service table handed to JotConnect by Connect; each characteristic is declared with the
        /// properties listed here.
        /// </summary>
        public static readonly List<BleServiceDefinition> Services = new List<BleServiceDefinition>
        {
            new BleServiceDefinition
            (
                JalrotraConfigServiceId,

                new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(StartNewNetwork, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(OtaActionCharacteristicId, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(OtaRawDataCharacteristicId, BleCharacteristicProperties.WriteWithoutResponse, false),
                    new BleCharacteristicDefinition(OTADeviceAckCharacteristicId, BleCharacteristicProperties.Indicate, false),
                    new BleCharacteristicDefinition(EnterPbGattMode, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(RestoreManufacturing, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(ConfigurationDevicePassCode, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(ControlDevicePassCode, BleCharacteristicProperties.Write | BleCharacteristicProperties.Read, false),
                    new BleCharacteristicDefinition(ReadFirmwareNumber, BleCharacteristicProperties.Read, false),
                    new BleCharacteristicDefinition(Curtsy, BleCharacteristicProperties.Write, false),
                }
            ),

            new BleServiceDefinition
            (
                KeyExchangeServiceId,

                new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(ReadPublicKey, BleCharacteristicProperties.Read, false),
                    new BleCharacteristicDefinition(WriteControlKey, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(WriteConfigurationKey, BleCharacteristicProperties.Write, false),
                    new BleCharacteristicDefinition(Authenticate, BleCharacteristicProperties.Write, false)
                }
            )
        };

        /// <summary>
        /// Latest indication parsed by OnIndicateNotify; it is set to null when an indication fails
        /// to parse.
        /// </summary>
        private WrcJalrotraConfigDeviceResponse _deviceResponse;

        public SecurityManager Security { get; private set; }

        public byte[] EcdhSharedSecret { get; set; }

        /// <summary>
        /// Notify handlers are registered before any connection, so indications on the OTA ack and
        /// public-key characteristics are routed from the start; encryption starts off.
        /// </summary>
        public WrcJalrotraConfigDeviceLink(BleDeviceBase device) : base(device)
        {
            AddNotifyHandler(OTADeviceAckCharacteristicId, OnIndicateNotify);
            AddNotifyHandler(ReadPublicKey, ReadNotify);
            Security = new SecurityManager(false);
        }
        /// <summary>
        /// Runs for each indication on the OTA ack characteristic: it decodes the data when
        /// encryption is on, then parses it into _deviceResponse. A payload that is not a 5-byte
        /// known status leaves _deviceResponse null and throws OverflowException back to the notify
        /// dispatcher.
        /// </summary>
        virtual protected void OnIndicateNotify(byte[] rawData)
        {
            if (this._useEncryption)
            {
                rawData = this.Security.Decode(rawData);
            }
            if(WrcJalrotraConfigDeviceResponse.TryParse(rawData, out _deviceResponse))
            {
                Log.Info("Received device Response: " + BitHelper.BytesToHex(rawData));
            }
            else
            {
                throw new OverflowException("Received unexpected response: " + BitHelper.BytesToHex(rawData));
            }
        }

        private void ReadNotify(byte[] rawData)
        {
            Log.Info("Received Read Notify response");
        }

        public async Task JalrotraConfigWrite(Guid serviceId, Guid characteristic, byte[] payload)
        {
            // The null-conditional access keeps this log line from throwing on a null payload.
            Log.Info($"Write {payload?.Length} bytes to {characteristic} ");
            if(this._useEncryption)
            {
                // The whole payload is encoded once before sending, so the device receives a
                // single encoded message.
                payload = this.Security.Encode(payload);
            }
            await WriteAsync(serviceId, characteristic, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// The payload is encoded as a whole, then split by the base writer into chunkSize pieces
        /// (20 bytes by default), always on the configuration service.
        /// </summary>
        public async Task JalrotraConfigWriteWithoutResponse(Guid characteristic, byte[] payload, int chunkSize = 20)
        {
            Log.Info($"Write w/o Response {BitHelper.BytesToHex(payload)} to {characteristic} ");
            if(this._useEncryption)
            {
                payload = this.Security.Encode(payload);
            }
            await WriteWithoutResponseAsync(JalrotraConfigServiceId, characteristic, payload, chunkSize: chunkSize).ConfigureAwait(false);
        }

        public async Task<byte[]> JalrotraConfigRead(Guid serviceId, Guid characteristic)
        {
            var response = await ReadAsync(serviceId, characteristic).ConfigureAwait(false);
            if(this._useEncryption)
            {
                // Decoding happens per read, so each read must return a complete encoded unit.
                response = this.Security.Decode(response);
            }
            return response;
        }

        /// <summary>
        /// Waits up to millisecondsDelay for an OTA ack indication and returns the response parsed
        /// by OnIndicateNotify. On timeout it logs and returns null, so callers must check for
        /// null.
        /// </summary>
        public async Task<WrcJalrotraConfigDeviceResponse> WaitForResponse(int millisecondsDelay = 1000)
        {
            try
            {
                await WaitForNotify(JalrotraConfigServiceId, OTADeviceAckCharacteristicId, millisecondsDelay).ConfigureAwait(false);
                return _deviceResponse;
            }
            catch(TimeoutException)
            {
                Log.Info("Notify timed out");
            }
            return null;
        }

        #region --Scan/Connect--

        public async Task Connect(int connectionAttempts = 1)
        {
            // Already connected, so no attempt is made.
            if (IsCommunicating)
            {
                return;
            }
            // With connectionAttempts at zero or below, the loop body never runs, nothing connects
            // and no exception is thrown. With 3 attempts, failures on attempts 1 and 2 are
            // retried and a failure on attempt 3 is rethrown.
            for (int i = 0; i < connectionAttempts; i++)
            {
                if (i > 0)
                {
                    Log.Info($"Retrying connection (Attempt {i + 1}/{connectionAttempts})");
                }
                try
                {
                    await JotConnect(Services, JotConnectionTimeout).ConfigureAwait(false);
                }
                catch (BleConnectionFailureException ex)
                {
                    if (i == (connectionAttempts - 1))
                    {
                        throw ex;
                    }
                    else
                    {
                        continue;
                    }
                }
                // Reached only after a successful JotConnect, ending the retry loop.
                break;
            }
        }

        public override async Task Disconnect()
        {
            await base.Disconnect().ConfigureAwait(false);
        }
        #endregion
        #endregion

        /// <summary>
        /// Returns true when both the key handshake and the encoded authentication write succeed.
        /// Any exception, including cancellation through token, is logged and turned into false.
        /// </summary>
        public async Task<bool> PerformHandshake(byte[] configurationPasscode, CancellationToken token)
        {
            try
            {
                await this.Security.PerformHandshakeWithKek(this, configurationPasscode, token).ConfigureAwait(false);
                // Enable encryption for all subsequent data
                this._useEncryption = true;
                // Written after the flag is set, so the passcode travels encoded. If this write
                // fails, _useEncryption stays true until ResetHandshake restores plain mode.
                await JalrotraConfigWrite(KeyExchangeServiceId, Authenticate, configurationPasscode).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Wrc Jalrotra Config Authentication failed: {ex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the local public key, then reads the device's key in chunks until 64 bytes are
        /// collected and returns them.
        /// </summary>
        public async Task<byte[]> ExchangeEcdhKeys(byte[] encryptedPublicKey, CancellationToken token)
        {
            var encryptedKey = new byte[64];
            int receiveCount = 0;

            await JalrotraConfigWrite(KeyExchangeServiceId, WriteConfigurationKey, encryptedPublicKey).ConfigureAwait(false);
            // Loops until at least 64 bytes have arrived, and a chunk that would run past the
            // 64-byte buffer makes CopyTo throw ArgumentException. With 20-byte chunks the count
            // goes 20, 40, 60, then the fourth copy fails; with 32-byte chunks two reads fill the
            // buffer exactly.
            while (receiveCount < encryptedKey.Length)
            {
                // While encryption is on, each chunk is decrypted separately by JalrotraConfigRead.
                var receiveConfigurationKey = await JalrotraConfigRead(KeyExchangeServiceId, ReadPublicKey).ConfigureAwait(false);

                receiveConfigurationKey.CopyTo(encryptedKey, receiveCount);
                receiveCount += receiveConfigurationKey.Length;

                // Cancellation is checked only after each read, so at least one read always
                // happens and a pending read is not interrupted.
                if (token.IsCancellationRequested)
                {
                    var invalidKeyString = receiveConfigurationKey != null ? BitHelper.BytesToHex(receiveConfigurationKey) : "";
                    Log.Info($"ECDH Key exchange cancelled. Length of key received: {receiveCount}. Key Data: {invalidKeyString}");
                    token.ThrowIfCancellationRequested();
                }
            }
            return encryptedKey;
        }

        /// <summary>
        /// Clears security state and turns encoding off, so later traffic is sent and read
        /// unencoded until PerformHandshake runs again.
        /// </summary>
        public void ResetHandshake()
        {
            Security.Reset();
            _useEncryption = false;
        }
    }
}
