// Stand-in for a WRC (Bluetooth mesh) device: the device side of mesh provisioning over PB-GATT,
// as 004's BleMeshProvisioningLink and BleMeshProvisioningClient run it. Not the device's code.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Helpers;
using static ZalviRen.WRC.Core.ImmutableProvisioningPdu;
using FailedType = ZalviRen.WRC.Core.ProvisioningFailedException.ProvisioningFailedType;

namespace WrcStandIn
{
    /// <summary>
    /// The mesh provisioning service of an unprovisioned device: invite (answered with the
    /// capabilities: one element, the FIPS P-256 algorithm, no OOB), start, public keys (ECDH),
    /// confirmations and randoms (checked against each other, without OOB), and the provisioning
    /// data, decrypted with the session key: the device then joins the network with the given
    /// key, IV index and address and the device key both sides derive.
    /// </summary>
    public class MeshProvisioningService
    {
        private static readonly ILog Log = LogProvider.For<MeshProvisioningService>();

        private const byte ProvisioningPduHeader = (byte)SegmentationAlgorithm.PayloadType.ProvisioningPdu;
        private const int RandomSize = 16;

        private readonly WrcStandInDevice _device;
        private readonly List<byte> _segments = new List<byte>();

        /// <summary>
        /// The provisioning run: what the confirmation covers (invite, capabilities, start and both
        /// public keys), the ECDH secret, the confirmation salt and key, the device's random and
        /// the phone's confirmation and random.
        /// </summary>
        private List<byte> _confirmationInputs;
        private byte[] _secret;
        private byte[] _confirmationSalt;
        private byte[] _confirmationKey;
        private byte[] _deviceRandom;
        private byte[] _phoneConfirmation;
        private byte[] _phoneRandom;

        public MeshProvisioningService(WrcStandInDevice device)
        {
            _device = device;
            device.OnWrite(BleMeshProvisioningLink.RequestCharacteristicId, WrcStandInDevice.Access.Open, OnSegment);
        }

        private WrcDeviceState State => _device.State;

        /// <summary>
        /// Reassembles a provisioning PDU from its segments (the header's top two bits: single,
        /// start, continue, finish).
        /// </summary>
        private void OnSegment(byte[] segment)
        {
            var status = (SegmentationAlgorithm.PayloadSegmentStatus)(segment[0] & SegmentationAlgorithm.SegmentStatusMask);
            if (status == SegmentationAlgorithm.PayloadSegmentStatus.Single || status == SegmentationAlgorithm.PayloadSegmentStatus.Start)
            {
                _segments.Clear();
            }
            _segments.AddRange(segment.Skip(1));
            if (status == SegmentationAlgorithm.PayloadSegmentStatus.Single || status == SegmentationAlgorithm.PayloadSegmentStatus.Finish)
            {
                OnPdu((ProvisioningPduType)_segments[0], _segments.Skip(1).ToArray());
            }
        }

