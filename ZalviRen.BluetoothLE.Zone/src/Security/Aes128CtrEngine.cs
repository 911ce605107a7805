using System;
using System.Collections.Generic;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ZalviRen.BluetoothLE.Zone.Security
{
    /// <summary>
    /// Implements an AES 128 engine in ctr encoding mode.
    /// </summary>
    public class Aes128CtrEngine
    {

        private static readonly ILog Log = LogProvider.For<Aes128CtrEngine>();

        /// <summary>
        /// Initialised for encryption only. In counter mode both directions run the block cipher
        /// forward over the counter and XOR the result with the data.
        /// </summary>
        private IBufferedCipher Cipher;

        /// <summary>
        /// Gets the iv for the crypto stream. This value will change.
        /// </summary>
        /// <value>
        /// The iv.
        /// </value>
        public byte[] Iv { get; private set; }

        /// <summary>
        /// Gets the Ecb shared secret key.
        /// </summary>
        /// <value>
        /// The ECB key.
        /// </value>
        public byte[] EcbKey { get; private set; }

        /// <summary>
        /// Gets the key stream.
        /// </summary>
        /// <value>
        /// The key stream.
        /// </value>
        public Queue<byte> KeyStream = new Queue<byte>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Aes128CtrEngine"/> class.
        /// </summary>
        /// <param name="key">The shared secret key.</param>
        /// <param name="iv">The iv.</param>
        public Aes128CtrEngine(byte[] key, byte[] iv)
        {
            // Both checks run before the cipher is built, so a wrong size never yields a half-made
            // engine.
            if (key.Length != 16)
            {
                throw new ArgumentOutOfRangeException(nameof(key), "key must be 16 bytes");
            }

            if (iv.Length != 16)
            {
                throw new ArgumentOutOfRangeException(nameof(iv), "iv must be 16 bytes");
            }

            var cipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            cipher.Init(true, new KeyParameter(key));
            Cipher = cipher;
            // The array is stored, not copied, so IncrementCounter also changes the array the
            // caller passed in.
            Iv = iv;
            EcbKey = key;
        }

        /// <summary>
        /// Increments the counter.
        /// </summary>
        private void IncrementCounter()
        {
            // Big-endian increment over all 16 bytes. For example, ...00 FF FF becomes ...01 00
            // 00. If every byte is 0xFF, all bytes become 0 and the counter wraps to zero.
            var wrapCount = Iv.Length - 1;
            while (wrapCount >= 0 && Iv[wrapCount] == 0xFF)
            {
                Iv[wrapCount] = 0;
                wrapCount -= 1;
            }

            if (wrapCount < 0) { return; }

            Iv[wrapCount] += 0x01;
        }

        /// <summary>
        /// generate a key-stream, and add to the end of the pipe.
        /// </summary>
        private void QueueNewKeyBlock()
        {
            // Compute the crypto
            var ciphertext = Cipher.ProcessBytes(Iv);
            // The counter moves on after encrypting, so the first key block comes from the IV
            // exactly as given.
            IncrementCounter();
            foreach (var cipherByte in ciphertext)
            {
                KeyStream.Enqueue(cipherByte);
            }
        }

        /// <summary>
        /// Gets the next bytes of the crypto stream.
        /// </summary>
        /// <param name="byteCount">The byte count.</param>
        /// <returns>the next bytes.</returns>
        private byte[] NextBytes(int byteCount)
        {
            var keyStreamBulkData = new byte[byteCount];
            for (var i = 0; i < byteCount; ++i)
            {
                // Leftover key bytes carry over between calls. A call with 5 bytes and then one
                // with 11 share a single 16-byte block. Both ends must therefore process the same
                // bytes in the same order.
                if (KeyStream.Count == 0)
                {
                    QueueNewKeyBlock();
                }

                keyStreamBulkData[i] = KeyStream.Dequeue();
            }

            return keyStreamBulkData;
        }

        /// <summary>
        /// Processes the bytes.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="verbose">if set to <c>true</c> [verbose].</param>
        /// <returns>processed bytes</returns>
        public byte[] ProcessBytes(byte[] bytes, bool verbose = false)
        {
            if (verbose)
            {
                PrettyPrint();
                Log.Debug("Encoding block:");
                Log.Debug($"    Plaintext:  {BitHelper.BytesToHex(bytes)}");
            }

            var keyStreamBulkData = NextBytes(bytes.Length);

            if (verbose)
            {
                Log.Debug($"    Keystream:  {BitHelper.BytesToHex(keyStreamBulkData)}");
            }

            var result = new byte[bytes.Length];
            for (var i = 0; i < bytes.Length; ++i)
            {
                // XOR makes this call its own inverse for an engine with the same key and counter
                // position.
                result[i] = (byte)(bytes[i] ^ keyStreamBulkData[i]);
            }

            if (verbose)
            {
                Log.Debug($"    Ciphertext: {BitHelper.BytesToHex(result)}");
            }

            return result;
        }

        /// <summary>
        /// Prints this instance to the log.
        /// </summary>
        public void PrettyPrint()
        {
            Log.Info("AES 128 CTR Engine:");
            Log.Info($"    Key: {EcbKey.Length} bytes");
            // Only the key length is logged, never the key bytes.
            Log.Info($"    IV:  {BitHelper.BytesToHex(Iv)}");
        }
    }
}
