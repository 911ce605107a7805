/*
 * Cryptographic building blocks for mesh security on top of BouncyCastle: AES-128 CMAC, raw ECB
 * blocks, and CCM with a chosen tag size. It adds the s1 and k1–k4 key derivation functions of
 * Bluetooth Mesh, plus random bytes, XOR and 24-bit sequence numbers. The derivation functions are
 * compositions of Aes128Cmac, so their outputs come from 16-byte CMAC values. Keys are checked
 * against a 16-byte length before use.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalviRen.WRC.Core.Helpers
{
    public static class SecurityProtocolHelper
    {
        /// <summary>
        /// Largest 24-bit value, 2^24 - 1.
        /// </summary>
        public const int MaxSequence = 16_777_215;

        /// <summary>
        /// Holds a byte count: 16 bytes are 128 bits.
        /// </summary>
        private const int BitLength128 = 16;

        //
        // Cryptographic methods
        public static byte[] Aes128Cmac(byte[] key, byte[] data)
        {
            ValidationHelper.ValidateForOutOfRange(key, nameof(key), BitLength128);
            ValidationHelper.ValidateForNull(data, nameof(data));

            var keyParam = new KeyParameter(key);

            var cmac = new CMac(new AesEngine());
            cmac.Init(keyParam);
            cmac.BlockUpdate(data, 0, data.Length);
            var returnValue = new byte[BitLength128];
            // The CMAC output is always one full 16-byte block, whatever the data length.
            cmac.DoFinal(returnValue, 0);
            return returnValue;
        }

        public static byte[] Aes128EcbEncrypt(byte[] key, byte[] data)
        {
            ValidationHelper.ValidateForOutOfRange(key, nameof(key), BitLength128);
            ValidationHelper.ValidateForNull(data, nameof(data));

            var keyParam = new KeyParameter(key);

            // With NoPadding, data must be a multiple of 16 bytes or DoFinal throws; the output
            // has the same length as the input.
            var cipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");

            cipher.Init(true, keyParam);

            var output = new byte[cipher.GetOutputSize(data.Length)];
            var resultLength = cipher.ProcessBytes(data, 0, data.Length, output, 0);
            cipher.DoFinal(output, resultLength);

            return output;
        }

        public static byte[] Aes128EcbDecrypt(byte[] key, byte[] data)
        {
            ValidationHelper.ValidateForOutOfRange(key, nameof(key), BitLength128);
            ValidationHelper.ValidateForNull(data, nameof(data));

            var keyParam = new KeyParameter(key);

            var cipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            cipher.Init(false, keyParam);

            var output = new byte[cipher.GetOutputSize(data.Length)];
            var resultLength = cipher.ProcessBytes(data, 0, data.Length, output, 0);
            cipher.DoFinal(output, resultLength);

            return output;
        }

        public static byte[] Aes128CcmEncrypt(byte[] key, byte[] iv, byte[] data, MacSize macSize)
        {
            ValidationHelper.ValidateForOutOfRange(key, nameof(key), BitLength128);
            ValidationHelper.ValidateForNull(iv, nameof(iv));
            ValidationHelper.ValidateForNull(data, nameof(data));

            var aesParam = new AeadParameters(new KeyParameter(key), (int)macSize, iv, Array.Empty<byte>());
            // AAD (Additional Associated Data) - not used, so left set with empty byte array
            
            var ccm = new CcmBlockCipher(new AesEngine());
            ccm.Init(true, aesParam);

            // On encryption the output is the ciphertext followed by the tag, so it is macSize / 8
            // bytes longer than data: 10 bytes with FourBytes give 14.
            var output = new byte[ccm.GetOutputSize(data.Length)];
            var processResultSize = ccm.ProcessBytes(data, 0, data.Length, output, 0);
            ccm.DoFinal(output, processResultSize);

            return output;
        }

        public static byte[] Aes128CcmDecrypt(byte[] key, byte[] iv, byte[] data, MacSize macSize)
        {
            ValidationHelper.ValidateForOutOfRange(key, nameof(key), BitLength128);
            ValidationHelper.ValidateForNull(iv, nameof(iv));
            ValidationHelper.ValidateForNull(data, nameof(data));

            var aesParam = new AeadParameters(new KeyParameter(key), (int)macSize, iv, Array.Empty<byte>());
            // AAD (Additional Associated Data) - not used, so left set with empty byte array

            var ccm = new CcmBlockCipher(new AesEngine());
            ccm.Init(false, aesParam);

            var output = new byte[ccm.GetOutputSize(data.Length)];
            var processResultSize = ccm.ProcessBytes(data, 0, data.Length, output, 0);
            // DoFinal checks the tag and throws InvalidCipherTextException on a mismatch; the
            // returned plaintext excludes the tag bytes.
            ccm.DoFinal(output, processResultSize);

            return output;
        }

        /// <summary>
        /// Values are tag lengths in bits, as AeadParameters expects; the byte-named members alias
        /// the same values.
        /// </summary>
        public enum MacSize
        {
            ThirtyTwoBits = 32,
            SixtyFourBits = 64,
            FourBytes = ThirtyTwoBits,
            EightBytes = SixtyFourBits
        }

        //
        // Mesh methods
        public static byte[] Mesh_S1(byte[] data)
        {
            return Aes128Cmac(new byte[BitLength128], data);
        }

        public static byte[] Mesh_K1(byte[] ikm, byte[] salt, byte[] info)
        {
            ValidationHelper.ValidateForNull(ikm, nameof(ikm));
            ValidationHelper.ValidateForNull(info, nameof(info));
            ValidationHelper.ValidateForOutOfRange(salt, nameof(salt), SecurityProtocolHelper.BitLength128);

            var saltBytes = new byte[SecurityProtocolHelper.BitLength128];
            // Bytes past salt.Length stay zero in the 16-byte buffer.
            Buffer.BlockCopy(salt, 0, saltBytes, 0, salt.Length);

            // k1: a CMAC of ikm keyed by the salt gives an intermediate key, which then keys a
            // CMAC over info.
            return SecurityProtocolHelper.Aes128Cmac(SecurityProtocolHelper.Aes128Cmac(saltBytes, ikm), info);
        }

        public static (byte[] encryptionKey, byte[] privacyKey, int nid) Mesh_K2(byte[] networkKey, byte[] key)
        {
            ValidationHelper.ValidateForOutOfRange(networkKey, nameof(networkKey), SecurityProtocolHelper.BitLength128);
            ValidationHelper.ValidateForNull(key, nameof(key));

            var saltK2Bytes = SecurityProtocolHelper.Mesh_S1(Encoding.UTF8.GetBytes("smk2"));
            // T keys all three rounds below. Each round appends the previous output, the key
            // material and a counter byte 1, 2 or 3; round one has no previous output.
            var t = SecurityProtocolHelper.Aes128Cmac(saltK2Bytes, networkKey);

            var itemList = key.ToList();
            itemList.Add(1);
            var t1 = SecurityProtocolHelper.Aes128Cmac(t, itemList.ToArray());

            itemList.Clear();
            itemList.AddRange(t1);
            itemList.AddRange(key);
            itemList.Add(2);
            var t2 = SecurityProtocolHelper.Aes128Cmac(t, itemList.ToArray());

            itemList.Clear();
            itemList.AddRange(t2);
            itemList.AddRange(key);
            itemList.Add(3);
            var t3 = SecurityProtocolHelper.Aes128Cmac(t, itemList.ToArray());

            // NID is the low seven bits of T1's last byte: 0xC5 gives 0x45.
            var nid = t1.Last() & 0x7F;

            return (t2, t3, nid);
        }

        public static byte[] Mesh_K3(byte[] networkKey)
        {
            ValidationHelper.ValidateForOutOfRange(networkKey, nameof(networkKey), SecurityProtocolHelper.BitLength128);

            var networkId = new byte[8];

            var itemList = new List<byte>(Encoding.UTF8.GetBytes("id64"));
            itemList.Add(1);
            var t1 = SecurityProtocolHelper.Aes128Cmac(SecurityProtocolHelper.Mesh_S1(Encoding.UTF8.GetBytes("smk3")), networkKey);
            var t = SecurityProtocolHelper.Aes128Cmac(t1, itemList.ToArray());

            // The network ID is the last eight bytes of the 16-byte CMAC.
            Buffer.BlockCopy(t, 8, networkId, 0, networkId.Length);

            return networkId;
        }

        public static byte Mesh_K4(byte[] applicationKey)
        {
            ValidationHelper.ValidateForOutOfRange(applicationKey, nameof(applicationKey), SecurityProtocolHelper.BitLength128);

            var itemList = new List<byte>(Encoding.UTF8.GetBytes("id6"));
            itemList.Add(1);
            var t0 = SecurityProtocolHelper.Mesh_S1(Encoding.UTF8.GetBytes("smk4"));
            var t1 = SecurityProtocolHelper.Aes128Cmac(t0, applicationKey);
            var t = SecurityProtocolHelper.Aes128Cmac(t1, itemList.ToArray());

            // AID is the low six bits of the last byte: 0xFF gives 0x3F.
            var aid = t.Last() & 0b00_111111;

            return (byte)aid;
        }

        //
        // Random method
        public static byte[] GenerateSecureRandom(int length)
        {
            // A length of 0 returns an empty array; a negative length throws when the array is
            // created.
            var bytes = new byte[length];
            new SecureRandom().NextBytes(bytes);
            return bytes;
        }

        public static byte[] XorArrays(byte[] array1, byte[] array2)
        {
            var list = new List<byte>();
            // Zip stops at the shorter array, so the result has the shorter length: 0F F0 AA XOR
            // FF FF gives F0 0F.
            foreach (var (datum1, datum2) in array1.Zip(array2, (datum1, datum2) => (datum1, datum2)))
                list.Add((byte) (datum1 ^ datum2));
            return list.ToArray();
        }

        /// <summary>
        /// Wraps modulo MaxSequence, so 16,777,214 + 1 gives 0.
        /// </summary>
        public static int IncrementSequence(int currentSequence, int incrementBy = 1) => (currentSequence + incrementBy) % MaxSequence;

        /// <summary>
        /// On little-endian platforms, this takes the low three bytes of the little-endian encoding
        /// and reverses them into big-endian order: 0x010203 gives 01 02 03.
        /// </summary>
        public static byte[] GetSequenceBytes(int sequenceNumber) => BitConverter.GetBytes(sequenceNumber).Take(3).Reverse().ToArray();
    }
}