        private void OnPdu(ProvisioningPduType type, byte[] payload)
        {
            Log.Info($"{State.Name}: provisioning {type}");
            if (type != ProvisioningPduType.Invite && _confirmationInputs == null)
            {
                Answer(ProvisioningOutcomePdu.Failed(FailedType.UnexpectedPdu));
                return;
            }
            switch (type)
            {
                case ProvisioningPduType.Invite:
                    if (!State.AdvertisesProvisioning)
                    {
                        Answer(ProvisioningOutcomePdu.Failed(FailedType.Prohibited));
                        return;
                    }
                    var capabilities = new ProvisioningCapabilitiesPdu(new byte[] { WrcDeviceState.ElementCount, 0x00, 0x01, 0, 0, 0, 0, 0, 0, 0, 0 });
                    _confirmationInputs = payload.Concat(capabilities.GetPayload()).ToList();
                    Answer(capabilities);
                    break;
                case ProvisioningPduType.Start:
                    _confirmationInputs.AddRange(payload);
                    break;
                case ProvisioningPduType.PublicKey:
                    var agreement = SecurityHelper.CreateEcdhInstance(out var deviceKey);
                    _secret = SecurityHelper.DeriveSharedSecret(payload, agreement);
                    _confirmationInputs.AddRange(payload.Concat(deviceKey));
                    Answer(new ProvisioningPublicKeyPdu(deviceKey));
                    break;
                case ProvisioningPduType.Confirmation:
                    _phoneConfirmation = payload;
                    _confirmationSalt = SecurityProtocolHelper.Mesh_S1(_confirmationInputs.ToArray());
                    _confirmationKey = SecurityProtocolHelper.Mesh_K1(_secret, _confirmationSalt, Encoding.UTF8.GetBytes("prck"));
                    _deviceRandom = SecurityProtocolHelper.GenerateSecureRandom(RandomSize);
                    Answer(new ProvisioningConfirmationPdu(Confirmation(_deviceRandom)));
                    break;
                case ProvisioningPduType.RandomData:
                    _phoneRandom = payload;
                    Answer(Confirmation(_phoneRandom).SequenceEqual(_phoneConfirmation)
                        ? (ImmutableProvisioningPdu)new ProvisioningRandomPdu(_deviceRandom)
                        : ProvisioningOutcomePdu.Failed(FailedType.ConfirmationFailed));
                    break;
                case ProvisioningPduType.Data:
                    Answer(Provision(payload));
                    break;
                default:
                    Answer(ProvisioningOutcomePdu.Failed(FailedType.UnexpectedPdu));
                    break;
            }
        }

        /// <summary>
        /// The confirmation of a random: its CMAC, followed by the (zero) authentication value,
        /// under the confirmation key.
        /// </summary>
        private byte[] Confirmation(byte[] random)
        {
            return SecurityProtocolHelper.Aes128Cmac(_confirmationKey, random.Concat(new byte[RandomSize]).ToArray());
        }

        /// <summary>
        /// Decrypts the provisioning data (network key, key index, flags, IV index, address) with
        /// the session key and nonce, and joins the network.
        /// </summary>
        private ImmutableProvisioningPdu Provision(byte[] encrypted)
        {
            var salt = SecurityProtocolHelper.Mesh_S1(_confirmationSalt.Concat(_phoneRandom).Concat(_deviceRandom).ToArray());
            var sessionKey = SecurityProtocolHelper.Mesh_K1(_secret, salt, Encoding.UTF8.GetBytes("prsk"));
            var nonce = SecurityProtocolHelper.Mesh_K1(_secret, salt, Encoding.UTF8.GetBytes("prsn")).Skip(3).ToArray();
            byte[] data;
            try
            {
                data = SecurityProtocolHelper.Aes128CcmDecrypt(sessionKey, nonce, encrypted, SecurityProtocolHelper.MacSize.EightBytes);
            }
            catch (InvalidCipherTextException)
            {
                return ProvisioningOutcomePdu.Failed(FailedType.DecryptionFailed);
            }

            var address = data.Skip(23).Take(2).ToArray().BytesToUInt16();
            State.JoinNetwork(data.Take(16).ToArray(), data.Skip(19).Take(4).ToArray(), address,
                SecurityProtocolHelper.Mesh_K1(_secret, salt, Encoding.UTF8.GetBytes("prdk")));
            _confirmationInputs = null;
            Log.Info($"{State.Name}: provisioned at {address:x4}, site id {State.SiteId:x4}");
            _device.Advertise();
            return ProvisioningOutcomePdu.Complete();
        }

        /// <summary>
        /// Notifies the answer whole, as one unsegmented proxy PDU.
        /// </summary>
        private void Answer(ImmutableProvisioningPdu pdu)
        {
            _device.Indicate(BleMeshProvisioningLink.ResponseCharacteristicId, new[] { ProvisioningPduHeader }.Concat(pdu.GetBytes()).ToArray(), true);
        }
    }
}
