using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;

namespace ZalviRen.BluetoothLE.Zone.Security
{
    /// <summary>
    /// Security helper class
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// The redbox der wrapper
        /// </summary>
#pragma warning disable S103 // Lines should not be too long
        public static byte[] RedboxDerWrapper = BitHelper.HexToBytes("3082014B3082010306072A8648CE3D02013081F7020101302C06072A8648CE3D0101022100FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF305B0420FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC04205AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B031500C49D360886E704936A6678E1139D26B7819F7E900441046B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C2964FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5022100FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC6325510201010342000400000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000");
#pragma warning restore S103 // Lines should not be too long

        /// <summary>
        /// Creates an instance that can be used to perform Elliptic Curve Diffie-Hellman key agreement.
        /// </summary>
        /// <param name="publicKey">On this return, set to the local Public Key generated in hand with the ECDH instance's private key.</param>
        /// <param name="verbose">flag to indicate that the log contents should be more detailed</param>
        /// <returns>
        /// ECDH Instance
        /// </returns>
        public static ECDHBasicAgreement CreateEcdhInstance(out byte[] publicKey, bool verbose= false)
        {
            var log = LogProvider.GetLogger(nameof(SecurityHelper));

            // Always 64 bytes. For P-256 a public point is two 32-byte coordinates.
            publicKey = new byte[64];
            // create a key generator for the ECDH encryption
            var generator = GeneratorUtilities.GetKeyPairGenerator("ECDH");
            var parameters = NistNamedCurves.GetByName("P-256");
            var domainParameters = new ECDomainParameters(parameters.Curve, parameters.G, parameters.N, parameters.H, parameters.GetSeed());

            // init the random number generator
            generator.Init(new ECKeyGenerationParameters(domainParameters, new SecureRandom()));

            generator.Init(new ECKeyGenerationParameters(domainParameters, new SecureRandom()));

            //Generate app key
            var appKeyPair = generator.GenerateKeyPair();
            var keyAlg = new ECDHBasicAgreement();
            // The private key stays inside this agreement object. The caller must keep it to pass
            // to DeriveSharedSecret with the peer's key.
            keyAlg.Init(appKeyPair.Private);

            // sanitize the key, only keep the last 64 bytes (the rest is some DER identifier header, an optional 0 sign bit, and the EC->DH conversion bit on the end)
            var sanitizedPubKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(appKeyPair.Public).GetDerEncoded();
            // Offset 271 must match the offset DeriveSharedSecret writes into RedboxDerWrapper. If
            // the encoding is shorter than 335 bytes, Array.Copy throws.
            Array.Copy(sanitizedPubKeyInfo, 271, publicKey, 0, 64);

            if (verbose)
            {
                log.Info($@"  App PubKey: {BitHelper.BytesToHex(publicKey, " ")}");
            }

            return keyAlg;
        }

        /// <summary>
        /// Derives the shared secret from a remote keypair given as a byte array using ECDHC in an ECDH instance.
        /// </summary>
        /// <param name="foreignPublicKey">The foreign public key.</param>
        /// <param name="keyAlg">ECDH key agreement object</param>
        /// <param name="verbose">flag to indicate that the log contents should be more detailed</param>
        /// <returns>
        /// A 256-bit shared-secret.
        /// </returns>
        /// <exception cref="System.ArgumentException">Expected 64 byte public key</exception>
        public static byte[] DeriveSharedSecret(byte[] foreignPublicKey, ECDHBasicAgreement keyAlg, bool verbose = false)
        {
            var log = LogProvider.GetLogger(nameof(SecurityHelper));

            if (foreignPublicKey.Length != 64)
            {
                throw new ArgumentException("Expected 64 byte public key");
            }

            if (verbose)
            {
                log.Info($@"  Device PubKey: {BitHelper.BytesToHex(foreignPublicKey, " ")}");
            }

            // place the foreign key into a copy of the Redbox DER wrapper
            var buffer = new byte[RedboxDerWrapper.Length];
            // A copy keeps the shared static wrapper unchanged. It also stops concurrent calls
            // from writing into each other's buffer.
            Array.Copy(RedboxDerWrapper, buffer, RedboxDerWrapper.Length);

            // The peer's 64 bytes go at offset 271, the same place CreateEcdhInstance reads the
            // local key from.
            Array.Copy(foreignPublicKey, 0, buffer, 271, 64);

            // parse the DER wrapped public key
            var pubKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(buffer);

            //Form shared secret from Device's and App's keys
            var shared = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(keyAlg.GetFieldSize(), keyAlg.CalculateAgreement(pubKey));
            // The secret is padded to the field size, 32 bytes for P-256. Leading zero bytes of
            // the agreement value are therefore kept.
            return shared;
        }

        /// <summary>
        /// Legacy support for Bridge Project typical key exchange.
        /// Derives the Public Key and Shared Secret from a remote keypair given as a byte array.
        /// </summary>
        /// <param name="foreignPublicKey">The foreign public key.</param>
        /// <returns>
        /// Tuple where item 1 is the Public Key and item 2 is the SharedSecret
        /// </returns>
        /// <exception cref="System.ArgumentException">Expected 64 byte public key</exception>
        public static Tuple<byte[], byte[]> DerivePubKeyAndSharedSecret(byte[] foreignPublicKey)
        {
            // The out parameter replaces this array. Each call creates a new local key pair.
            byte[] LocalPubKey = new byte[64];
            //Create Ecdh Instance
            var keyAlg = CreateEcdhInstance(out LocalPubKey);
            //Drive Shared Secret
            var shared = DeriveSharedSecret(foreignPublicKey, keyAlg);


            // Item1 is the new local public key and Item2 is the shared secret derived with it.
            return new Tuple<byte[], byte[]>(LocalPubKey, shared);
        }
    }
}
