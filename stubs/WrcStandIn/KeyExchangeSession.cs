// Stand-in for a WRC (Bluetooth mesh) device: the device side of the passcode-wrapped ECDH key
// exchange that 004's SecurityManager.PerformHandshakeWithKek runs. Not the device's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ZalviRen.BluetoothLE.Zone.Security;

namespace WrcStandIn
{
    /// <summary>
    /// One connection's key exchange and encryption. The phone writes its public key wrapped
    /// (AES-ECB) with the SHA-256 hash of a passcode; the device unwraps it with the hash of its own
    /// passcode, answers its public key wrapped the same way, and both sides derive the session
    /// streams from the ECDH shared secret (SecurityManager.Init). A key wrapped with another
    /// passcode does not unwrap to a curve point, so no session comes of it, and the phone cannot
    /// unwrap the device's key either: a wrong passcode is refused by the exchange itself.
    /// </summary>
    public class KeyExchangeSession
    {
        private readonly List<byte> _wrappedPhoneKey = new List<byte>();

        /// <summary>
        /// The device's copy of the session streams: the phone encodes with its encode stream, so
        /// the device reads the phone's bytes through Encode and answers through Decode.
        /// </summary>
        private SecurityManager _streams;

        /// <summary>
        /// Gets the passcode the device unwrapped the phone's key with.
        /// </summary>
        public byte[] Passcode { get; private set; }

        /// <summary>
        /// Gets whether the key came on the control key characteristic (control access only).
        /// </summary>
        public bool IsControl { get; private set; }

        /// <summary>
        /// Gets the device's public key wrapped with the passcode, which the phone reads.
        /// </summary>
        public byte[] WrappedDeviceKey { get; private set; }

        public bool HasKeys => _streams != null;

        /// <summary>
        /// Gets whether the phone has begun the key exchange (a mesh proxy client does not).
        /// </summary>
        public bool KeyExchangeStarted => Passcode != null || _wrappedPhoneKey.Count > 0;

        /// <summary>
        /// Gets whether the phone proved the passcode over the encrypted session.
        /// </summary>
        public bool Authenticated { get; private set; }

        /// <summary>
        /// Gets or sets the phone's node, once it generated its configuration or control device.
        /// </summary>
        public WrcNode Node { get; set; }

        /// <summary>
        /// Takes a chunk of the phone's wrapped public key; once all 64 bytes are in, unwraps it with
        /// the passcode and answers with the device's own key. True when that completed the key.
        /// </summary>
        public bool TakeKeyChunk(byte[] chunk, byte[] passcode, bool isControl)
        {
            _wrappedPhoneKey.AddRange(chunk);
            if (_wrappedPhoneKey.Count < SecurityManager.publicKeySize)
            {
                return false;
            }

            Passcode = passcode.ToArray();
            IsControl = isControl;
            Authenticated = false;
            var kek = new SecurityManager().Sha256Hash(passcode);
            var phoneKey = Wrap(false, kek, _wrappedPhoneKey.Take(SecurityManager.publicKeySize).ToArray());
            _wrappedPhoneKey.Clear();

            var agreement = SecurityHelper.CreateEcdhInstance(out var deviceKey);
            WrappedDeviceKey = Wrap(true, kek, deviceKey);
            try
            {
                var streams = new SecurityManager();
                streams.Init(SecurityHelper.DeriveSharedSecret(phoneKey, agreement));
                _streams = streams;
            }
            catch (Exception)
            {
                // Not a point of the curve: the key was wrapped with another passcode.
                _streams = null;
            }
            return true;
        }

        /// <summary>
        /// Checks the passcode the phone authenticates with against the one that unwrapped its key.
        /// </summary>
        public bool Authenticate(byte[] passcode)
        {
            Authenticated = HasKeys && passcode.SequenceEqual(Passcode);
            return Authenticated;
        }

        public byte[] FromPhone(byte[] data)
        {
            return _streams.Encode(data);
        }

        public byte[] ToPhone(byte[] data)
        {
            return _streams.Decode(data);
        }

        /// <summary>
        /// AES-ECB with the 32-byte passcode hash as key, the wrap SecurityManager puts on the
        /// phone's key (011's AES helpers take 16-byte keys only).
        /// </summary>
        private static byte[] Wrap(bool encrypt, byte[] kek, byte[] data)
        {
            var cipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            cipher.Init(encrypt, new KeyParameter(kek));
            return cipher.DoFinal(data);
        }
    }
}
