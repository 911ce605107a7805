/*
 * Runs the provisioner side of a Bluetooth mesh provisioning session over a GATT link. It
 * connects, exchanges provisioning PDUs, checks the confirmation values and sends the encrypted
 * network data. Outgoing PDUs are split by SegmentationAlgorithm and written to the request
 * characteristic. Notifications from the response characteristic pass through DecodeRx into an
 * async queue, from which WaitForResponse takes one segment per call and SendRequestAsync joins
 * them back together. The protocol methods share state through fields and must run in order:
 * InviteBleMeshNode, ExchangeEcdhKeys, SendConfirmation, then SendProvisioning, with
 * EcdhSharedSecret set before SendConfirmation.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using System.Text;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Collections.Async;
using static ZalviRen.WRC.Core.Helpers.SegmentationAlgorithm;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.Utils;
using ZalviRen.WRC.Core;
using static ZalviRen.WRC.Core.ProvisioningStartPdu;
using static ZalviRen.WRC.Core.ImmutableProvisioningPdu;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
	public class BleMeshProvisioningLink: BleLinkBase, ISecureBleLink
	{
			/// <summary>
			/// Kept from InviteBleMeshNode so that ExchangeEcdhKeys can add its payload to the
			/// confirmation inputs; ExchangeEcdhKeys sets it back to null afterwards.
			/// </summary>
			private ProvisioningInvitationPdu _invitationPdu;
			private ProvisioningCapabilitiesPdu _capabilitiesPdu;

			private const int RandomBytesLength = 16;
			/// <summary>
			/// Top two bits of the first byte of each received segment. Zero means an unsegmented
			/// PDU, and both bits set marks the final segment.
			/// </summary>
			private const int SegmentationMask = 0xC0;
			/// <summary>
			/// These four tags are UTF-8 encoded and passed as the last argument to Mesh_K1. That
			/// way one secret and one salt give distinct confirmation key, session key, device key
			/// and nonce values.
			/// </summary>
			private const string ConfirmationKeyAdditive = "prck";
			private const string SessionKeyAdditive = "prsk";
			private const string ProxyDeviceKeyAdditive = "prdk";
			private const string SessionKeyNonce = "prsn";
			protected IBtStatusCharacteristic _status;
			/// <summary>
			/// Filled only by OnResponseNotify, and each entry is one decoded notification, which
			/// is one segment.
			/// </summary>
			protected AsyncQueue<byte[]> _responseQueue;
			private static readonly ILog Log = LogProvider.For<BleMeshProvisioningLink>();
			/// <summary>
			/// Nothing in this class assigns it, yet SendConfirmation and SendProvisioning both
			/// read it, so the caller has to set it after the key exchange.
			/// </summary>
			public byte[] EcdhSharedSecret { get; set; }
			/// <summary>
			/// Holds the invitation, capabilities, start and both public key payloads joined
			/// together. SendConfirmation hashes it with s1 into ConfirmationSalt.
			/// </summary>
			private byte[] ProvisioningConfirmation { get; set; }
			public SecurityManager Security { get; private set; }
			private byte[] ConfirmationSalt { get; set; }
			/// <summary>
			/// Sixteen random bytes chosen in SendConfirmation. Together with NodeRandom and
			/// ConfirmationSalt they form the provisioning salt in SendProvisioning.
			/// </summary>
			private byte[] ProvisionerRandom { get; set; }
			private byte[] NodeRandom { get; set; }
			public BtStatus BtStatus => (BtStatus) _status;

			public static readonly Guid ProvisioningServiceId = Guid.Parse("00001827-0000-1000-8000-00805F9B34FB");	// Bluetooth Assigned 16-bit UUID 		
			public static readonly Guid RequestCharacteristicId = Guid.Parse("00002ADB-0000-1000-8000-00805F9B34FB");	// Bluetooth Assigned 16-bit UUID
			public static readonly Guid ResponseCharacteristicId = Guid.Parse("00002ADC-0000-1000-8000-00805F9B34FB");	// Bluetooth Assigned 16-bit UUID

			
			/// <summary>
			/// Passed to JotConnect in Connect. The request characteristic is written without
			/// response, and the response characteristic delivers notifications.
			/// </summary>
			public static readonly List<BleServiceDefinition> Services = new List<BleServiceDefinition>
			{
				new BleServiceDefinition(ProvisioningServiceId, new List<BleCharacteristicDefinition>
				{
					new BleCharacteristicDefinition(RequestCharacteristicId, BleCharacteristicProperties.WriteWithoutResponse, false),
					new BleCharacteristicDefinition(ResponseCharacteristicId, BleCharacteristicProperties.Notify, false)
				})
			};

			public BleMeshProvisioningLink(BleDeviceBase device): base(device)
			{
				_responseQueue = new AsyncQueue<byte[]>();
				// Registering here means every response notification, from the first request on,
				// reaches the queue through OnResponseNotify.
				AddNotifyHandler(ResponseCharacteristicId, OnResponseNotify);
				Security = new SecurityManager(false);
			}

			private void OnResponseNotify(byte[] rawData)
			{
				// Only the decoded bytes are queued; the log line below shows the raw bytes.
				var data = DecodeRx(rawData);

				_responseQueue.Enqueue(data);

				Log.Info($"{DateTime.Now}:  Received new response characteristic: {BitHelper.BytesToHex(rawData)}");
			}

			
			#region Public

			public async Task<byte[]> SendRequestAsync(ImmutableProvisioningPdu pdu, PayloadType payloadType, bool waitForResponse = true)
			{
				return await SendRequestAsync(pdu.ToArray(), payloadType, waitForResponse).ConfigureAwait(false);
			}

			public async Task<byte[]> SendRequestAsync(byte[] payload, PayloadType payloadType, bool waitForResponse)
			{
				// Gathers response bytes across all received segments, leaving out each segment's
				// one-byte header.
				var result = new List<byte>();
				var segmentationAlgorithm = new SegmentationAlgorithm(payload, payloadType);
				var segments = segmentationAlgorithm.GetSegments();
				var isMultipart = segmentationAlgorithm.IsMultipart;
			
				foreach (byte[] segment in segments)
				{
					// Per the registered Bluetooth service definition, this characteristic is WRITE NO RESPONSE
					await WriteWithoutResponseAsync(ProvisioningServiceId, RequestCharacteristicId, segment, 0, -1, 20).ConfigureAwait(false);
				}

				if (waitForResponse)
				{
					var segmentation = 0;
					
					do
					{
						var maybeResponse = await WaitForResponse().ConfigureAwait(false);

						// A timeout or an empty segment ends the reading, and whatever was
						// gathered so far is returned, which may be an empty array.
						if (!maybeResponse.Item1 || !maybeResponse.Item2.Any())
						{
							break;
						}
						
						// Byte 1 is the PDU type that follows the segment header. A failed PDU
						// carries its error code in byte 2, and that code is raised as an
						// exception.
						if (maybeResponse.Item2[1] == (byte)ProvisioningPduType.PROVISIONING_FAILED)
						{
							throw new ProvisioningFailedException(maybeResponse.Item2[2]);
						}
						
						segmentation = maybeResponse.Item2[0];
						// Recomputed from each response, replacing the value taken from the
						// request. Example: header 0x43 masks to 0x40, a first segment, so reading
						// goes on; 0xC3 masks to 0xC0, the last segment, and the loop ends; 0x03
						// masks to 0, so one read is enough.
						isMultipart = (segmentation & SegmentationMask) > 0;

						// Leaves out the segment header, so a single-segment result starts with
						// the PDU type byte, which callers drop with Skip(1).
						result.AddRange(maybeResponse.Item2.Skip(1));

					} while (isMultipart && (segmentation & SegmentationMask) != SegmentationMask);
				}

				return result.ToArray();
			}

			public async Task<Tuple<bool, byte[]>> WaitForResponse()
			{
				try
				{
					// A response already queued is consumed and returned directly; the Clear below
					// only runs when nothing usable was queued.
					if (!_responseQueue.IsEmpty())
					{
						var peekResponse = await _responseQueue.DequeueAsync().ConfigureAwait(false);

						if (peekResponse != null && peekResponse.Count() > 0)
						{
							return new Tuple<bool, byte[]>(true, peekResponse);
						}
					}

					_responseQueue.Clear();
					var response = new byte[]{};

					// Waits up to DefaultResponseTimeoutMilliseconds for a notification on the
					// response characteristic before dequeuing.
					bool isresponseEmpty = await CheckRequestStatus().ConfigureAwait(false);

					// A notification must be dequeued within 5000 ms, or DequeueAsync is cancelled
					// and the catch returns (false, null).
					var cts = new CancellationTokenSource(5000);
					// Takes a single queued notification, so each call returns one segment and
					// later segments stay queued for the next call.
					response = await _responseQueue.DequeueAsync(cts.Token).ConfigureAwait(false);

					return new Tuple<bool, byte[]>(true, response);
				}
				catch (OperationCanceledException)
				{
					Log.Info($"{DateTime.Now}:  Timed out waiting for response");

					return new Tuple<bool, byte[]>(false, null);

				}
			}

			private async Task<byte[]> AssembleResponsePacket(CancellationToken token)
			{
				var responseChunks = new List<byte>();

				while (!_responseQueue.IsEmpty())
				{
					try
					{
						var responseChunk = await _responseQueue.DequeueAsync(token).ConfigureAwait(false);
						responseChunks.AddRange(responseChunk);
					}
					catch (TaskCanceledException)
					{
						Log.Info($"{DateTime.Now}:  Waiting for valid packet chunks timed out");
						break;
					}
				}

				return responseChunks.ToArray();
			}


			protected virtual async Task<bool> CheckRequestStatus()
			{
				try
				{
					// Wait for the provisioning response notification
					await WaitForNotify(ProvisioningServiceId, ResponseCharacteristicId, DefaultResponseTimeoutMilliseconds).ConfigureAwait(false);
					return false;
				}
				catch(TimeoutException)
				{
					// A notify timeout is only logged, so WaitForResponse still goes on to its own
					// timed dequeue.
					Log.Info("Notify timed out");
					return false;
				}
			}

			public async Task Connect(int connectionAttempts = 1)
			{
				// Returns at once when the link is already communicating, so repeated calls do not
				// reconnect.
				if (IsCommunicating)
				{
					return;
				}

				// With connectionAttempts of 0 or less the loop body never runs and the method
				// returns without connecting.
				for (var retries = 0; retries < connectionAttempts; retries++)
				{
					if (retries > 0)
					{
						Log.Info($"{DateTime.Now}:  Retrying connection (Attempt {retries+1}/{connectionAttempts})");
					}

					try
					{
						await JotConnect(Services, JotConnectionTimeout).ConfigureAwait(false);						
						break;
					}
					catch (BleConnectionFailureException ex)
					{  
						// Example with 3 attempts: failures on attempts 1 and 2 are caught and the
						// loop logs a retry, and only a failure on attempt 3 is thrown to the
						// caller.
						if (retries == connectionAttempts - 1) //if the last attempt threw exception, rethrow
                            throw ex;
                    }
				}
			}

			public override async Task Disconnect()
			{
				await base.Disconnect().ConfigureAwait(false);
			}

			#endregion Public

			
			/// <summary>
			/// Hands the handshake to the SecurityManager created in the constructor, passing this
			/// link.
			/// </summary>
			public Task PerformHandshake(CancellationToken token)
			{
				return Security.PerformHandshake(this, token);
	        }

	      
			/// <summary>
			/// Joins the payloads in this order: invitation, capabilities, start, provisioner key,
			/// node key. The order matters because s1 of this array gives the confirmation salt,
			/// which must be the same on both sides.
			/// </summary>
			private byte[] GenerateProvisioningConfirmation(
				ProvisioningInvitationPdu invitationPdu,
				ProvisioningCapabilitiesPdu capabilitiesPdu, 
				ProvisioningStartPdu startPdu,
				ProvisioningPublicKeyPdu appPublicKeyPdu,
				ProvisioningPublicKeyPdu nodePublicKeyPdu)
			{
				var list = new List<byte>();
				list.AddRange(invitationPdu.GetPayload());
				list.AddRange(capabilitiesPdu.GetPayload());
				list.AddRange(startPdu.GetPayload());
				list.AddRange(appPublicKeyPdu.GetPayload());
				list.AddRange(nodePublicKeyPdu.GetPayload());
				return list.ToArray();
			}

			public async Task<ProvisioningCapabilitiesPdu> InviteBleMeshNode()
			{
				_invitationPdu = new ProvisioningInvitationPdu(0x00); 
				var rawCapabilitiesPdu = await SendRequestAsync(_invitationPdu, PayloadType.DecisionMade).ConfigureAwait(false);

				// Skip(1) removes the PDU type byte left in the rebuilt response.
				_capabilitiesPdu = new ProvisioningCapabilitiesPdu(rawCapabilitiesPdu.Skip(1).ToArray());

				return _capabilitiesPdu;
			}

			public async Task<byte[]> ExchangeEcdhKeys(byte[] publicKey, CancellationToken token)
			{
				// Selects P-256 with no OOB public key and no OOB authentication, so no
				// authentication value is taken from the user or the device.
				var startPdu = new ProvisioningStartPdu(
					AlgorithmType.FipsP256EllipticCurve, 
					PublicKeyType.NoPublicKeyInformationIsAvailable, 
					AuthenticationMethodType.NoOobIsUsed, 
					AuthenticationActionType.NoOobActionIsUsed, 
					AuthenticationSizeType.NoOobSizeIsUsed);

				// Sent without waiting for a reply, so the next response that is read belongs to
				// the public key exchange.
				await SendRequestAsync(startPdu, PayloadType.DecisionMade, false).ConfigureAwait(false);

				var appPublicKeyPdu = new ProvisioningPublicKeyPdu(publicKey);
				var ByteResponse = await SendRequestAsync(appPublicKeyPdu, PayloadType.DecisionMade).ConfigureAwait(false);
				var nodePublicKeyPdu = new ProvisioningPublicKeyPdu(ByteResponse.Skip(1).ToArray());

				// Reads _invitationPdu and _capabilitiesPdu, so InviteBleMeshNode must have run
				// first.
				ProvisioningConfirmation = GenerateProvisioningConfirmation(_invitationPdu, _capabilitiesPdu, startPdu, appPublicKeyPdu, nodePublicKeyPdu);

				_invitationPdu = null;

				// Returns the node's public key. EcdhSharedSecret, which the later steps read, is
				// not set here.
				return nodePublicKeyPdu.GetPayload();
			}

			public async Task<bool> SendConfirmation()
			{
				if (ProvisioningConfirmation == null)
				{
					throw new InvalidOperationException($"{nameof(ProvisioningConfirmation)} cannot be null");
				}

				// s1 over the joined inputs gives the confirmation salt, which SendProvisioning
				// uses again.
				ConfirmationSalt = SecurityProtocolHelper.Mesh_S1(ProvisioningConfirmation);
				var confirmationKey = SecurityProtocolHelper.Mesh_K1(EcdhSharedSecret, ConfirmationSalt,Encoding.UTF8.GetBytes(ConfirmationKeyAdditive));
				ProvisionerRandom = SecurityProtocolHelper.GenerateSecureRandom(RandomBytesLength);

				// Four exchanges follow in order: own confirmation out, node confirmation back,
				// own random out, node random back. The node reveals its random only after this
				// side's confirmation is sent.
				var response = await SendRequestAsync(new ProvisioningConfirmationPdu(DeriveConfirmationHash(ProvisionerRandom, confirmationKey)), PayloadType.DecisionMade).ConfigureAwait(false);
				var confirmationHashFromDevice = new ProvisioningConfirmationPdu(response.Skip(1).ToArray()).GetPayload();
				var response2 = await SendRequestAsync(new ProvisioningRandomPdu(ProvisionerRandom), PayloadType.DecisionMade).ConfigureAwait(false);
				var provisioningRandomPdu = new ProvisioningRandomPdu(response2.Skip(1).ToArray());
				NodeRandom = provisioningRandomPdu.GetPayload();
				// Recomputes the node's expected confirmation from the random it revealed. A
				// mismatch returns false rather than throwing.
				var confirmationCmpOutput = DeriveConfirmationHash(NodeRandom, confirmationKey);

				return confirmationHashFromDevice.SequenceEqual(confirmationCmpOutput);
			}

			public async Task<Tuple<bool, byte[]>> SendProvisioning(byte[] networkKey, byte[] unicastAddress, byte flags, byte[] netKeyIndex, byte[] ivIndex)
			{
				// All three fields are set only by SendConfirmation, so it must run first.
				if (ConfirmationSalt == null) 
				{
					throw new InvalidOperationException($"{nameof(ConfirmationSalt)} must not be null");
				}

				if (ProvisionerRandom == null)
				{
					throw new InvalidOperationException($"{nameof(ProvisionerRandom)} must not be null");
				}

				if (NodeRandom == null)
				{
					throw new InvalidOperationException($"{nameof(NodeRandom)} must not be null");
				}

				// s1 runs over the 48-byte join ConfirmationSalt, ProvisionerRandom, NodeRandom.
				var provisioningSalt = GetProvisioningSalt(ConfirmationSalt, ProvisionerRandom, NodeRandom);
				var sessionKey = SecurityProtocolHelper.Mesh_K1(EcdhSharedSecret, provisioningSalt, Encoding.UTF8.GetBytes(SessionKeyAdditive));
				// Uses the same secret and salt with a different tag. The result is returned to
				// the caller and is never sent to the node.
				var DeviceKey = SecurityProtocolHelper.Mesh_K1(EcdhSharedSecret, provisioningSalt, Encoding.UTF8.GetBytes(ProxyDeviceKeyAdditive));
				// The k1 output is 16 bytes, and dropping the first 3 leaves the 13-byte nonce
				// that GetProvisioningData checks for.
				var sessionNonceBytes = SecurityProtocolHelper.Mesh_K1(EcdhSharedSecret, provisioningSalt, Encoding.UTF8.GetBytes(SessionKeyNonce)).Skip(3).ToArray();
				var provisioningData = GetProvisioningData(sessionKey, sessionNonceBytes, networkKey, unicastAddress, new byte[] { flags }, netKeyIndex, ivIndex);
				var provisioningResponse = await SendRequestAsync(new ProvisioningDataPdu(provisioningData), PayloadType.DecisionMade).ConfigureAwait(false);

				// Success means the first byte of the rebuilt response equals the complete PDU
				// type.
				var result = provisioningResponse[0] == (byte) ProvisioningPduType.PROVISIONING_COMPLETE;

				return new Tuple<bool, byte[]>(result, DeviceKey);
			}

			private byte[] DeriveConfirmationHash(
				byte[] randomBytes,
				byte[] confirmationKey)
			{
				ValidationHelper.ValidateForOutOfRange(randomBytes, nameof(randomBytes), RandomBytesLength);
				ValidationHelper.ValidateForOutOfRange(confirmationKey, nameof(confirmationKey), RandomBytesLength);

				// The 32-byte CMAC input holds the random in its first 16 bytes, and its last 16
				// bytes stay zero.
				var candidateBuffer = new byte[RandomBytesLength * 2];
				Buffer.BlockCopy(
					src: randomBytes,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: 0,
					count: RandomBytesLength);

				return SecurityProtocolHelper.Aes128Cmac(confirmationKey, candidateBuffer);

			}

			private byte[] GetProvisioningSalt(
				byte[] confirmationSalt,
				byte[] randomBytes,
				byte[] randomResult)
			{
				ValidationHelper.ValidateForOutOfRange(confirmationSalt, nameof(confirmationSalt), RandomBytesLength);
				ValidationHelper.ValidateForOutOfRange(randomBytes, nameof(randomBytes), RandomBytesLength);
				ValidationHelper.ValidateForOutOfRange(randomResult, nameof(randomResult), RandomBytesLength);

				// 48 bytes in order: confirmation salt, provisioner random, node random, each 16
				// bytes long.
				var candidateBuffer = new byte[RandomBytesLength * 3];

				Buffer.BlockCopy(
					src: confirmationSalt,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: 0,
					count: confirmationSalt.Length);

				Buffer.BlockCopy(
					src: randomBytes,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: confirmationSalt.Length,
					count: randomBytes.Length);

				Buffer.BlockCopy(
					src: randomResult,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: confirmationSalt.Length + randomBytes.Length,
					count: randomResult.Length);

				return SecurityProtocolHelper.Mesh_S1(candidateBuffer);
			}

			private byte[] GetProvisioningData(
				byte[] sessionKey,
				byte[] nonce,
				byte[] networkKey,
				byte[] unicastAddress,
				byte[] flags,
				byte[] netKeyIndex,
				byte[] ivIndex)
			{
				ValidationHelper.ValidateForOutOfRange(sessionKey, nameof(sessionKey), RandomBytesLength);
				ValidationHelper.ValidateForOutOfRange(nonce, nameof(nonce), RandomBytesLength - 3);
				ValidationHelper.ValidateForOutOfRange(unicastAddress, nameof(unicastAddress), 2);
				ValidationHelper.ValidateForOutOfRange(flags, nameof(flags), 1);
				ValidationHelper.ValidateForOutOfRange(netKeyIndex, nameof(netKeyIndex), 2);
				ValidationHelper.ValidateForOutOfRange(ivIndex, nameof(ivIndex), 4);

				// Layout for a 16-byte network key: key at offsets 0 to 15, key index at 16 to 17,
				// flags at 18, IV index at 19 to 22, unicast address at 23 to 24. Each offset
				// below is the sum of the lengths before it.
				var candidateBuffer = new byte[RandomBytesLength + 9];  // Key + 2-byte index + 1 byte flags + 4 byte IV Index + 2 bytes address = 25

				Buffer.BlockCopy(
					src: networkKey,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: 0,
					count: networkKey.Length);

				Buffer.BlockCopy(
					src: netKeyIndex,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: networkKey.Length,
					count: netKeyIndex.Length);

				Buffer.BlockCopy(
					src: flags,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: networkKey.Length + netKeyIndex.Length,
					count: flags.Length);

				Buffer.BlockCopy(
					src: ivIndex,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: networkKey.Length + netKeyIndex.Length + flags.Length,
					count: ivIndex.Length);

				Buffer.BlockCopy(
					src: unicastAddress,
					srcOffset: 0,
					dst: candidateBuffer,
					dstOffset: networkKey.Length + netKeyIndex.Length + flags.Length + ivIndex.Length,
					count: unicastAddress.Length);

				Log.Debug("Encrypting provisioning data with the session key");
				// Encrypted with the session key and the 13-byte nonce, using an 8-byte MAC size.
				return SecurityProtocolHelper.Aes128CcmEncrypt(sessionKey, nonce, candidateBuffer, SecurityProtocolHelper.MacSize.EightBytes);
			}

			/// <summary>
			/// Resets only the SecurityManager; the provisioning fields of this link are left as
			/// they are.
			/// </summary>
			public void ResetHandshake()
			{
				Security.Reset();
			}

			#region Private

			/// <summary>
			/// Returns the data unchanged; subclasses can override it.
			/// </summary>
			protected virtual byte[] EncodeTx(byte[] data)
			{
				return data;
			}

			/// <summary>
			/// OnResponseNotify applies this to every notification before queuing it. It returns
			/// the data unchanged here, so the queue holds the raw bytes unless a subclass
			/// overrides it.
			/// </summary>
			protected virtual byte[] DecodeRx(byte[] data)
			{
				return data;
			}


			#endregion Private

		}
}
