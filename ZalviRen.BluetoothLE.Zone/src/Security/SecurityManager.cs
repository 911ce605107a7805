using ZalviRen.Utils.Logging;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.BluetoothLE.Zone.Security
{
    /// <summary>
    /// Object that deals with destructuring data into secured and unsecured packets.
    /// </summary>
    public class SecurityManager
    {
        /// <summary>
        /// size class member.
        /// </summary>
        public const int publicKeySize = 64;

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<SecurityManager>();

        /// <summary>
        /// Gets the encoding crypto stream.
        /// </summary>
        /// <value>
        /// The encoding crypto stream.
        /// </value>
        public Aes128CtrEngine EncodeStream { get; private set; }

        /// <summary>
        /// Gets the decodeing crypto stream.
        /// </summary>
        /// <value>
        /// The decoding crypto stream.
        /// </value>
        public Aes128CtrEngine DecodeStream { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [handshake made].
        /// </summary>
        /// <value>
        /// <c>true</c> if [handshake made]; otherwise, <c>false</c>.
        /// </value>
        public bool HandshakeMade { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [run encryption].
        /// </summary>
        /// <value>
        /// <c>true</c> if [run encryption]; otherwise, <c>false</c>.
        /// </value>
        public bool RunEncryption
        {
            // Encryption applies only after Init has run. Reset turns it off by clearing
            // HandshakeMade, while the requested flag keeps its value.
            get { return HandshakeMade && _runEncryption; }

            set { _runEncryption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the security manager should log debug info.
        /// </summary>
        /// <value>
        /// <c>true</c> if [verbose mode]; otherwise, <c>false</c>.
        /// </value>
        public bool VerboseMode { get; set; }

        /// <summary>
        /// True by default, so Encode and Decode start transforming data as soon as Init completes.
        /// </summary>
        private bool _runEncryption = true;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="verbose">Boolean indicating if debug logging should be active.</param>
        public SecurityManager(bool verbose = false)
        {
            VerboseMode = verbose;
        }

        /// <summary>
        /// Performs the handshake with KEK.
        /// </summary>
        /// <param name="link">The link.</param>
        /// <param name="passcode">The passcode.</param>
        /// <param name="token">The cancellation token</param>
        /// <returns>an awaitable task</returns>
        /// <exception cref="BluetoothNotConnectedException">Could not perform handshake without connection</exception>
        public async Task PerformHandshakeWithKek<T>(T link, byte[] passcode, CancellationToken token)
            where T : ISecureBleLink
        {
            // Yields first, so the key generation below runs after the caller has the task. The
            // connection is checked after this delay.
            await Task.Delay(1);

            if (link == null || !link.HasConnection)
            {
                throw new BluetoothNotConnectedException("Could not perform handshake without connection");
            }

            byte[] publicKey;
            var agreement = SecurityHelper.CreateEcdhInstance(out publicKey);

            // SHA-256 gives 32 bytes, so this cipher is keyed with AES-256, not the AES-128 used
            // for the session streams.
            var KEK = Sha256Hash(passcode);

            var cipher = Org.BouncyCastle.Security.CipherUtilities.GetCipher("AES/ECB/NoPadding");
            cipher.Init(true, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(KEK));

            // 64 bytes is exactly four 16-byte blocks, so no padding is needed. ECB encrypts each
            // block on its own.
            var encryptedPublicKey = cipher.ProcessBytes(publicKey);

            var encryptedkeyData = await link.ExchangeEcdhKeys(encryptedPublicKey, token).ConfigureAwait(false);

            // The same cipher object is reset to decrypt with the same key.
            cipher.Init(false, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(KEK));
            var nonEncryptedKey = cipher.ProcessBytes(encryptedkeyData);

            // Throws ArgumentException unless the decrypted key is exactly 64 bytes. Unlike
            // PerformHandshake, that exception is not wrapped.
            var sharedSecret = SecurityHelper.DeriveSharedSecret(nonEncryptedKey, agreement);

            if (VerboseMode)
            {
                Log.Info("ECDH Exchange:");
                Log.Info($@"  App DE-crypted Public Key: {BitHelper.BytesToHex(publicKey)}");
                Log.Info($@"  App EN-crypted Public Key: {BitHelper.BytesToHex(encryptedPublicKey)}");
                Log.Info($@"  hashed passcode: {KEK.Length} bytes");
                Log.Info($@"  device EN-crypted key: {BitHelper.BytesToHex(encryptedkeyData)}");
                Log.Info($@"  device DE-crypted key: {BitHelper.BytesToHex(nonEncryptedKey)}");
                Log.Info($@"  Shared Secret:  {sharedSecret.Length} bytes");
            }

            // This path ignores _runEncryption and does not set link.EcdhSharedSecret.
            Init(sharedSecret);
        }


        /// <summary>
        /// Performs the handshake.
        /// </summary>
        /// <param name="link">The link.</param>
        /// <param name="token">The cancellation token</param>
        /// <returns>an awaitable task</returns>
        /// <exception cref="ZalviRen.Foundation.BluetoothLE.BluetoothNotConnectedException">
        /// Could not perform handshake without connection
        /// </exception>
        /// <exception cref="BluetoothNotConnectedException">Could not perform handshake without connection</exception>
        public async Task PerformHandshake<T>(T link, CancellationToken token)
            where T : ISecureBleLink
        {
            if (link == null || !link.HasConnection)
            {
                throw new BluetoothNotConnectedException("Could not perform handshake without connection");
            }

            // With encryption switched off, only the connection check runs. No keys are exchanged
            // and HandshakeMade keeps its previous value.
            if (!_runEncryption) { return; }
            try
            {
                // This array is replaced by the out parameter.
                var publicKey = new byte[publicKeySize];
                // create a key generator for the ECDH encryption
                var agreement=SecurityHelper.CreateEcdhInstance(out publicKey);
                // Retrieve shared secret from device
                var keyData = await link.ExchangeEcdhKeys(publicKey, token).ConfigureAwait(false);

                var sharedSecret = SecurityHelper.DeriveSharedSecret(keyData, agreement);

                if (VerboseMode)
                {
                    Log.Info("ECDH Exchange:");
                    Log.Info($@"  App Public Key: {BitHelper.BytesToHex(publicKey)}");
                    Log.Info($@"  Dev Public Key: {BitHelper.BytesToHex(keyData)}");
                    Log.Info($@"  Shared Secret:  {sharedSecret.Length} bytes");
                }

                // A field has been exposed to get the ECDH key on demand.
                link.EcdhSharedSecret = sharedSecret;

                // Init sending and receiving security streams for securing data exchange.
                Init(sharedSecret);
            }
            catch (ArgumentException e)
            {
                // Only ArgumentException is wrapped, and only its message is carried over. Other
                // exception types pass through unchanged.
                Log.Error(e.ToString());
                throw new BluetoothNotConnectedException($"Failed ECDH Exchange: {e.Message}");
            }
        }

        /// <summary>
        /// Generates the encode and decode Aes 128 core crypto engines.
        /// </summary>
        /// <param name="sharedSecret">The shared secret.</param>
        public void Init(byte[] sharedSecret)
        {
            // The 32-byte hash is split: bytes 0 to 15 are the key, 16 to 23 start the decode IV
            // and 24 to 31 start the encode IV.
            var baseKeyWithIvs = Sha256Hash(sharedSecret);

            // private key is base key
            var secretKey = new byte[16];
            Array.Copy(baseKeyWithIvs, 0, secretKey, 0, 16);

            // the IVs take 8 bytes each from the upper half of the hash, followed by zeros.

            var decodeIv = new byte[16];
            // The low 8 bytes of each IV start at 0 and act as the counter. Separate IV halves
            // give the two directions different keystreams under the same key.
            Array.Copy(baseKeyWithIvs, 16, decodeIv, 0, 8);

            var encodeIv = new byte[16];
            Array.Copy(baseKeyWithIvs, 24, encodeIv, 0, 8);

            // New engines start from fresh counters. Calling Init again drops any keystream
            // position reached so far.
            EncodeStream = new Aes128CtrEngine(secretKey, encodeIv);
            DecodeStream = new Aes128CtrEngine(secretKey, decodeIv);

            if (VerboseMode)
            {
                Log.Info($@"  decodeIv: {BitHelper.BytesToHex(decodeIv)}");
                Log.Info($@"  encodeIv: {BitHelper.BytesToHex(encodeIv)}");
                Log.Info($@"  secretKey:  {secretKey.Length} bytes");
            }

            // Set last, so RunEncryption becomes true only once both streams exist.
            HandshakeMade = true;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            EncodeStream = null;
            DecodeStream = null;
            // After Reset, Encode and Decode return packets unchanged until Init runs again.
            HandshakeMade = false;
        }

        /// <summary>
        /// Sha256s the specified shared secret.
        /// </summary>
        /// <param name="sharedSecret">The shared secret.</param>
        /// <returns>sha256 digest</returns>
        public byte[] Sha256Hash(byte[] sharedSecret)
        {
            var sha256 = new Sha256Digest();
            sha256.BlockUpdate(sharedSecret, 0, sharedSecret.Length);

            var baseKeyWithIvs = new byte[32];
            sha256.DoFinal(baseKeyWithIvs, 0);
            return baseKeyWithIvs;
        }

        /// <summary>
        /// Encodes the specified packet using encode crypto stream.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <returns>encoded packet</returns>
        public byte[] Encode(byte[] packet)
        {
            // When off, the same array is returned, not a copy.
            if (!RunEncryption) { return packet; }

            // Each call advances the keystream. The peer must decode packets in the same order,
            // with none dropped or repeated.
            return EncodeStream.ProcessBytes(packet, VerboseMode);
        }

        /// <summary>
        /// Decodes the specified packet using the decode crypto stream.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <returns>decoded packet</returns>
        public byte[] Decode(byte[] packet)
        {
            if (!RunEncryption) { return packet; }
            return DecodeStream.ProcessBytes(packet, VerboseMode);
        }
    }
}
