/*
 * Carries requests and responses over a Bluetooth LE mesh proxy connection. It writes encrypted
 * network or proxy PDUs to the request characteristic, then reassembles, filters and decrypts
 * notifications from the response characteristic. OnResponseNotify pushes each notification into
 * _responseQueue. ConsumeMessageQueue drains that queue into a ResponsePduList, and
 * GetUpperTransportPdu block-acks missing segments and decrypts the result. SendRequestAsync wraps
 * this in send attempts for SendAccessRequestAsync and SendProxyRequestAsync. The sequence number
 * is shared mutable state advanced as PDUs are built and resent, and the SeqZero ignore queue
 * persists across calls; Connect runs first, then GetIvIndex authenticates a Secure Network Beacon
 * to set IvIndex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections.Async;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;
using Org.BouncyCastle.Crypto;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// Extends BleLinkBase with mesh proxy framing. The key material passed to the constructor
    /// stays in fields and is read on every encrypt and decrypt, so replacing DeviceKey through
    /// UpdateProxyLinkDeviceKey affects the next PDU built or decoded.
    /// </summary>
    public class BleMeshProxyLink : BleLinkBase, ISecureBleLink
    {
        /// <summary>
        /// Values of the first byte written to or read from the proxy characteristics.
        /// SendNetworkPduAsync writes Network or Proxy. ConsumeMessageQueue compares only the low
        /// six bits against Mesh when collecting beacons, because the top two bits there carry the
        /// reassembly flag.
        /// </summary>
        enum PduPrefix : byte
        {
            Network = 0,
            Mesh = 0x01,
            Proxy = 0x02
        }

        /// <summary>
        /// Decoded view of a 22-byte Secure Network Beacon body, without its one-byte proxy header.
        /// The offsets give this layout: byte 0 type, byte 1 flags, bytes 2–9 network ID, bytes
        /// 10–13 IV index, and bytes 14–21 the 8-byte authentication value.
        /// </summary>
        public class SecureNetworkBeacon
        {
            private const int SecureNetworkBeaconType = 0x01;

            private const int FlagsOffset = 1;
            private const int NetworkIdOffset = 2;
            public const int AuthenticationBytesSize = 8;
            private const int NetworkIdSize = 8;
            private const int IVIndexOffset = 10;
            private const int IVIndexSize = 4;
            /// <summary>
            /// Size of the body only; SecureNetworkBeaconSize in the outer class adds the header
            /// byte, so 22 + 1 = 23.
            /// </summary>
            private const int DataSize = 22;
            private const int AuthenticationValueOffset = 14;

            public int BeaconType;
            public bool KeyReflashFlag;
            public bool IVUpdateFlag;
            public string NetworkId;
            public byte[] IVIndex;
            public byte[] AuthenticationValue;
            public byte[] RawBytes;

            /// <summary>
            /// Throws for any length other than 22 but does not check the type byte; TryParse adds
            /// that check. RawBytes keeps the caller's array itself, while the other byte fields
            /// are new arrays made by Skip/Take.
            /// </summary>
            public SecureNetworkBeacon(byte[] data)
            {
                if (data.Length != DataSize)
                    throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");

                RawBytes = data;
                BeaconType = data[0];
                // Bit 0 of the flags byte sets KeyReflashFlag and bit 1 sets IVUpdateFlag; for
                // example, flags 0x03 sets both and 0x02 sets only IVUpdateFlag.
                KeyReflashFlag = (data[FlagsOffset] & 0x01) == 0x01;
                IVUpdateFlag = (data[FlagsOffset] & 0x02) == 0x02;
                // NetworkId is kept as a hex string of bytes 2–9 rather than as bytes.
                NetworkId = BitHelper.BytesToHex(data.Skip(NetworkIdOffset).Take(NetworkIdSize).ToArray());
                IVIndex = data.Skip(IVIndexOffset).Take(IVIndexSize).ToArray();
                // Everything from offset 14 on is taken, which for a 22-byte body is exactly
                // AuthenticationBytesSize (8) bytes.
                AuthenticationValue = data.Skip(AuthenticationValueOffset).ToArray();
            }

            /// <summary>
            /// Returns false with a null beacon for null input, a wrong length or a type byte other
            /// than 0x01, instead of throwing as the constructor does on length. The beacon is
            /// built from a copy made by ToArray, so later changes to data do not reach RawBytes.
            /// </summary>
            public static bool TryParse(byte[] data, out BleMeshProxyLink.SecureNetworkBeacon meshBeacon)
            {
                meshBeacon = null;
                
                if (data != null && data.Length == DataSize && data[0] == SecureNetworkBeaconType)
                {
                    meshBeacon = new BleMeshProxyLink.SecureNetworkBeacon(data.ToArray());
                }

                return meshBeacon != null;
            }
        }

        /// <summary>
        /// Text passed through Mesh_S1 in GetIvIndex to make the salt for the beacon key.
        /// </summary>
        const string BeaconKeySaltInitializer = "nkbk";

        /// <summary>
        /// Length of a complete beacon notification: the one-byte proxy header plus the 22-byte
        /// body.
        /// </summary>
        const int SecureNetworkBeaconSize = 23;
        /// <summary>
        /// Number of beacon body bytes covered by the CMAC, starting after the type byte: 1 flags
        /// byte + 8 network ID bytes + 4 IV index bytes = 13.
        /// </summary>
        const int BytesToAuthenticateSize = 13;
        /// <summary>
        /// TTL placed on the network PDUs this class builds for access messages and block acks. For
        /// access requests, SendRequestAsync passes this value to ConsumeMessageQueue as the base
        /// of the segmentation wait: 150 + 50 × 5 = 400 ms.
        /// </summary>
        const int TimeToLive = 5;
        /// <summary>
        /// Sets two limits: the number of block-ack rounds GetUpperTransportPdu runs for missing
        /// segments, and how many recent SeqZero values _seqZeroIgnoreQueue keeps.
        /// </summary>
        const int NumberOfRetries = 3;
        /// <summary>
        /// Send attempts per call to SendRequestAsync. With the three outer attempts in
        /// SendAccessRequestAsync, one access request can be written up to 3 × 2 = 6 times.
        /// </summary>
        const int NumberofSegmentRetries = 2;
        /// <summary>
        /// Step used by UpdateSequenceNumber to move the sequence number forward in one jump.
        /// </summary>
        const int SequenceUpdateNumber = 100;
        static readonly ILog Log = LogProvider.For<BleMeshProxyLink>();

        #region public members
        /// <summary>
        /// Standard 16-bit Bluetooth UUIDs expanded over the Bluetooth base UUID. Services, every
        /// write and every notify wait in this class name the proxy service and its two
        /// characteristics through these values.
        /// </summary>
        public static readonly Guid ProxyServiceId = Guid.Parse("00001828-0000-1000-8000-00805F9B34FB");
        public static readonly Guid ResponseCharacteristicId = Guid.Parse("00002ADE-0000-1000-8000-00805F9B34FB");
        public static readonly Guid RequestCharacteristicId = Guid.Parse("00002ADD-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Filled by OnResponseNotify from the notify handler and drained by ConsumeMessageQueue.
        /// SendRequestAsync clears it before each request so earlier notifications are not read as
        /// that request's response.
        /// </summary>
        protected AsyncQueue<byte[]> _responseQueue = new AsyncQueue<byte[]>();
        /// <summary>
        /// Reassembly buffer for the beacon that ConsumeMessageQueue collects when it expects Mesh
        /// PDUs. Connect resets it to null before each connection attempt, so GetIvIndex cannot
        /// read a beacon left from an earlier connection.
        /// </summary>
        byte[] _secureNetworkBeacon = null;
        /// <summary>
        /// P value passed, with NetworkKey and the salt, into Mesh_K1 to derive the beacon key.
        /// </summary>
        readonly byte[] BeaconKeyPValue = new byte[] { 0x69, 0x64, 0x31, 0x32, 0x38, 0x01 };
        #endregion

        #region public properties
        public Guid DeviceId { get; private set; }
        protected BleDeviceBase _bleDevice;
        protected IBtStatusCharacteristic _status;
        /// <summary>
        /// Backed by _sequenceNumber, which SendRequestAsync also writes directly through
        /// NetworkPdu.IncrementSequenceNumber; both paths therefore move the same counter.
        /// </summary>
        public int SequenceNumber { get => _sequenceNumber; set => _sequenceNumber = value; }
        protected byte[] IvIndex;
        protected byte[] NetworkKey;
        protected byte[] ApplicationConfigurationKey;
        protected byte[] ApplicationControlKey;
        protected byte[] DeviceKey;
        int _sequenceNumber = 0;
        public BtStatus BtStatus => (BtStatus) _status;
        /// <summary>
        /// Both accessors throw NotSupportedException, so this link exposes no ECDH shared secret
        /// through the interface.
        /// </summary>
        public byte[] EcdhSharedSecret
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Holds the most recent SeqZero values of processed access responses, capped at
        /// NumberOfRetries entries by AddSeqZeroToIgnoreList. The same queue instance goes to every
        /// ResponsePduList, whose TryAddResponse drops access messages whose SeqZero bytes match an
        /// entry.
        /// </summary>
        Queue<byte[]> _seqZeroIgnoreQueue = new Queue<byte[]>();

        #endregion

        #region Services
        /// <summary>
        /// The Services definition to be passed into JotConnect: the mesh proxy service
        /// with its request and response characteristics.
        /// </summary>
        public static readonly List<BleServiceDefinition> Services = new List<BleServiceDefinition>
        {
            new BleServiceDefinition(
                ProxyServiceId,
                new List<BleCharacteristicDefinition>
                {
                    new BleCharacteristicDefinition(RequestCharacteristicId, BleCharacteristicProperties.WriteNoRepsonse, false),
                    new BleCharacteristicDefinition(ResponseCharacteristicId, BleCharacteristicProperties.Notify, false),
                }
            ),
        };
        #endregion

        #region construction
        /// <summary>
        /// Stores the keys and starting sequence number without copying the arrays. It registers
        /// OnResponseNotify, so every notification on the response characteristic lands in
        /// _responseQueue. The IvIndex given here is used until GetIvIndex replaces it with an
        /// authenticated value.
        /// </summary>
        public BleMeshProxyLink(BleDeviceBase device, byte[] ivIndex, byte[] networkKey, byte[] applicationConfigurationKey, byte[] applicationControlKey, byte[] deviceKey, int sequenceNumber) : base(
            device
        )
        {
            _bleDevice = device;
            SequenceNumber = sequenceNumber;
            IvIndex = ivIndex;
            NetworkKey = networkKey;
            ApplicationConfigurationKey = applicationConfigurationKey;
            ApplicationControlKey = applicationControlKey;
            DeviceKey = deviceKey;
            AddNotifyHandler(ResponseCharacteristicId, OnResponseNotify);
        }

        /// <summary>
        /// Later calls to GetNetworkPduSegments, and the device-key decrypt path in
        /// GetUpperTransportPdu, read the new key.
        /// </summary>
        public virtual void UpdateProxyLinkDeviceKey(byte[] deviceKey)
        {
            DeviceKey = deviceKey;
        }

        /// <summary>
        /// Draws a value from 0 to 99 with a new Random and returns true when it is at most
        /// probability; for example, probability 49 gives true for 50 of the 100 possible values.
        /// </summary>
        private bool RandomBoolean(int probability)
        {
            var randomValue = new Random().Next(100);
            return randomValue <= probability;
        }

        #endregion construction

        #region private methods
        public event Action<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Runs on the notification callback and only logs and enqueues, leaving all parsing to
        /// ConsumeMessageQueue.
        /// </summary>
        private void OnResponseNotify(byte[] rawData)
        {
            Log.Info("Received new response characteristic: " + BitHelper.BytesToHex(rawData));
            _responseQueue.Enqueue(rawData);
        }

        /// <summary>
        /// Tries JotConnect up to connectionAttempts times, retrying only on
        /// BleConnectionFailureException; any other exception escapes at once. A value of 0 or less
        /// runs no attempt and returns without connecting. An existing connection (IsCommunicating)
        /// is left as it is.
        /// </summary>
        public virtual async Task Connect(int connectionAttempts = 1)
        {
            if (IsCommunicating)
                return;

            for (int attempt = 0; attempt < connectionAttempts; attempt++)
            {
                if (attempt > 0)
                    Log.Info($"Retrying connection (Attempt {attempt + 1}/{connectionAttempts})");

                try {
                    // Clearing the beacon buffer on each attempt keeps a fragment from a failed
                    // attempt from being joined to the next connection's beacon.
                    _secureNetworkBeacon = null;
                    await JotConnect(Services, JotConnectionTimeout).ConfigureAwait(false);
                }
                catch (BleConnectionFailureException e)
                {
                    //if this is the last attempt, rethrow the exception
                    if (attempt == connectionAttempts - 1)
                    {
                        // On the final attempt the failure reaches the caller; on earlier attempts
                        // it falls through to the next iteration.
                        throw e;
                    }    

                    //retry connection if we're not out of attempts
                    continue;
                }
                
                //success
                break;
            }
        }

        public override async Task Disconnect()
        {
            await base.Disconnect().ConfigureAwait(false);
        }

        /// <summary>
        /// Advances the counter by SequenceUpdateNumber (100) through the helper rather than by
        /// one.
        /// </summary>
        public void UpdateSequenceNumber()
        {
            SequenceNumber = SecurityProtocolHelper.IncrementSequence(SequenceNumber, SequenceUpdateNumber);
        }

        /// <summary>
        /// Sends a proxy configuration PDU and parses the reply as a filter status. Each of the
        /// three attempts builds a new NetworkPdu from a freshly advanced counter, and
        /// SendRequestAsync itself writes up to NumberofSegmentRetries times, so one call can write
        /// up to six PDUs. Returns (false, null) when no attempt yields a non-null response.
        /// </summary>
        public async Task<(bool success, ProxyFilterStatusPdu response)> SendProxyRequestAsync (
            ProxyConfigurationPdu upperTransportPdu,
            Address source,
            bool waitForResponse = true)
        {
            SequenceNumber++;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                Log.Debug($"#################### Send Proxy Request: Attempt {attempt}, App Sequence Number: {SequenceNumber}, IVIndex: {BitHelper.BytesToHex(IvIndex)} ####################");
                SequenceNumber = SecurityProtocolHelper.IncrementSequence(SequenceNumber, 1);
                var networkPdu = new NetworkPdu(NetworkKey, IvIndex, SequenceNumber, source, upperTransportPdu);

                var (success, response) = await SendRequestAsync(
                        new[] { networkPdu },
                        PduType.Proxy)
                    .ConfigureAwait(false);

                // A success that carries a null response counts as a failure, and the next attempt
                // runs.
                if (success && response != null)
                {
                    return (success, new ProxyFilterStatusPdu(response));
                }
            }

            return (false, null);
        }


        /// <summary>
        /// Collects beacon notifications and checks their CMAC against a key derived from
        /// NetworkKey; IvIndex changes only on a match. Each failure ends in
        /// ConnectionAbortedException: no beacon, a body TryParse rejects, or a mismatched
        /// authentication value. Callers must therefore treat this as the gate after Connect.
        /// </summary>
        public async Task GetIvIndex()
        {
            // Stays false unless the CMAC comparison below matches. The ConsumeMessageQueue call
            // that follows receives 3 as its TTL argument, which gives a segmentation window of
            // 150 + 50 × 3 = 300 ms. It also receives a null request PDU, which the Mesh branch
            // never reads.
            bool IvIndexAuthenticated = false;
            //Take the first 3 beacon messages and authenticate them
            await ConsumeMessageQueue(3, null, PduType.Mesh).ConfigureAwait(false);

            //if one of the three messages are the Secure Network Beacon, then we've authenticated our ivindex
            if (_secureNetworkBeacon != null)
            {


                if (BleMeshProxyLink.SecureNetworkBeacon.TryParse(_secureNetworkBeacon, out var secureNetworkBeacon))
                {
                    // Beacon key = K1(NetworkKey, S1(salt text), P); it is derived on each call
                    // and not stored.
                    var beaconKeySalt = SecurityProtocolHelper.Mesh_S1(Encoding.UTF8.GetBytes(BeaconKeySaltInitializer));
                    var beaconKey = SecurityProtocolHelper.Mesh_K1(NetworkKey, beaconKeySalt, BeaconKeyPValue);
                    // Skip(1) drops the beacon type byte. The 13 bytes taken are flags, network ID
                    // and IV index, the range the authentication value covers.
                    var bytesToAuthenticate = secureNetworkBeacon.RawBytes.Skip(1).Take(BytesToAuthenticateSize).ToArray();

                    // Only the first 8 bytes of the 16-byte AES-CMAC are compared, matching the
                    // 8-byte AuthenticationValue; SequenceEqual also fails if the lengths differ.
                    if (SecurityProtocolHelper.Aes128Cmac(beaconKey, bytesToAuthenticate).Take(8).ToArray().SequenceEqual(secureNetworkBeacon.AuthenticationValue))
                    {
                        //Authentication succeeded, we now know the proper IV Index
                        IvIndex = secureNetworkBeacon.IVIndex;
                        Log.Info("Secure Network Beacon authenticated");
                        IvIndexAuthenticated = true;
                    }
                    else
                    {
                        Log.Error("Failed to authenticate the Secure Network Beacon");
                    }
                }
            }
            else
                Log.Error("Failed to receive the Secure Network Beacon");

            //if the IV Index couldn't be authenticated, assume the connection is busted
            if (!IvIndexAuthenticated)
                throw new ConnectionAbortedException("Failed to set the Proxy IV Index, Connection is aborted");
        }

        /// <summary>
        /// Builds the network PDUs for one access message. The key choice is: application key with
        /// the configuration flag gives ApplicationConfigurationKey, application key without it
        /// gives ApplicationControlKey, otherwise DeviceKey. The counter advances once before
        /// LowerTransportPduManager splits and encrypts the message, so the first network PDU
        /// carries that same number. Each further segment advances it once more.
        /// </summary>
        private List<NetworkPdu> GetNetworkPduSegments(AccessPdu upperTransportPdu, Address source, Address destination, bool encryptWithApplicationKey, bool ifApplicationKeyUseConfigurationKey) {

            byte[] key = encryptWithApplicationKey ? (ifApplicationKeyUseConfigurationKey ? ApplicationConfigurationKey : ApplicationControlKey) : DeviceKey;

            SequenceNumber = SecurityProtocolHelper.IncrementSequence(SequenceNumber, 1);
            List<NetworkPdu> networkPduList = new List<NetworkPdu>();

            // All segments built in this call share this network control value.
            ushort networkControl = (ushort)NetworkPdu.ControlMessageType.AccessMessage; //0x0 Access Network Layer Message

            List<LowerTransportPdu> lowerTransportPduList = new LowerTransportPduManager(
                            source,
                            destination,
                            SequenceNumber,
                            key,
                            encryptWithApplicationKey,
                            IvIndex,
                            upperTransportPdu).Segments;

            int segmentCount = lowerTransportPduList.Count();
            Log.Debug("#################### LOWER TRANSPORT PDU REQUEST LAYER ####################");

            Log.Debug($"Encrypt With Application Key: {encryptWithApplicationKey}");
            Log.Debug($"IVIndex Value: {BitHelper.BytesToHex(IvIndex)}");
            Log.Debug($"Source: {BitHelper.BytesToHex(source.ToBytes())}, Destination: {BitHelper.BytesToHex(destination.ToBytes())}, App Sequence Number: {SequenceNumber}, Segment count: {segmentCount}");
            Log.Debug("Upper Transport PDU: " + PduFormatter.FormatPdu(upperTransportPdu.ToArray()));
            Log.Debug("#################### END LOWER TRANSPORT PDU LAYER ####################");

            foreach (var lowerTransportPdu in lowerTransportPduList)
            {
                //Increase SequenceNumber of the network pdus if they are segmented
                if (networkPduList.Count > 0)
                {
                    SequenceNumber = SecurityProtocolHelper.IncrementSequence(SequenceNumber, 1);
                    Log.Debug($"   >>> Current sequence number: {SequenceNumber}");
                }

                // Each lower transport segment is wrapped with NetworkKey, IvIndex, TimeToLive and
                // the counter value current at that point.
                var networkPdu = new NetworkPdu(
                                   NetworkKey,
                                   IvIndex,
                                   (NetworkPdu.ControlMessageType)networkControl,
                                   TimeToLive,
                                   SequenceNumber,
                                   source,
                                   destination,
                                   lowerTransportPdu.ToArray());
                networkPduList.Add(networkPdu);
            }

            return networkPduList;
        }

        /// <summary>
        /// Sends one access message and returns the decrypted upper transport bytes, or the ack PDU
        /// bytes when a final ack is what arrives. Segments are rebuilt on each of the three
        /// attempts, so every attempt uses newly advanced sequence numbers, and the loop stops at
        /// the first success. The returned tuple is the last attempt's result, (false, null) if all
        /// fail.
        /// </summary>
        public async Task<(bool success, byte[] response)> SendAccessRequestAsync(
            AccessPdu upperTransportPdu,
            Address source,
            Address destination,
            bool encryptWithApplicationKey,
            bool ifApplicationKeyUseConfigurationKey)
        {
            var responseQueueRetry = (success: false, response: (byte[])null);

            //Application layer message is encrypted with application layer key

            for (int attempt = 0; attempt < 3; attempt++)
            {
                Log.Debug($"#################### Send Access Request: Attempt {attempt} ####################");
                List<NetworkPdu> networkPduList = GetNetworkPduSegments(upperTransportPdu, source, destination, encryptWithApplicationKey, ifApplicationKeyUseConfigurationKey);
                responseQueueRetry = await SendRequestAsync(networkPduList.ToArray(), PduType.Network);
                if (responseQueueRetry.success)
                    break;
            }

            return responseQueueRetry;
        }

        /// <summary>
        /// Writes the request and waits for its response, at most NumberofSegmentRetries times.
        /// When the first PDU is unsegmented, only that PDU is sent; when it is segmented, all PDUs
        /// go out in order. Any exception inside an attempt is logged and the next attempt starts,
        /// so callers receive (false, null) rather than the exception.
        /// </summary>
        async Task<(bool success, byte[] response)> SendRequestAsync(
            NetworkPdu[] networkPdus,
            PduType pduType)
        {
            // The first PDU decides whether to send segments and supplies the TTL, source and
            // SeqZero used to match the response.
            var requestPdu = networkPdus.First();

            // Dropping queued notifications first means ConsumeMessageQueue only sees what arrives
            // after this request is written.
            _responseQueue.Clear();

            for (int attempt = 0; attempt < NumberofSegmentRetries; attempt++)
            {
                Log.Info($"==================== Sending Request: Segment Attempt {attempt} ====================");

                try
                {
                    Log.Debug($"   SendRequestAsync: Is Segmented {requestPdu.TransportPdu.IsSegmented}");

                    if (requestPdu.TransportPdu.IsSegmented)
                    {
                        // From the second attempt on, each segment gets a new sequence number
                        // before it is written again. The value goes straight into
                        // _sequenceNumber, so the shared counter follows the last segment sent.
                        foreach (var networkPdu in networkPdus)
                        {
                            //Increment SequenceNumber for every Network Pdu sent
                            if (attempt > 0)
                                networkPdu.IncrementSequenceNumber(out _sequenceNumber);

                            await SendNetworkPduAsync(networkPdu, pduType).ConfigureAwait(false);
                            Log.Debug($"   SendRequestAsync: Is last segment #{networkPdu.TransportPdu.CurrentSegment == networkPdu.TransportPdu.TotalSegments}");
                        }
                    }
                    else
                    {
                        Log.Debug("   SendRequestAsync: Send Single Message");
                        await SendNetworkPduAsync(requestPdu, pduType).ConfigureAwait(false);
                    }

                    //Use the original request's TTL, and use the Network PDU's SeqZero as the Transport PDU's SeqZero
                    var response = await GetUpperTransportPdu(requestPdu.TimeToLive, pduType, requestPdu, requestPdu.Source, requestPdu.TransportPdu.SeqZeroBytes).ConfigureAwait(false);
                    // An empty array counts as no response, the same as null, so the next attempt
                    // runs.
                    if (response != null && response.Count() > 0)
                    {
                        return (true, response);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Sending Request Segment error: {ex}");
                }
                finally
                {
                    Log.Info($"==================== END Sending Request: Segment Attempt {attempt} ====================");
                }
            }

            return (false, null);
        }

        /// <summary>
        /// Keeps only the NumberOfRetries (3) newest SeqZero values: adding a fourth dequeues the
        /// oldest.
        /// </summary>
        void AddSeqZeroToIgnoreList(byte[] seqZero) {
            _seqZeroIgnoreQueue.Enqueue(seqZero);

            if (_seqZeroIgnoreQueue.Count() > NumberOfRetries)
            {
                _seqZeroIgnoreQueue.Dequeue();
            }
        }

        /// <summary>
        /// Prefixes the encrypted PDU with one byte: 0x02 for PduType.Proxy and 0x00 for any other
        /// type, Mesh included. The whole buffer goes out in one write-without-response call; for
        /// example, a 20-byte secure PDU becomes a 21-byte write.
        /// </summary>
        async Task SendNetworkPduAsync(NetworkPdu networkPdu, PduType pduType)
        {
            int pduIdentifier = pduType == PduType.Proxy ? 2 : 0;

            var bytes = networkPdu.GetSecureNetworkPdu(pduType);
            byte msgType = pduIdentifier == 0 ? (byte)PduPrefix.Network : (byte)PduPrefix.Proxy;
            var bytesToBuild = new List<byte>();
            bytesToBuild.Add(msgType);
            bytesToBuild.AddRange(bytes);

            Log.Debug("SendNetworkPduAsync: Raw Network Pdu " + BitHelper.BytesToHex(bytesToBuild.ToArray()) + " Source: " + BitHelper.BytesToHex(networkPdu.Source.ToBytes()) + ", Destination: " + BitHelper.BytesToHex(networkPdu.Destination.ToBytes()));
            await WriteWithoutResponseAsync(ProxyServiceId, RequestCharacteristicId, bytesToBuild.ToArray(), 0, -1, bytesToBuild.ToArray().Length).ConfigureAwait(false);
        }

        /// <summary>
        /// Gathers notifications for one request and turns them into a result. Complete segments or
        /// a single response are decrypted, or for Proxy their payload is taken as it is. A final
        /// segment ack is returned as raw ack bytes, and null means nothing usable arrived. For
        /// Network responses, the processed PDU's SeqZero then joins the ignore queue so repeats of
        /// it are dropped on later requests.
        /// </summary>
        async Task<byte[]> GetUpperTransportPdu(
            int timeToLive,
            PduType expectedPduType,
            NetworkPdu requestPdu,
            Address appSource,
            byte[] appSeqZero)
        {
            // Starts empty. ConsumeMessageQueue below builds its own list when this one has no
            // entries, and that list replaces it.
            var responsePduList = new ResponsePduList(_seqZeroIgnoreQueue);
            List<ResponsePdu> lowerTransportPduList = new List<ResponsePdu>(); //Application layer key and device key combined

            Log.Debug("GetResponse: Consume Message Queue");
            var consumeMessageQueue = await ConsumeMessageQueue(timeToLive, requestPdu, expectedPduType, appSource, responsePduList).ConfigureAwait(false);
            responsePduList = consumeMessageQueue;

            if (responsePduList.IsDirtyList())
                Log.Debug("GetResponse: !!!LIST IS DIRTY!!!");

            // Segmented case: up to NumberOfRetries rounds of finding a gap, block-acking the
            // segment before the gap, and listening again. After the last round,
            // lowerTransportPduList holds the whole unsorted list ConsumeMessageQueue returned,
            // even if a gap remains.
            if (responsePduList.HasSegments())
            {
                //we got a segmented response, send back an blockAck, and continue listening
                for (int retry = 0; retry < NumberOfRetries; retry++)
                {
                    // Gives -1 when no index from 0 to TotalSegments is absent. Otherwise it gives
                    // the index before the first gap (0 if the gap is at 0), which is then passed
                    // to SendBlockAck.
                    int segmentNumber = responsePduList.GetMissingSegmentNumber();

                    if (segmentNumber == -1)
                    {
                        //end of segments, get payload and break
                        Log.Debug("GetResponse: Get lower transport PDU segments");

                        // GetSegments drops acks and orders by CurrentSegment, handing the decrypt
                        // step the segments in sequence.
                        lowerTransportPduList = responsePduList.GetSegments();

                        Log.Debug("--- GET SEGMENTS ---");
                        foreach (var v in lowerTransportPduList)
                        {
                            Log.Debug($"Segment {v.CurrentSegment} of {v.TotalSegments}, SeqZero: {BitHelper.BytesToHex(v.SeqZero)}, Sequence Number: {v.SequenceNumber}");
                            Log.Debug("   Transport PDU: " + BitHelper.BytesToHex(v.TransportPdu.ToArray()));
                        }
                        Log.Debug("--- END GET SEGMENTS ---");

                        break;
                    }
                    else
                    {
                        Log.Debug("GetResponse: !!!COULDNT GET ALL SEGMENTS!!!");
                        Log.Debug($"GetResponse: Send last ACK, Source: {BitHelper.BytesToHex(appSource.ToBytes())}, Destination: {BitHelper.BytesToHex(requestPdu.Destination.ToBytes())}, SeqZero: {BitHelper.BytesToHex(responsePduList.GetSegments().First().SeqZero)}, CurrentSegment Number: {SegmentAcknowledgementPdu.GetSegmentBlockNumber(segmentNumber)}");
                        // The ack goes from appSource to the request's destination, with the
                        // SeqZero of the first received segment. ConsumeMessageQueue then keeps
                        // adding to the same responsePduList, because a non-empty list is reused
                        // rather than replaced.
                        await SendBlockAck(appSource, requestPdu.Destination, responsePduList.GetSegments().First().SeqZero, SegmentAcknowledgementPdu.GetSegmentBlockNumber(segmentNumber)).ConfigureAwait(false);
                        consumeMessageQueue = await ConsumeMessageQueue(timeToLive, requestPdu, expectedPduType, appSource, responsePduList).ConfigureAwait(false);
                        lowerTransportPduList = consumeMessageQueue;
                    }
                }
            }
            else if (responsePduList.HasSingleResponses())
            {
                //Single message bypase segmenting as we know we have a complete response
                Log.Debug("GetResponse: Decrypt single message");
                lowerTransportPduList = responsePduList.GetSingleResponses();
            }
            else if (responsePduList.HasFinalAck(out var currentSegmentNumber))
            {
                Log.Debug("GetResponse: Final ACK");
                // Returned without decryption and without touching the ignore queue; the caller
                // receives the lower transport bytes of the first ack in the list.
                return responsePduList.GetAckPdu().ToArray();
            }
            else
            {
                Log.Debug("GetResponse: !!!NO RESPONSES!!!");
            }

            // Only the first entry decides whether there is anything to process. For Proxy, its
            // payload is the result and the other entries are not read.
            var pduToProcess = lowerTransportPduList.FirstOrDefault();
            if (pduToProcess != null)
            {
                byte[] upperTransportPdu = null;
                if (expectedPduType == PduType.Proxy)
                    upperTransportPdu = pduToProcess.TransportPdu.Payload.ToArray();
                else
                {
                    // For Network responses, each entry is tried in turn as the key holder, but
                    // every try decrypts the whole list of transport PDUs, and the loop breaks on
                    // the first success. An entry flagged as application key is tried with
                    // ApplicationConfigurationKey and then ApplicationControlKey; an entry without
                    // the flag is tried only with DeviceKey. If every try fails, upperTransportPdu
                    // stays null and null is returned.
                    foreach (var item in lowerTransportPduList)
                    {
                        try
                        {
                            upperTransportPdu = LowerTransportPduManager.GetUpperTransportPduBytes(
                                     item.Source,
                                     item.Destination,
                                     item.SequenceNumber,
                                     (item.TransportPdu.IsApplicationKey ? ApplicationConfigurationKey : DeviceKey),
                                     IvIndex,
                                     NetworkPdu.ControlMessageType.AccessMessage,
                                     lowerTransportPduList.Select(m => m.TransportPdu).ToList());
                            break;
                        }
                        catch (InvalidCipherTextException)
                        {
                            //if InvalidCipherTextException, the pdu is encrypted with the other application key
                            if (item.TransportPdu.IsApplicationKey)
                            {
                                try
                                {
                                    upperTransportPdu = LowerTransportPduManager.GetUpperTransportPduBytes(
                                             item.Source,
                                             item.Destination,
                                             item.SequenceNumber,
                                             ApplicationControlKey,
                                             IvIndex,
                                             NetworkPdu.ControlMessageType.AccessMessage,
                                             lowerTransportPduList.Select(m => m.TransportPdu).ToList());
                                    break;
                                }
                                catch (InvalidCipherTextException)
                                {
                                    //Failed with Application Key, fail
                                    Log.Debug($"!!!DECRYPTION BROKE WITH APP KEY!!! Source: {BitHelper.BytesToHex(item.Source.ToBytes())} Destination: {BitHelper.BytesToHex(item.Destination.ToBytes())} Node Sequence Number: {item.SequenceNumber}");
                                    continue;
                                }
                            }
                            else
                            {
                                //Failed with Device Key, fail
                                Log.Debug($"!!!DECRYPTION BROKE WITH DEVICE KEY!!! Source: {BitHelper.BytesToHex(item.Source.ToBytes())} Destination: {BitHelper.BytesToHex(item.Destination.ToBytes())} Node Sequence Number: {item.SequenceNumber}");
                                continue;
                            }
                        }
                        finally
                        {
                            // The finally block runs after every try, successful or not, but logs
                            // only once a result exists.
                            if (upperTransportPdu != null)
                            {
                                Log.Info($"RESPONSE Source: {BitHelper.BytesToHex(item.Source.ToBytes())}, Destination: {BitHelper.BytesToHex(item.Destination.ToBytes())}, Node Sequence Number: {item.SequenceNumber}");
                                Log.Info("RESPONSE Upper Transport Pdu: " + PduFormatter.FormatPdu(upperTransportPdu.ToArray()));
                            }
                        }
                    }
                }

                // The SeqZero is recorded even when decryption failed, so further copies of that
                // response are ignored by later requests.
                if (expectedPduType == PduType.Network)
                    AddSeqZeroToIgnoreList(pduToProcess.SeqZero);

                return upperTransportPdu;
            }

            Log.Debug("GetResponse: !!! NO RESPONSES");
            return null;
        }

        async Task<ResponsePduList> ConsumeMessageQueue(int timeToLive, NetworkPdu requestPdu, PduType expectedPduType, Address expectedDestinationAddress = null, ResponsePduList incompleteList = null)
        {
            // First waits up to 500 ms for a notification so the queue can fill; the result of
            // that wait is not used.
            await CheckRequestStatus(500).ConfigureAwait(false);
            
            //50 is from the 50 millisecnds in between messages here, semi-arbitrary.
            int segmentationMilliseconds = 150 + (50 * timeToLive);
            var responsePduList = new ResponsePduList(_seqZeroIgnoreQueue);
            // On an empty queue, the loop keeps polling only while this stopwatch reads between 0
            // ms and segmentationMilliseconds, which is 150 + 50 × TTL (400 ms for TTL 5). It
            // starts stopped, so until a segment or a rejected message starts it, the loop ends as
            // soon as the queue is empty.
            var segmentationTimer = new Stopwatch();

            Log.Debug($"ConsumeMessageQueue: are there incomplete messages? = {incompleteList != null && incompleteList.Count() > 0}");
            // A non-empty partial list from an earlier round is extended in place. This is how
            // GetUpperTransportPdu collects missing segments across block-ack rounds.
            if (incompleteList != null && incompleteList.Count() > 0)
                responsePduList = incompleteList;

            Log.Debug($"ConsumeMessageQueue: is response queue empty? = {_responseQueue.IsEmpty()}");

            Log.Debug($"ResponseQueue is empty {_responseQueue.IsEmpty()}");
            Log.Debug($"Segmentation Timer Elapsed {segmentationTimer.ElapsedMilliseconds}");
            while (
                !_responseQueue.IsEmpty() //Consume if there are any messages in the queue
                || (_responseQueue.IsEmpty()
                    && segmentationTimer.ElapsedMilliseconds > 0
                    && segmentationTimer.ElapsedMilliseconds < segmentationMilliseconds)) //or the segmentation timer has not expired yet
            {
                // Each dequeue is bounded to 500 ms; the queue was just seen non-empty, so this
                // normally returns at once.
                var cancellationToken = new CancellationTokenSource(500).Token;

                //work through the queue
                if (!_responseQueue.IsEmpty())
                {
                    var rawData = await _responseQueue.DequeueAsync(cancellationToken).ConfigureAwait(false);
                    Log.Debug("ConsumeMessageQueue: Dequeued Message " + BitHelper.BytesToHex(rawData));

                    //grab the stuff that matches our PduType argument
                    if (rawData != null && rawData.Count() > 0 && expectedPduType == PduType.Mesh && (rawData[0] & 0x3F) == (int)expectedPduType)
                    {
                        //Handle the Secure Network Beacon reassembly
                        int beaconFlag = ((rawData[0] & 0xC0) >> 6);

                        // The top two bits of the header mark reassembly: 1 starts a beacon, 3
                        // ends it, and any other value is handled as a single notification.
                        if (beaconFlag == 0x01)
                        {
                            // The first fragment is stored together with its header byte.
                            _secureNetworkBeacon = rawData;
                        }
                        else if (beaconFlag == 0x3)
                        {
                            // The last fragment's header is skipped before appending, and the
                            // final Skip(1) drops the first fragment's header, leaving only body
                            // bytes; the loop then ends.
                            _secureNetworkBeacon = _secureNetworkBeacon.Concat(rawData.Skip(1)).Skip(1).ToArray();
                            break;
                        }
                        else
                        {
                            // A single notification counts only at 23 bytes, since dropping the
                            // header leaves the 22-byte body TryParse expects. Notifications of
                            // any other length are skipped.
                            if (rawData.Count() == SecureNetworkBeaconSize)
                            {
                                _secureNetworkBeacon = rawData.Skip(1).ToArray();
                                break;
                            }
                        }
                    }
                    else if (rawData != null && rawData.Count() > 0 && rawData[0] == (int)expectedPduType)
                    {
                        Log.Debug("ConsumeMessageQueue: Network Message to Queue");
                        // For Network or Proxy notifications, the whole header byte must equal the
                        // expected type. The rest of the notification is decoded with NetworkKey
                        // and the current IvIndex.
                        var networkPdu = new NetworkPdu(
                                NetworkKey,
                                IvIndex,
                                rawData.Skip(1).ToArray(),
                                expectedPduType
                            );

                        // Address filtering applies only to Network-prefixed data: the destination
                        // must be unicast and, when an expected address is given, equal to it.
                        // GetUpperTransportPdu passes the request's source here, so only replies
                        // addressed back to that source pass.
                        if (rawData[0] == 0x00)
                        {
                            //Only ignore IF network is not a correct response
                            if (!UnicastAddress.IsUnicastAddress(networkPdu.Destination) || ((expectedDestinationAddress != null) && (networkPdu.Destination != expectedDestinationAddress)))
                            {
                                //if this is a network pdu and the destination is not unicast or not the expected one, ignore
                                Log.Debug($"ConsumeMessageQueue: A non-unicast message was skipped {networkPdu.Destination}");
                                continue;
                            }
                        }

                        // Rejections are normal for repeated segments and duplicates;
                        // TryAddResponse holds the rules.
                        var responseAdded = responsePduList.TryAddResponse(networkPdu, requestPdu, out var transportPdu);
                        Log.Debug("ConsumeMessageQueue: SEQZERO: " + BitHelper.BytesToHex(transportPdu.SeqZeroBytes));

                        if (responseAdded)
                        {
                            //message was added to the queue
                            Log.Debug("ConsumeMessageQueue: !!!Message added to List " + BitHelper.BytesToHex(transportPdu.ToArray()));
                        }
                        else
                        {
                            //didnt add. For segmented messages, this is okay and will happen.
                            Log.Debug("ConsumeMessageQueue: !!!Message NOT to List");
                            // A rejection pauses 40 ms and restarts the stopwatch if it is
                            // stopped, so the loop keeps listening for the rest of the
                            // segmentation window.
                            await Task.Delay(40).ConfigureAwait(false);
                            if (!segmentationTimer.IsRunning)
                                segmentationTimer.Restart();
                        }

                        //this is the last segment and we have all the segments, fire back block ack
                        if (transportPdu != null && transportPdu.IsSegmented && transportPdu.CurrentSegment == transportPdu.TotalSegments)
                        {
                            Log.Debug($"ConsumeMessageQueue: Segment {transportPdu.CurrentSegment} of {transportPdu.TotalSegments}");
                            // The block ack goes out only when the final segment arrives and no
                            // index from 0 to TotalSegments is missing. The addresses are swapped,
                            // so it travels from the PDU's destination back to its source.
                            var missingSegmentNumber = responsePduList.GetMissingSegmentNumber();
                            Log.Debug($"ConsumeMessageQueue: Last Segment Number: {missingSegmentNumber}");
                            if (missingSegmentNumber == -1)
                            {
                                Log.Debug("ConsumeMessageQueue: Acking last segment");
                                await SendBlockAck(networkPdu.Destination, networkPdu.Source, transportPdu.SeqZeroBytes, SegmentAcknowledgementPdu.GetSegmentBlockNumber(transportPdu.CurrentSegment)).ConfigureAwait(false);
                            }
                        }

                        if (transportPdu != null && responseAdded && transportPdu.IsSegmented)
                        {
                            // A non-final segment starts or restarts the stopwatch, giving each
                            // new segment a full window. The final segment resets and stops it, so
                            // the loop ends once the queue is drained.
                            if (transportPdu.CurrentSegment != transportPdu.TotalSegments)
                            {
                                //if timer isnt running yet, first message in a series is start timer.
                                if (!segmentationTimer.IsRunning)
                                {
                                    Log.Debug("ConsumeMessageQueue: Start segmentation timer");
                                    segmentationTimer.Start();
                                    await Task.Delay(2).ConfigureAwait(false);
                                }
                                else
                                {
                                    //If segmented, restart the segmentation timer
                                    Log.Debug("ConsumeMessageQueue: Restart segmentation timer");
                                    segmentationTimer.Restart();
                                    await Task.Delay(2).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                segmentationTimer.Reset();
                            }
                        }
                        else if (networkPdu.NetworkControl == NetworkPdu.ControlMessageType.ControlMessage && SegmentAcknowledgementPdu.GetIsAckPdu(transportPdu.ToArray()))
                        {
                            //for an ACK, continue polling
                            Log.Debug("ConsumeMessageQueue: ACK PDU received, waiting for next message");
                            // An incoming ack closes the window and waits up to 500 ms for a
                            // following notification before the loop checks the queue again.
                            segmentationTimer.Reset();
                            await CheckRequestStatus(500).ConfigureAwait(false);
                        }
                        else if (!responseAdded)
                        {
                            // Rejected messages skip the trailing 10 ms pause and go straight to
                            // the next queued notification.
                            continue;
                        }
                        
                        transportPdu = null;
                    }
                    else if (rawData != null && rawData.Count() > 0 && rawData[0] == (int)PduPrefix.Mesh) //Handle mesh messages
                    {
                        // A Mesh-prefixed notification that arrives while another type is expected
                        // is not parsed; only a wait of up to 500 ms for the next notification
                        // follows.
                        await CheckRequestStatus(500).ConfigureAwait(false);
                    }

                    // While the stopwatch runs, each processed notification is followed by a 10 ms
                    // pause.
                    if(segmentationTimer.IsRunning)
                        await Task.Delay(10).ConfigureAwait(false);
                }
            }

            return responsePduList;
        }

        /// <summary>
        /// Builds a segment acknowledgement for the given SeqZero and block number, takes the next
        /// sequence number, and sends it as a Network PDU with TTL 5. Callers pass source and
        /// destination already oriented for the ack.
        /// </summary>
        async Task SendBlockAck(Address source, Address destination, byte[] seqZero, uint currentSegmentNumber)
        {
            //the BlockAck is a segment block ack, so send out a proper transport PDU
            var ackTransportPdu = new SegmentAcknowledgementPdu(seqZero, currentSegmentNumber);

            SequenceNumber = SecurityProtocolHelper.IncrementSequence(SequenceNumber, 1);
            Log.Debug("SendBlockAck: Ack PDU " + BitHelper.BytesToHex(ackTransportPdu.ToArray()));
            var networkPdu = new NetworkPdu(NetworkKey, IvIndex, TimeToLive, SequenceNumber, source, destination, ackTransportPdu);
            await SendNetworkPduAsync(networkPdu, PduType.Network);
        }
        #endregion	

        #region helpers

        /// <summary>
        /// Waits at most millisecondsDelay for a notification on the response characteristic. A
        /// timeout is logged and returns true; a notification returns false; other exceptions
        /// propagate. Every call in this class discards the result, so it works as a bounded pause
        /// that ends early when data arrives.
        /// </summary>
        protected virtual async Task<bool> CheckRequestStatus(int millisecondsDelay)
        {
            try
            {
                await WaitForNotify(ProxyServiceId, ResponseCharacteristicId, millisecondsDelay).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                Log.Info("Notify timed out");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds the responses gathered for one request. It shares the link's SeqZero ignore queue
        /// by reference, so entries added by AddSeqZeroToIgnoreList after construction are still
        /// seen by TryAddResponse.
        /// </summary>
        protected class ResponsePduList : List<ResponsePdu>
        {
            Queue<byte[]> SeqZeroIgnoreQueue;

            public ResponsePduList(Queue<byte[]> seqZeroIgnoreQueue)
            {
                SeqZeroIgnoreQueue = seqZeroIgnoreQueue;
            }

            public bool HasFinalAck(out int currentSegmentNumber)
            {
                // Final means an ack whose CurrentSegment equals TotalSegments. The out value
                // comes from the first ack found, which may be a different one, and is -1 when
                // there is none.
                var result = this.Any(m => m.IsAckPdu && m.CurrentSegment == m.TotalSegments);
                var ackPdu = this.FirstOrDefault(m => m.IsAckPdu);
                currentSegmentNumber = ackPdu != null ? ackPdu.CurrentSegment : -1;

                return result;
            }

            public LowerTransportPdu GetAckPdu()
            {
                var ackPdu = this.FirstOrDefault(m => m.IsAckPdu);

                if (ackPdu != null)
                    return ackPdu.TransportPdu;

                return null;
            }

            /// <summary>
            /// True when any SeqZero key occurs more than once, or when entries come from more than
            /// one Source or go to more than one Destination. Grouping uses each key type's default
            /// equality, which for the byte[] SeqZero compares references. GetUpperTransportPdu
            /// only logs the result.
            /// </summary>
            public bool IsDirtyList()
            {
                return this.GroupBy(m => m.SeqZero).Any(g => g.Count() > 1) //Check for too many seqzeros
                    || this.GroupBy(m => m.Source).Count() > 1
                    || this.GroupBy(m => m.Destination).Count() > 1;
            }

            /// <summary>
            /// Ack PDUs are excluded here and in HasSingleResponses, so a list holding only acks
            /// reports neither segments nor single responses.
            /// </summary>
            public bool HasSegments()
            {
                return this.Any(m => !m.IsAckPdu && m.IsSegmented);
            }

            public bool HasSingleResponses()
            {
                return this.Any(m => !m.IsAckPdu && !m.IsSegmented);
            }

            public List<ResponsePdu> GetSegments()
            {
                return this.Where(m => !m.IsAckPdu && m.IsSegmented).OrderBy(m => m.CurrentSegment).ToList();
            }

            public List<ResponsePdu> GetSingleResponses()
            {
                return this.Where(m => !m.IsAckPdu && !m.IsSegmented).ToList();
            }

            /// <summary>
            /// Takes TotalSegments from the first segmented entry and lists the indexes
            /// 0..TotalSegments that no entry has. It returns -1 when there is no segmented entry
            /// or no gap, 0 when the first gap is at 0, and otherwise the index just before the
            /// first gap. Example: TotalSegments 3 with segments 0, 1 and 3 present gives missing
            /// {2}, so 1 is returned. Every entry's CurrentSegment counts, acks included.
            /// </summary>
            public int GetMissingSegmentNumber()
            {
                var responsePdu = this.FirstOrDefault(m => m.IsSegmented);
                if (responsePdu == null)
                    return -1;

                // Segment indices are expected in the range from 0 to TotalSegments, as the code
                // elsewhere treats CurrentSegment == TotalSegments as the last segment.
                var missingSegment = Enumerable.Range(0, responsePdu.TotalSegments + 1).Except(this.Select(m => m.CurrentSegment)).OrderBy(s => s);

                if (missingSegment.Count() == 0)
                    return -1;
                else if (missingSegment.First() <= 0)
                    return 0;
                else
                    return missingSegment.First() - 1;
            }

            /// <summary>
            /// Picks the SeqZero key of the largest group and returns the entries whose SeqZero
            /// bytes equal it. On an empty list, First() throws InvalidOperationException.
            /// </summary>
            public List<ResponsePdu> TryGetCleanList()
            {
                var apparentSeqZero = this.GroupBy(m => m.SeqZero).OrderByDescending(ms => ms.Count()).Take(1).Select(s => s.Key).First();
                return this.Where(m => m.SeqZero.SequenceEqual(apparentSeqZero)).ToList();
            }

            /// <summary>
            /// Returns false and leaves the list unchanged if any rule matches. The rules: network
            /// ID, network control or application-key flag differs from the request; an access
            /// reply to a unicast request comes from an address other than the request's
            /// destination; an access reply's SeqZero is in the ignore queue; a segmented reply
            /// (TotalSegments above 0) repeats a stored CurrentSegment; or its transport PDU has
            /// the same elements as a stored one. On a rule match, the out value is still the
            /// response's transport PDU. Any exception, for example from a null request PDU, gives
            /// false with a null out value.
            /// </summary>
            public bool TryAddResponse(NetworkPdu responsePdu, NetworkPdu requestPdu, out LowerTransportPdu lowerTransportPdu)
            {
                try
                {
                    var requestLowerTransportPdu = requestPdu.TransportPdu;
                    var responseLowerTransportPdu = responsePdu.TransportPdu;
                    lowerTransportPdu = responseLowerTransportPdu;

                    //check if in the ignore queue
                    //Check the message type doesnt conflict with the request type
                    var ignoreResponse = 
                        (requestPdu.NetworkId != responsePdu.NetworkId)
                        || (requestPdu.NetworkControl != responsePdu.NetworkControl)
                        || (requestLowerTransportPdu.IsApplicationKey != responseLowerTransportPdu.IsApplicationKey)
                        || ((responsePdu.NetworkControl == NetworkPdu.ControlMessageType.AccessMessage)
                                && (UnicastAddress.IsUnicastAddress(requestPdu.Destination))
                                && (responsePdu.Source != requestPdu.Destination))
                        || ((responsePdu.NetworkControl == NetworkPdu.ControlMessageType.AccessMessage)
                            && (SeqZeroIgnoreQueue.Any(m => m.SequenceEqual(responseLowerTransportPdu.SeqZeroBytes))))
                        || (responseLowerTransportPdu.IsSegmented
                            && (responseLowerTransportPdu.TotalSegments > 0)
                            && this.Any(m => m.CurrentSegment == responseLowerTransportPdu.CurrentSegment)) //ignore segment if already added
                        || (this.Any(m => m.TransportPdu.SequenceEqual(responseLowerTransportPdu))); //ignore if lower transport pdu has been added already

                    if (ignoreResponse)
                    {
                        Log.Debug("--- IGNORED MESSAGE TryAddResponse ---");
                        Log.Debug($"   Network ID request equals response? {requestPdu.NetworkId == responsePdu.NetworkId}");
                        Log.Debug($"   Request Pdu NetworkControl {requestPdu.NetworkControl}, Response Pdu NetworkControl {responsePdu.NetworkControl}");
                        Log.Debug($"   Request IsAppKey: {requestLowerTransportPdu.IsApplicationKey}, Response IsAppKey: {responseLowerTransportPdu.IsApplicationKey}");
                        Log.Debug($"   Message type {responsePdu.NetworkControl}");
                        Log.Debug($"   Source: {responsePdu.Source}, Expected source: {requestPdu.Destination}, SeqZero: {BitHelper.BytesToHex(responseLowerTransportPdu.SeqZeroBytes)}");
                        Log.Debug($"   IsSegmented: {responseLowerTransportPdu.IsSegmented}, Segment {responseLowerTransportPdu.CurrentSegment} of {responseLowerTransportPdu.TotalSegments}");
                        Log.Debug($"   SegmentNumber already added?: {this.Any(m => m.CurrentSegment == responseLowerTransportPdu.CurrentSegment)}");
                        Log.Debug("   Transport PDU: " + BitHelper.BytesToHex(responsePdu.TransportPdu.ToArray()));
                        foreach(var v in SeqZeroIgnoreQueue)
                        {
                            Log.Debug($"      SeqZeroIgnore: {BitHelper.BytesToHex(v)}");
                        }
                        Log.Debug("--- END IGNORED MESSAGE!!! ---");
                        return false;
                    }

                    // IsAckPdu is true only for a control message whose bytes GetIsAckPdu accepts.
                    var responseToAdd = new ResponsePdu(
                            responseLowerTransportPdu,
                            responseLowerTransportPdu.TotalSegments,
                            responseLowerTransportPdu.CurrentSegment,
                            responseLowerTransportPdu.IsSegmented,
                            responsePdu.Source,
                            responsePdu.Destination,
                            responseLowerTransportPdu.SeqZeroBytes,
                            responsePdu.SequenceNumber,
                            responsePdu.NetworkControl == NetworkPdu.ControlMessageType.ControlMessage && SegmentAcknowledgementPdu.GetIsAckPdu(responseLowerTransportPdu.ToArray()),
                            responsePdu.TimeToLive);

                    //Good to add
                    Add(responseToAdd);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Debug("TryAddResponse: exception thrown: " + ex.ToString());
                    lowerTransportPdu = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Read-only record of one accepted response. TryAddResponse copies into it the transport
        /// PDU's segment fields plus the network header's source, destination, sequence number and
        /// TTL, so the list's filters work on these values alone.
        /// </summary>
        protected class ResponsePdu
        {
            public LowerTransportPdu TransportPdu { get; private set; }
            public int TotalSegments { get; private set; }
            public int CurrentSegment { get; private set; }
            public bool IsSegmented { get; private set; }
            public Address Source { get; private set; }
            public Address Destination { get; private set; }
            public byte[] SeqZero { get; private set; }
            public int SequenceNumber { get; private set; }
            public bool IsAckPdu { get; private set; }
            public int TimeToLive { get; private set; }

            public ResponsePdu(LowerTransportPdu transportPdu, int totalSegments, int currentSegment, bool isSegmented, Address source, Address destination, byte[] seqZero, int sequenceNumber, bool isAckPdu, int timeToLive)
            {
                TransportPdu = transportPdu;
                TotalSegments = totalSegments;
                IsSegmented = isSegmented;
                CurrentSegment = currentSegment;
                Source = source;
                Destination = destination;
                SeqZero = seqZero;
                SequenceNumber = sequenceNumber;
                IsAckPdu = isAckPdu;
                TimeToLive = timeToLive;
            }
        }
        #endregion

        #region Core
        /// <summary>
        /// Throws NotSupportedException for every input, like EcdhSharedSecret.
        /// </summary>
        public virtual Task<byte[]> ExchangeEcdhKeys(byte[] publicKey, CancellationToken token)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
