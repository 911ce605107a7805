/*
 * Wraps a Bluetooth Mesh proxy connection to one device and turns provisioning, configuration,
 * node-setting, proxy-filter, subscription and identification ("curtsy") operations into typed
 * async calls. Most calls build an access PDU and pass it to SendAccessMessageAsync, which retries
 * through the BleMeshProxyLink that BtLink creates on first use. The caller then strips the
 * reply's opcode bytes and parses the rest, either throwing BleMeshProxyParseResponseException or
 * returning false when parsing fails. Proxy filter messages go through SendProxyMessageAsync
 * instead. ConnectAsync must succeed before requests can get replies, and connection changes are
 * reported through ConnectionStateChanged. The curtsy loop shares its flags and token source with
 * the pause, cancel and reset methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Base;
using ZalviRen.WRC.Core.Ids;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Mesh;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Nodes.Enums;
using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.ConfigurationServer;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using ZalviRen.WRC.Core.Payloads.SensorServer;
using ZalviRen.WRC.Core.Settings;
using ZalviRen.Utils.Logging;
using JalrotraConfigurator = ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;
using JalrotraNode = ZalviRen.WRC.Core.Payloads.JalrotraNode;
using JalrotraLC = ZalviRen.WRC.Core.Payloads.JalrotraLC;
using JalrotraMicrophone = ZalviRen.WRC.Core.Payloads.JalrotraMicrophone;
using JalrotraOccupancy = ZalviRen.WRC.Core.Payloads.JalrotraOccupancy;
using LightLCSetupServer = ZalviRen.WRC.Core.Payloads.LightLCSetupServer;

namespace ZalviRen.BluetoothLE.Zone.Comm.ClientApis
{
    /// <summary>
    /// Serves as the IBleClient for a single device; it keeps the keys, IV index and starting
    /// sequence number it was constructed with and forwards them to the link it creates when BtLink
    /// is first read.
    /// </summary>
    public class BleMeshProxyClient : IBleClient
    {
        /// <summary>
        /// Length of the opcode at the start of replies from the configurator and node models;
        /// parsers receive the reply with these bytes removed, so a 10-byte reply reaches TryParse
        /// as a 7-byte payload.
        /// </summary>
        private const int OpcodeSize = 3;
        /// <summary>
        /// Whole-command attempts for the setters that retry on a non-ack reply; each attempt also
        /// gets SendAccessMessageAsync's own NumberOfRetries transport tries, so one such command
        /// can cause up to 2 × 3 = 6 link sends.
        /// </summary>
        private const int CommandAttempts = 2;
        #region Client methods

        /// <summary>
        /// Gets the ADG with the given source and destination
        /// </summary>
        public async Task<GetAddressBlockDataPayload> GetAddressBlock(Address source, Address destination)
        {
            var pdu = new JalrotraConfiguratorPdu(new GetAddressBlockPayload());
            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            // A missing reply (all transport tries failed) becomes a null array through the
            // null-conditional chain, so "no reply" and "malformed reply" both end in the
            // exception below.
            if (!GetAddressBlockDataPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(),
                out GetAddressBlockDataPayload payload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse GetAddressBlockDataPayload");
            }

            return payload;
        }

        /// <summary>
        /// Attempts to set the device to the specified address. Please note that this will not always set the desired address
        /// </summary>
        public async Task<bool> SetNextAvailableAddress(Address source, Address destination, UnicastAddress address)
        {
            var pdu = new JalrotraConfiguratorPdu(new SetNextAvailableAddressPayload(address));
            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            // Reports only whether an ack arrived; the address the device actually chose is not
            // read from the reply, so a caller that needs it has to query the node afterwards.
            var ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }

        public async Task<NetworkSummaryDataPayload> GetNetworkSummary(Address source, Address destination)
        {
            var pdu = new JalrotraConfiguratorPdu(new NetworkSummaryGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            if (!NetworkSummaryDataPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(),
                out NetworkSummaryDataPayload payload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse NetworkSummaryDataPayload");
            }

            return payload;
        }

        public async Task<NodeDataPayload> GetNodeByIndex(Address source, Address destination, int index)
        {
            var pdu = new JalrotraConfiguratorPdu(new NodeGetByIndexPayload(index, 1));

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            // As in GetAddressBlock, both a missing reply and an unparsable one throw here rather
            // than returning a default payload.
            if (!NodeDataPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(),
                out NodeDataPayload textBroadCastPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse NodeDataPayload");
            }

            return textBroadCastPayload;
        }

        public async Task<bool> AddNode(Address source, Address destination, string uuid, UnicastAddress address, string deviceKey, int elements,
            NodeAddFlag flags)
        {
            // The 250 ms pause follows only a reply that was not an ack; an ack leaves the loop at
            // once through continue and the loop test.
            const int polingIntervalMs = 250;
            const int timeoutMs = 10 * 1000;

            var ack = false;

            // The 10 s deadline is checked only at the top of each pass, so a send already in
            // progress finishes first; with up to three 200 ms-spaced transport tries per pass,
            // the real wait can run past 10 s.
            var ackTimeoutSource = new CancellationTokenSource(timeoutMs);
            try
            {
                while (!ack)
                {
                    var token = ackTimeoutSource.Token;
                    // Throws OperationCanceledException once the deadline has passed; the catch
                    // below turns that into a logged false result instead of an exception for the
                    // caller.
                    token.ThrowIfCancellationRequested();

                    // A fresh PDU with the same arguments is built on every pass.
                    var pdu = new JalrotraConfiguratorPdu(new NodeAddPayload(uuid, address, deviceKey, elements, flags));
                    var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                    ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);

                    if (ack)
                    {
                        continue;
                    }

                    await Task.Delay(polingIntervalMs).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Waiting for Add Node Ack timed out");
            }

            return ack;
        }

        public async Task<bool> DeleteNodeFromDatabase(Address source, Address destination, string deviceUUID)
        {
            var ack = false;
            var shouldRetry = true;
            // Loops until an ack arrives, CommandAttempts is used up, or a send gets no reply at
            // all.
            for (var i = 0; i < CommandAttempts && shouldRetry; i++)
            {
                if (i > 0)
                {
                    // i is zero-based, so "retry attempt 1" is the second send.
                    Log.Info($"Retry command from the wrapper, retry attempt {i}");
                }

                var pdu = new JalrotraConfiguratorPdu(new NodeDeletePayload(deviceUUID));

                var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
                // Retries only when a reply arrived but was not an ack; a null reply means the
                // transport tries were already spent, so the loop stops. Example: first reply is a
                // non-ack → second attempt; second reply is null → stop and return false.
                shouldRetry = !ack && response != null;
            }

            return ack;
        }

        public async Task<int> GetControlPasscode(Address source, Address destination)
        {
            var pdu = new JalrotraConfiguratorPdu(new ControlPincodeDataGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            if (!ControlPincodeDataPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(),
                out ControlPincodeDataPayload controlPincodeDataPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse ControlPincodeDataPayload");
            }

            // The passcode is returned as the parsed integer, while the setter below takes bytes
            // and converts them itself.
            var passcode = controlPincodeDataPayload.Passcode;

            return passcode;
        }

        public async Task<bool> SetControlPinCode(Address source, Address destination, byte[] pincode)
        {
            // BitConverter.ToInt32 reads only the first four bytes of pincode, in the machine's
            // byte order, and throws ArgumentException if fewer than four are given; on a
            // little-endian machine {0x01,0x00,0x00,0x00} becomes 1.
            var pdu = new JalrotraConfiguratorPdu(new ControlPincodeDataSetPayload(BitConverter.ToInt32(pincode, 0)));

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            var ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);

            return ack;
        }

        public async Task<bool> DeprovisionNetwork(Address source, Address destination)
        {
            // Sent once on top of the transport retries; false covers both no reply and a reply
            // that is not a configurator ack.
            var pdu = new JalrotraConfiguratorPdu(new DeprovisionNetworkPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }

        public async Task<bool> RequestProxyToken(Address source, Address destination)
        {
            // The proxy token request and release below follow the same single-attempt pattern and
            // report only whether a configurator ack came back.
            var pdu = new JalrotraConfiguratorPdu(new RequestProxyTokenPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }

        public async Task<bool> RelinquishProxyToken(Address source, Address destination)
        {
            var pdu = new JalrotraConfiguratorPdu(new RelinquishProxyTokenPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraConfigurator.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }


        /// <summary>
        /// Gets the device flags 
        /// </summary>
        public async Task<DeviceFlagsDataPayload> GetDeviceFlags(Address source, Address destination)
        {
            // From here on, requests are wrapped as node-model PDUs and most acks are parsed with
            // the node AckPayload rather than the configurator one.
            var pdu = new JalrotraNodePdu(new DeviceFlagsGetPayload());
            var data = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            // A null reply is checked explicitly because the payload below is built by its
            // constructor, not through TryParse, so there is no parse result to fall back on.
            if (data == null)
            {
                throw new BleMeshProxyParseResponseException("No response for DeviceFlagsGetPayload");
            }
            // This reply skips 4 bytes where the other JalrotraNode replies skip OpcodeSize (3).
            return new DeviceFlagsDataPayload(data.Skip(4).ToArray());
        }

        public async Task<FirmwareInformationDataPayload> GetDeviceFirmwareInfo(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new FirmwareInformationGetPayload());

            var data = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            // A null reply flows through as a null array, so TryParse failing covers the no-reply
            // case too.
            var dataPayload = data?.Skip(OpcodeSize)?.ToArray();
            if (!FirmwareInformationDataPayload.TryParse(dataPayload,
                                                         out FirmwareInformationDataPayload firmwareInformationDataPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse FirmwareInformationDataPayload");
            }
            return firmwareInformationDataPayload;
        }

        public async Task<bool> NodeRegistrationConfirmation(Address source, Address destination)
        {
            // Uses the same 250 ms polling and 10 s deadline scheme as AddNode; the deadline is
            // checked only at the start of each pass.
            const int polingIntervalMs = 250;
            const int timeoutMs = 10 * 1000;

            // The same PDU instance is resent on every poll.
            var pdu = new JalrotraNodePdu(new RegistrationConfirmationGetPayload());
            var confirmed = false;

            var confirmationTimeoutSource = new CancellationTokenSource(timeoutMs);
            try
            {
                while (!confirmed)
                {
                    var token = confirmationTimeoutSource.Token;
                    token.ThrowIfCancellationRequested();

                    var data = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                    var dataPayload = data?.Skip(OpcodeSize)?.ToArray();
                    // A reply that does not parse, or that parses with any state other than
                    // Confirmed, keeps the loop polling until the deadline.
                    if (RegistrationConfirmationDataPayload.TryParse(dataPayload, out var confirmationData))
                    {
                        confirmed = confirmationData.State == RegistrationConfirmedState.Confirmed;
                    }

                    if (confirmed)
                    {
                        continue;
                    }

                    await Task.Delay(polingIntervalMs).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Waiting for Registration Confirmation timed out");
            }

            return confirmed;
        }

        public async Task<string> GetSiteLabel(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new SiteLabelGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var dataPayload = response?.Skip(OpcodeSize)?.ToArray();
            if (!SiteLabelDataPayload.TryParse(dataPayload, out SiteLabelDataPayload siteLabelDataPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse SiteLabelDataPayload");
            }

            var label = siteLabelDataPayload.Label;
            return label;
        }

        public async Task<bool> SetSiteLabel(Address source, Address destination, string label)
        {
            // Uses the same two-attempt scheme as DeleteNodeFromDatabase, stopping early on an ack
            // or on a missing reply.
            var devicePreformedAction = false;
            var shouldRetry = true;
            for (var i = 0; i < CommandAttempts && shouldRetry; i++)
            {
                if (i > 0)
                {
                    Log.Info($"Retry command from the wrapper, retry attempt {i}");
                }

                var pdu = new JalrotraNodePdu(new SiteLabelSetPayload(label));
                var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                // Success here means the reply parsed as a node-model ack.
                devicePreformedAction = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
                shouldRetry = !devicePreformedAction && response != null;
            }

            return devicePreformedAction;
        }

        public async Task<byte[]> CurtsyGroupNode(Address source, Address destination)
        {
            var payload = new CurtsyPayload();
            var pdu = new JalrotraNodePdu(payload);
            // Returns the raw reply without parsing it; null means no reply after all transport
            // tries, which CurtsyGroupNodeUntilCancelled treats as lost communication.
            return await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
        }

        public async Task<byte[]> GetConfigurationPasscode(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new ConfigPincodeGetPayload());
            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            var dataPayload = response?.Skip(OpcodeSize)?.ToArray();
            if (!ConfigPincodeDataPayload.TryParse(dataPayload, out ConfigPincodeDataPayload data))
            {
                throw new BleMeshProxyParseResponseException("Could not parse ConfigPincodeDataPayload");
            }

            // Returns the pincode bytes from the parsed payload as they are, whereas the setter
            // converts bytes to an integer before sending.
            return data.Data;
        }

        public async Task<bool> SetConfigurationPinCode(Address source, Address destination, byte[] pincode)
        {
            var devicePreformedAction = false;
            var shouldRetry = true;
            // Converted once before the loop, so a pincode shorter than four bytes throws before
            // anything is sent, and every attempt sends the same value.
            var incomingPincode = BitConverter.ToInt32(pincode, 0);
            for (var i = 0; i < CommandAttempts && shouldRetry; i++)
            {
                if (i > 0)
                {
                    Log.Info($"Retry command from the wrapper, retry attempt {i}");
                }

                var pdu = new JalrotraNodePdu(new ConfigPincodeSetPayload(incomingPincode));
                var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                devicePreformedAction = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
                shouldRetry = !devicePreformedAction && response != null;
            }

            return devicePreformedAction;
        }

        public async Task<JalrotraConfigGATTState> GetJalrotraConfigGATTMode(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new JalrotraConfigGATTModeGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            var data = response?.Skip(OpcodeSize)?.ToArray();
            if (!JalrotraConfigGATTModeDataPayload.TryParse(data, out var jalrotraConfigModeData))
            {
                throw new BleMeshProxyParseResponseException(
                    "Could not parse JalrotraConfigGATTModeDataPayload");
            }

            var state = jalrotraConfigModeData.State;
            return state;
        }

        public async Task<bool> SetJalrotraConfigGATTMode(Address source, Address destination, JalrotraConfigGATTState state)
        {
            // Same retry scheme as SetSiteLabel: at most CommandAttempts sends, stopping on an ack
            // or a missing reply.
            var devicePreformedAction = false;
            var shouldRetry = true;

            for (var i = 0; i < CommandAttempts && shouldRetry; i++)
            {
                if (i > 0)
                {
                    Log.Info($"Retry command from the wrapper, retry attempt {i}");
                }

                var pdu = new JalrotraNodePdu(new JalrotraConfigGATTModeSetPayload(state));
                var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

                devicePreformedAction = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
                shouldRetry = !devicePreformedAction && response != null;
            }

            return devicePreformedAction;
        }

        public async Task<bool> RestoreDefaultSettings(Address source, Address destination)
        {
            // Single attempt beyond the transport retries; the caller only learns whether a node
            // ack came back.
            var pdu = new JalrotraNodePdu(new RestoreDefaultSettingsPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }

        public async Task<SiteIdentifier> GetSiteIdentifier(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new SiteIdentifierGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            var dataPayload = response?.Skip(OpcodeSize)?.ToArray();
            if (!SiteIdentifierDataPayload.TryParse(dataPayload, out SiteIdentifierDataPayload siteIdentifierDataPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse SiteIdentifierDataPayload");
            }

            var siteIdentifier = siteIdentifierDataPayload.SiteIdentifier;
            return siteIdentifier;
        }

        public async Task<bool> SetSiteIdentifier(Address source, Address destination, SiteIdentifier siteIdentifier)
        {
            // Single attempt; a false result does not say whether the reply was missing or was not
            // an ack.
            var pdu = new JalrotraNodePdu(new SiteIdentifierSetPayload(siteIdentifier));

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }

        public async Task<TestModeState> GetTestMode(Address source, Address destination)
        {
            var pdu = new JalrotraNodePdu(new TestModeGetPayload());

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var dataPayload = response?.Skip(OpcodeSize)?.ToArray();
            // Both a missing reply and an unparsable one throw, so callers always get a parsed
            // state on return.
            if (!TestModeDataPayload.TryParse(dataPayload, out TestModeDataPayload textBroadCastPayload))
            {
                throw new BleMeshProxyParseResponseException("Could not parse TestModeState");
            }

            var state = textBroadCastPayload.State;
            return state;
        }

        public async Task<bool> SetTestMode(Address source, Address destination, TestModeState state)
        {
            var pdu = new JalrotraNodePdu(new TestModeSetPayload(state));

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);

            var ack = JalrotraNode.AckPayload.TryParse(response?.Skip(OpcodeSize)?.ToArray(), out _);
            return ack;
        }
        #endregion

        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public string DeviceUUID { get; set; }
        public virtual event Action<ConnectionState> ConnectionStateChanged;
        /// <summary>
        /// Set true when CurtsyGroupNodeUntilCancelled starts and false by ResetCurtsy;
        /// StopCurtsyAndStayConnected uses it to stop waiting when no loop is running.
        /// </summary>
        public bool IsCurtsying { get; private set; }
        /// <summary>
        /// Reads the backing field instead of BtLink, so it does not create the link; it reflects
        /// the link's running sequence number rather than the constructor value.
        /// </summary>
        public int AppSequenceNumber => _btLink.SequenceNumber;
        /// <summary>
        /// Every request in this class goes through this property, so the link is created on first
        /// use.
        /// </summary>
        public BleMeshProxyLink BtLink
        {
            get
            {
                if (_btLink == null)
                {
                    // Built from the stored keys and the constructor's sequence number; the
                    // communication handler is attached only here, so a link supplied through the
                    // setter gets no handler from this class.
                    _btLink = InitBleAdapter(BleDevice, SequenceNumber);
                    _btLink.CommunicationStateChanged += OnCommunicationStateChanged;
                }

                return _btLink;
            }
            protected set
            {
                // The setter fills only an empty slot; once a link exists, later assignments are
                // logged and ignored, so a client never switches links.
                if (_btLink == null)
                {
                    _btLink = value;
                    return;
                }

                Log.Info("Ble Mesh Proxy Client has an unexpected link");
            }
        }
        /// <summary>
        /// Maps the link's bool signal to the two states Communicating and Disconnected; subclasses
        /// can override it to react differently.
        /// </summary>
        protected virtual void OnCommunicationStateChanged(bool canCommunicate)
        {
            if (canCommunicate)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Communicating);
            }
            else
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
            }
        }
        /// <summary>
        /// Device the link is created for and reset to in ConnectAsync.
        /// </summary>
        protected BleDeviceBase BleDevice;
        /// <summary>
        /// Initial sequence number handed to the link when it is created; later values live in the
        /// link.
        /// </summary>
        protected readonly int SequenceNumber;
        /// <summary>
        /// Serves both as the connection retry count passed to Connect and as the number of
        /// transport tries per access message.
        /// </summary>
        const int NumberOfRetries = 3;
        /// <summary>
        /// The keys and IV index are kept by reference as passed and forwarded to the link when it
        /// is created.
        /// </summary>
        protected byte[] NetworkKey;
        protected byte[] ApplicationConfigurationKey;
        protected byte[] ApplicationControlKey;
        protected byte[] DeviceKey;
        protected byte[] IvIndex;
        /// <summary>
        /// Non-null only while WaitForDisconnect is waiting; DisconnectAsync signals it if it is
        /// present.
        /// </summary>
        private AutoResettingFuture<bool> DisconnectionFuture;
        /// <summary>
        /// Created for each curtsy loop, cancelled by CancelCurtsy, then disposed and cleared by
        /// ResetCurtsy.
        /// </summary>
        private CancellationTokenSource _groupDeviceCurtsyTokenSource;
        /// <summary>
        /// While true, the curtsy loop keeps running but sends nothing; only ResetCurtsy clears it.
        /// </summary>
        private bool _isCurtsyingPaused;
        /// <summary>
        /// Handshake flag: StopCurtsyAndStayConnected clears it and waits, and the loop sets it at
        /// the end of each pass, which confirms that a pass has run after the pause took effect.
        /// </summary>
        private bool _curtsyCompleted;
        private BleMeshProxyLink _btLink;
        private static readonly ILog Log = LogProvider.For<BleMeshProxyClient>();

        public virtual async Task ConnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Connecting);

            // The link is reset to BleDevice before connecting, so a reconnect starts from this
            // client's device.
            BtLink.ResetDevice(BleDevice);
            await BtLink.Connect(NumberOfRetries).ConfigureAwait(false);
            // Connected is raised only when the link reports that it can communicate; on failure
            // the method logs and returns without throwing or raising another state itself.
            if (BtLink.IsCommunicating)
            {
                Log.Info("Connected to BLE Mesh Proxy device");
                ConnectionStateChanged?.Invoke(ConnectionState.Connected);

                // The MTU result is only logged; zero or less is treated as no size reported.
                var mtu = await BleDevice.RequestMaxMtu().ConfigureAwait(false);
                if (mtu > 0)
                {
                    Log.Info($"Android Mtu Size {mtu}");
                }

                // Fetches the IV index right after connecting, before the caller sends any
                // requests.
                await BtLink.GetIvIndex().ConfigureAwait(false);
            }
            else
            {
                Log.Info("Failed to Connect to BLE Mesh Proxy device");
            }
        }

        private const ModelId OutputModelIdTrackingCommon = ModelId.TrackingCommon;
        private const ModelId OutputModelIdTrackingSensor = ModelId.TrackingSensor;
        private const ModelId OutputModelIdTrackingSwitch = ModelId.TrackingSwitch;

        private const ModelId SwitchModelIdOnOff = ModelId.SwitchOnOff;
        private const ModelId SwitchModelIdLevel = ModelId.SwitchLevel;
        private const ModelId SensorModelId = ModelId.Sensor;

        /// <summary>
        /// Model ids at or above this value are treated as vendor models by the opcode-length
        /// helpers below.
        /// </summary>
        private const int VendorModelIdStart = 0x03460000;

        /// <summary>
        /// LC, Microphone and Occupancy get their own PDU wrappers; every other model id falls back
        /// to the LightLCSetupServer PDU. DidAckFromModelId mirrors this mapping, so a new case
        /// belongs in both switches.
        /// </summary>
        private AccessPdu PduFromModelId(ModelId modelId, BaseSIGPayload payload)
        {
            switch (modelId)
            {
                case ModelId.LC:
                    return new JalrotraLCPdu(payload);
                case ModelId.Microphone:
                    return new JalrotraMicrophonePdu(payload);
                case ModelId.Occupancy:
                    return new JalrotraOccupancyPdu(payload);
                default:
                    return new LightLCSetupServerPdu(payload);
            }
        }

        /// <summary>
        /// Gives the number of leading reply bytes GetDeviceProperty strips: the node opcode length
        /// for vendor models, otherwise the LightLCPropertyStatus opcode length.
        /// </summary>
        private int GetOpcodeLengthFromModelId(ModelId modelId)
        {
            if ((int)modelId >= VendorModelIdStart)
            {
                return Opcode.JalrotraNode.ToBytes().Length;
            }

            return Opcode.LightLCPropertyStatus.ToBytes().Length;
        }

        /// <summary>
        /// For set replies, vendor-model replies lose the node opcode length, while other replies
        /// keep all their bytes and reach LightLCSetupServer.PropertyStatusPayload.TryParse with
        /// the opcode still in place.
        /// </summary>
        private int SetOpcodeLengthFromModelId(ModelId modelId)
        {
            if ((int)modelId >= VendorModelIdStart)
            {
                return Opcode.JalrotraNode.ToBytes().Length;
            }

            return 0;
        }

        /// <summary>
        /// Chooses the ack parser for the same three model ids as PduFromModelId; any other model
        /// counts as acked when the reply parses as a property status payload.
        /// </summary>
        private bool DidAckFromModelId(ModelId modelId, byte[] data)
        {
            switch (modelId)
            {
                case ModelId.LC:
                    return JalrotraLC.AckPayload.TryParse(data, out _);
                case ModelId.Microphone:
                    return JalrotraMicrophone.AckPayload.TryParse(data, out _);
                case ModelId.Occupancy:
                    return JalrotraOccupancy.AckPayload.TryParse(data, out _);
                default:
                    return LightLCSetupServer.PropertyStatusPayload.TryParse(data, out _);
            }
        }

        /// <summary>
        /// DeviceSettingDefinition.ByProperty supplies the request payload, the model id and the
        /// decoder; a property missing from the table throws before anything is sent.
        /// </summary>
        public async Task<int> GetDeviceProperty(Address source, Address destination, DeviceProperty deviceProperty)
        {
            if (!DeviceSettingDefinition.ByProperty.ContainsKey(deviceProperty))
            {
                throw new BleMeshProxyParseResponseException($"Get device property {deviceProperty} not implemented");
            }

            var settingDef = DeviceSettingDefinition.ByProperty[deviceProperty];
            var payload = settingDef.GetPayload();
            var modelId = settingDef.ModelId;
            var pdu = PduFromModelId(modelId, payload);

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            // The strip length depends on the model id, so vendor and non-vendor replies are
            // decoded from different offsets.
            var dataPayload = response.Skip(GetOpcodeLengthFromModelId(modelId)).ToArray();

            // Decoding of the stripped bytes is left entirely to the setting definition.
            return settingDef.ValueFromResponse(dataPayload);
        }

        public async Task<bool> SetDeviceProperty(Address source, Address destination, DeviceProperty deviceProperty, int value)
        {
            if (!DeviceSettingDefinition.ByProperty.ContainsKey(deviceProperty))
            {
                throw new BleMeshProxyParseResponseException($"Set device property {deviceProperty} not implemented");
            }

            var settingDef = DeviceSettingDefinition.ByProperty[deviceProperty];
            // The setting definition turns the integer into its request payload; the reply is only
            // checked for an ack, not read back.
            var payload = settingDef.SetPayloadFromValue(value);
            var modelId = settingDef.ModelId;
            var pdu = PduFromModelId(modelId, payload);

            var response = await SendAccessMessageAsync(pdu, source, destination).ConfigureAwait(false);
            var dataPayload = response.Skip(SetOpcodeLengthFromModelId(modelId)).ToArray();

            return DidAckFromModelId(modelId, dataPayload);
        }

        public async Task<CompositionDataPage0> GetCompositionDataPage0(Address source, Address destination)
        {
            var pdu = new CompositionDataPage0Pdu();

            // Bluetooth Mesh configuration messages are secured with the device key, which is why
            // this call and the other configuration calls pass encryptWithApplicationKey as false.
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);
            // Only one leading byte is removed before the composition payload parses the rest.
            const int byteOffset = 1;
            var extractedData = data?.Skip(byteOffset)?.ToArray();
            var payload = new CompositionDataPage0Payload(extractedData);

            return payload.CompositionDataPage0;
        }

        public async Task<AppKeyStatusPayload> ConfigAppKeyAdd(Address source, Address destination, byte[] applicationKey,
                                                               ApplicationKeyType keyType)
        {
            // The three bytes pack the network key index and the application key index, 12 bits
            // each, as the mesh AppKey Add message expects; all zeros selects index 0 for both.
            var appKeyBytes = new byte[] { 0x00, 0x00, 0x00 };

            // If we are sending a control app key, the index must be 1 to match the IDb
            if (keyType == ApplicationKeyType.controlAppKey)
            {
                // Read little-endian, 00 10 00 is 0x001000: the low 12 bits give network key index
                // 0 and the next 12 bits give application key index 1.
                appKeyBytes = new byte[] { 0x00, 0x10, 0x00 };
            }

            var pdu = new ConfigAppKeyAddPdu(new AppKeyAddPayload(appKeyBytes, applicationKey));

            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            // The whole reply goes to TryParse with no bytes removed; a missing or unparsable
            // reply throws, and a parsed one is returned without further checks.
            var parsed = AppKeyStatusPayload.TryParse(data, out AppKeyStatusPayload response);
            if (!parsed)
            {
                throw new BleMeshProxyParseResponseException("Could not parse AppKeyStatusPayload");
            }

            return response;
        }

        public async Task<bool> ResetNode(Address source, Address destination)
        {
            var pdu = new ConfigNodeResetPdu();
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            // Returns true whenever the reply parses; the parsed status itself is not examined.
            return NodeResetStatusPayload.TryParse(data, out NodeResetStatusPayload response);
        }

        #region ProxyConfigurationPdu
        public async Task<ProxyFilterStatusPdu> SendProxyMessageAsync(ProxyConfigurationPdu payload, Address source)
        {
            // Proxy configuration messages bypass SendAccessMessageAsync and get their own three
            // tries.
            const int proxyMessageAttempts = 3;

            for (int i = 0; i < proxyMessageAttempts; i++)
            {
                // Each attempt asks the link for a proxy request and waits for its filter status
                // reply.
                var (success, proxyResponse) = await BtLink.SendProxyRequestAsync(payload, source, true).ConfigureAwait(false);

                if (success && !(proxyResponse is null))
                {
                    if (i > 0)
                    {
                        // i is zero-based, so "attempt # 1" is the second try.
                        Log.Info($"ProxyConfig Pdu: App request attempt # {i}");
                    }
                    return proxyResponse;
                }

                // Only a missing response moves the link's sequence number forward before the next
                // try; a response that arrived but was reported unsuccessful is retried with the
                // sequence number unchanged.
                if (proxyResponse is null)
                {
                    BtLink.UpdateSequenceNumber();
                }

                await Task.Delay(200).ConfigureAwait(false);
            }

            // Null after three failed tries; the two wrappers below turn that into an exception.
            return null;
        }

        public async Task<ProxyFilterStatusPdu> SetProxyFilter(Address source)
        {
            // With an inclusion list the proxy forwards only messages for listed addresses, so
            // AddProxyFilterAddress has to follow for the client to receive anything.
            var payload = new SetProxyFilterPdu(FilterType.InclusionList);
            var response = await SendProxyMessageAsync(payload, source).ConfigureAwait(false);

            if (response is null)
            {
                throw new BleMeshProxyParseResponseException("No response to Set Proxy Filter");
            }

            return response;
        }

        public async Task<ProxyFilterStatusPdu> AddProxyFilterAddress(Address source, Address addressToAdd)
        {
            // Sends a single-address list; adding several addresses takes one call each.
            var addresses = new List<Address> { addressToAdd };
            var payload = new ProxyFilterAddAddressPdu(addresses);
            var response = await SendProxyMessageAsync(payload, source).ConfigureAwait(false);

            if (response is null)
            {
                throw new BleMeshProxyParseResponseException("No response to Add Proxy Filter Address");
            }

            return response;
        }
        #endregion
        #region GeneralModelPdus
        /// <summary>
        /// Gets the switch broadcast group to which the switch will track switches
        /// </summary>
        public async Task<ModelPublicationStatusPayload> GetSwitchBroadcastAddress(Address source,
                                                                                    Address destination,
                                                                                    UnicastAddress destinationElement)
        {
            // Queries the SwitchOnOff model's publication only, although SetSwitchBroadcastAddress
            // also writes the SwitchLevel model.
            return await GetBroadcastAddress(source, destination, destinationElement, ModelId.SwitchOnOff).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the sensor broadcast group to which the switch will track sensors
        /// </summary>
        public async Task<ModelPublicationStatusPayload> GetSensorBroadcastAddress(Address source,
                                                                                    Address destination,
                                                                                    UnicastAddress destinationElement)
        {
            return await GetBroadcastAddress(source, destination, destinationElement, ModelId.Sensor).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the broadcast group address corresponding to the given modelId
        /// </summary>
        async Task<ModelPublicationStatusPayload> GetBroadcastAddress(Address source,
                                                                        Address destination,
                                                                        UnicastAddress destinationElement,
                                                                        ModelId modelId)
        {
            // The publication query names the element and model; the destination is the node that
            // handles the configuration request.
            var pdu = new ModelPublicationGetPdu(new ModelPublicationGetPayload(destinationElement, modelId));

            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);
            var success = ModelPublicationStatusPayload.TryParse(data, out ModelPublicationStatusPayload payload);
            // A reply that parses but carries any status other than Success also throws, so
            // callers only ever get successful publication states.
            if (!success || payload.Status != ProfileStatusCode.Success)
            {
                throw new BleMeshProxyParseResponseException("Could not parse ModelPublicationStatusPayload");
            }

            return payload;
        }

        /// <summary>
        /// Sets the switch publish address of the LC and occupancy elements
        /// </summary>
        public async Task<bool> SetSwitchBroadcastAddress(Address source,
                                                            Address destination,
                                                            UnicastAddress destinationElement,
                                                            Address publishAddress)
        {
            // OnOff and Level are set to the same address one after the other; both sets are sent
            // before either reply is checked, so a failed first set does not stop the second.
            var pdu = new ModelPublicationSetPdu(new ModelPublicationSetPayload(destinationElement, publishAddress, ModelId.SwitchOnOff));
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            pdu = new ModelPublicationSetPdu(new ModelPublicationSetPayload(destinationElement, publishAddress, ModelId.SwitchLevel));
            var data2 = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            var result = ModelPublicationStatusPayload.TryParse(data, out ModelPublicationStatusPayload payload);
            var result2 = ModelPublicationStatusPayload.TryParse(data2, out ModelPublicationStatusPayload payload2);

            // True only if both replies parse and both report Success.
            return result && result2 && payload.Status == ProfileStatusCode.Success && payload2.Status == ProfileStatusCode.Success;
        }

        /// <summary>
        /// Sets the switch publish address of the mic elements
        /// </summary>
        public async Task<bool> SetSensorBroadcastAddress(Address source,
                                                            Address destination,
                                                            UnicastAddress destinationElement,
                                                            Address publishAddress)
        {
            var pdu = new ModelPublicationSetPdu(new ModelPublicationSetPayload(destinationElement, publishAddress, ModelId.Sensor));
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            // A missing reply, a parse failure or a non-Success status all give false.
            return ModelPublicationStatusPayload.TryParse(data, out ModelPublicationStatusPayload payload) && payload.Status == ProfileStatusCode.Success;
        }
        #endregion
        #region Subscription
        /// <summary>
        /// Replaces one model's subscription list on one element with exactly the given addresses,
        /// throwing on the first reply that fails to parse.
        /// </summary>
        async Task ReplaceSubscriptions(Address source,
                                         Address destination,
                                         UnicastAddress destinationElement,
                                         ModelId modelId,
                                         List<Address> addresses)
        {
            if (addresses.Count > 0)
            {
                var first = addresses.First();

                // Overwrite replaces the whole list with the first address, and the Adds then
                // append the rest; this order matters because an Add sent before the Overwrite
                // would be wiped. Example: [A,B,C] → Overwrite A, Add B, Add C → {A,B,C}.
                var pdu = new ModelSubscriptionOverwritePdu(new ModelSubscriptionOverwritePayload(destinationElement, first, modelId));
                var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);
                // Only whether the reply parses is checked here, not the status inside it.
                var success = ModelSubscriptionStatusPayload.TryParse(data, out ModelSubscriptionStatusPayload payload);
                if (!success)
                {
                    throw new BleMeshProxyParseResponseException($"Could not parse ModelPublicationStatusPayload while attempting to overwrite subscriptions to {modelId}");
                }

                foreach (var address in addresses.Skip(1))
                {
                    var pdu2 = new ModelSubscriptionAddPdu(new ModelSubscriptionAddPayload(destinationElement, address, modelId));
                    var data2 = await SendAccessMessageAsync(pdu2, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);
                    var success2 = ModelSubscriptionStatusPayload.TryParse(data2, out ModelSubscriptionStatusPayload payload2);
                    if (!success2)
                    {
                        throw new BleMeshProxyParseResponseException($"Could not parse ModelPublicationStatusPayload while attempting to add a subscription to {modelId}");
                    }
                }
            }
            else
            {
                // An empty list clears all subscriptions instead, because Overwrite needs an
                // address to write.
                var response = await ModelDeleteAllSubscriptions(source, destination, destinationElement, modelId).ConfigureAwait(false);
                if (!response)
                {
                    throw new BleMeshProxyParseResponseException($"Could not clear subscriptions of model {ModelId.TrackingCommon}");
                }
            }
        }

        /// <summary>
        /// Sets the normal state tracker addresses of the switch
        /// </summary>
        public async Task SetSubscriptions(Address source,
                                                Address destination,
                                                UnicastAddress primaryElementAddress,
                                                List<Address> switchTrackingAddresses,
                                                List<Address> sensorTrackingAddresses)
        {
            // Concat keeps duplicates and order. Example: switch [G1,G2] and sensor [G3] give the
            // common model [G1,G2,G3]; a group in both lists would be sent twice, once as the
            // Overwrite or Add and again as an Add.
            var addresses = switchTrackingAddresses.Concat(sensorTrackingAddresses).ToList();

            // The secondary element is the next unicast address after the primary; for example,
            // primary index 0x0100 gives 0x0101.
            var secondaryElementAddress = new UnicastAddress(primaryElementAddress.Index + 1);
            // The four replacements run in sequence, and a failure throws out of this method,
            // leaving earlier replacements applied and later ones unsent.
            await ReplaceSubscriptions(source,
                                        destination,
                                        secondaryElementAddress,
                                        ModelId.TrackingCommon,
                                        addresses).ConfigureAwait(false);

            // TrackingSwitch is replaced on both the primary and the secondary element with the
            // same list, while TrackingSensor is replaced only on the secondary.
            await ReplaceSubscriptions(source,
                                        destination,
                                        primaryElementAddress,
                                        ModelId.TrackingSwitch,
                                        switchTrackingAddresses).ConfigureAwait(false);

            await ReplaceSubscriptions(source,
                                        destination,
                                        secondaryElementAddress,
                                        ModelId.TrackingSwitch,
                                        switchTrackingAddresses).ConfigureAwait(false);

            await ReplaceSubscriptions(source,
                                        destination,
                                        secondaryElementAddress,
                                        ModelId.TrackingSensor,
                                        sensorTrackingAddresses).ConfigureAwait(false);
        }

        #region Sensor
        public async Task<List<State>> GetSensorStates(Address source, Address destinationElement)
        {
            var pdu = new DescriptorGetPdu(new DescriptorGetPayload());

            // Uses the application key, but is the only call here that passes false for
            // ifApplicationKeyUseConfigurationKey.
            var data = await SendAccessMessageAsync(pdu, source, destinationElement, ifApplicationKeyUseConfigurationKey: false).ConfigureAwait(false);
            var success = DescriptorStatusPayload.TryParse(data, out var payload);
            if (!success)
            {
                throw new BleMeshProxyParseResponseException($"Could not parse DescriptorStatusPayload");
            }

            // Only the State of each descriptor is kept; the other descriptor fields are dropped.
            var result = payload.Descriptors.Select(d => d.State).ToList();
            return result;
        }

        public async Task<HashSet<GroupAddress>> GetSensorSubscriptions(Address source,
            Address destination,
            UnicastAddress destinationElement)
        {
            return await SIGModelSubscriptionList(source,
                destination,
                destinationElement,
                ModelId.TrackingSensor).ConfigureAwait(false);
        }

        public async Task<HashSet<GroupAddress>> GetSwitchSubscriptions(Address source,
            Address destination,
            UnicastAddress destinationElement)
        {
            return await SIGModelSubscriptionList(source,
                destination,
                destinationElement,
                ModelId.TrackingSwitch).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a model's subscription list and returns only its group addresses.
        /// </summary>
        async Task<HashSet<GroupAddress>> SIGModelSubscriptionList(Address source,
            Address destination,
            UnicastAddress destinationElement,
            ModelId modelId)
        {
            var pdu = new SIGModelSubscriptionGetPdu(new SIGModelSubscriptionGetPayload(destinationElement, modelId));
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);

            var success = SIGModelSubscriptionListPayload.TryParse(data, out SIGModelSubscriptionListPayload payload);
            if (!success)
            {
                throw new BleMeshProxyParseResponseException("Could not parse SIGModelSubscriptionListPayload");
            }

            var addresses = new HashSet<GroupAddress>();
            foreach (var address in payload.Addresses)
            {
                // Non-group entries in the list are skipped, and the HashSet drops repeats.
                if (GroupAddress.IsGroupAddress(address))
                {
                    // Each GroupAddress is rebuilt from the address's string form.
                    addresses.Add(new GroupAddress(address.ToString()));
                };
            }

            return addresses;
        }

        async Task<bool> ModelDeleteAllSubscriptions(Address source, Address destination, UnicastAddress destinationElement, ModelId modelId)
        {
            var pdu = new ModelSubscriptionDeleteAllPdu(new ModelSubscriptionDeleteAllPayload(destinationElement, modelId));
            var data = await SendAccessMessageAsync(pdu, source, destination, encryptWithApplicationKey: false).ConfigureAwait(false);
            var success = ModelSubscriptionStatusPayload.TryParse(data, out ModelSubscriptionStatusPayload payload);
            // True whenever the reply parses, whatever status it carries.
            return success;
        }
        #endregion
        #endregion
        public virtual async Task DisconnectAsync()
        {
            // Raises Disconnecting, awaits the link, then raises Disconnected, so handlers see
            // both states in that order.
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnecting);
            await BtLink.Disconnect().ConfigureAwait(false);
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);

            // Wakes a pending WaitForDisconnect; with no waiter, nothing is signalled or
            // remembered.
            if (!(DisconnectionFuture is null))
            {
                DisconnectionFuture.SignalEvent(true);
            }
        }

        /// <summary>
        /// Waits up to 1500 ms for DisconnectAsync to signal; a disconnect that finished before
        /// this call started is not seen, so the wait then just times out.
        /// </summary>
        public async Task WaitForDisconnect()
        {
            if (!(DisconnectionFuture is null))
            {
                // Only one waiter at a time: a second concurrent call throws instead of replacing
                // the first waiter's future.
                throw new ArgumentException("DisconnectionFuture is expected to be default");
            }

            DisconnectionFuture = new AutoResettingFuture<bool>();
            var cancellationToken = new CancellationTokenSource(1500);
            try
            {
                await DisconnectionFuture
                    .ExpectEvent(cancellationToken.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A timeout is logged, not thrown, so the caller cannot tell from the return
                // whether the disconnect was signalled.
                Log.Error("Timed out waiting for disconnection");
            }
            finally
            {
                // Cleared in all cases so that the next call can create a new future.
                DisconnectionFuture = null;
            }
        }

        /// <summary>
        /// Only stores its arguments; no link is created and no connection is made until BtLink is
        /// first read.
        /// </summary>
        public BleMeshProxyClient(BleDeviceBase device, byte[] networkKey,
            byte[] applicationConfigurationKey, byte[] applicationControlKey, byte[] deviceKey, byte[] ivIndex, int sequenceNumber)
        {
            BleDevice = device;
            SequenceNumber = sequenceNumber;
            NetworkKey = networkKey;
            ApplicationConfigurationKey = applicationConfigurationKey;
            ApplicationControlKey = applicationControlKey;
            DeviceKey = deviceKey;
            IvIndex = ivIndex;
        }
        /// <summary>
        /// Builds a new link from the stored keys each time it is called; BtLink calls it once and
        /// caches the result.
        /// </summary>
        public BleMeshProxyLink InitBleAdapter(BleDeviceBase device, int sequenceNumber)
        {
            return new BleMeshProxyLink(device, IvIndex, NetworkKey,
                ApplicationConfigurationKey, ApplicationControlKey, DeviceKey, sequenceNumber);
        }
        public async Task<byte[]> SendAccessMessageAsync(AccessPdu pdu, Address source, Address destination, bool encryptWithApplicationKey = true, bool ifApplicationKeyUseConfigurationKey = true)
        {
            // Up to NumberOfRetries (3) tries with 200 ms between failures, so a request that gets
            // no reply costs about 3 link round trips plus 400–600 ms of waiting.
            for (var i = 0; i < NumberOfRetries; i++)
            {
                var (success, meshData) =
                    await BtLink.SendAccessRequestAsync(pdu, source, destination, encryptWithApplicationKey, ifApplicationKeyUseConfigurationKey).ConfigureAwait(false);

                // Success requires both the link's flag and non-null data; a successful send with
                // no data is retried.
                if (success && !(meshData is null))
                {
                    if (i > 0)
                    {
                        Log.Info($"Access Pdu: App request attempt # {i}");
                    }
                    return meshData;
                }

                // Unlike SendProxyMessageAsync, a failed access try does not move the sequence
                // number forward here.
                await Task.Delay(200).ConfigureAwait(false);
            }

            // Null tells callers that every try failed; most methods above pass it on to TryParse,
            // which turns it into false or an exception.
            return null;
        }

        public async Task<bool> CurtsyGroupNodeUntilCancelled(Address source, Address destination, TimeSpan curtsyInterval)
        {
            IsCurtsying = true;
            // lastCurtsy starts at the current time, so the first curtsy is sent only after one
            // full interval; with a 2 s interval, the first send happens on the first 100 ms pass
            // after 2 s.
            var lastCurtsy = DateTime.Now;
            // A new token source is created on each call, replacing the field's previous reference
            // without disposing it here.
            _groupDeviceCurtsyTokenSource = new CancellationTokenSource();
            var token = _groupDeviceCurtsyTokenSource.Token;
            var cancelledByUser = false;
            try
            {
                while (true)
                {
                    // Cancellation from CancelCurtsy is noticed here, at the start of each pass.
                    token.ThrowIfCancellationRequested();

                    var attemptCurtsyTime = DateTime.Now;
                    // The gap must strictly exceed curtsyInterval and the loop must not be paused;
                    // otherwise the pass just sleeps.
                    if (attemptCurtsyTime - lastCurtsy > curtsyInterval && !_isCurtsyingPaused)
                    {
                        lastCurtsy = attemptCurtsyTime;
                        var groupCurtsyResponse = await CurtsyGroupNode(source, destination).ConfigureAwait(false);
                        // A null reply ends the loop with a false result, marking lost
                        // communication rather than a user cancel.
                        if (groupCurtsyResponse == null)
                        {
                            Log.Error("Cannot communicate with device during curtsy");
                            break;
                        }
                    }

                    // Set on every pass, whether or not a curtsy was sent, which lets
                    // StopCurtsyAndStayConnected confirm that the loop has moved past its current
                    // step.
                    _curtsyCompleted = true;
                    // The delay is not tied to the token, so a cancel takes effect within about
                    // 100 ms, or after a send that is already in progress.
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Info("Curtsy canceled successfully");
                // Only a cancel produces true; a lost device or any other exception returns false.
                cancelledByUser = true;
            }
            catch (Exception e)
            {
                // Other exceptions are logged and swallowed, so the method itself does not fault.
                Log.Error($"Exception during group device curtsy: {e}");
            }
            finally
            {
                // Runs on every exit path, clearing IsCurtsying, the token source and the pause
                // flag for the next loop.
                ResetCurtsy();
            }

            return cancelledByUser;
        }

        public void CancelCurtsy()
        {
            // Does nothing when no loop is running; otherwise the loop stops at its next check.
            _groupDeviceCurtsyTokenSource?.Cancel();
        }

        public async Task StopCurtsyAndStayConnected()
        {
            // Pausing leaves the loop running and connected but stops further sends; clearing
            // _curtsyCompleted sets up the wait below.
            _isCurtsyingPaused = true;
            _curtsyCompleted = false;
            // Returns once the loop finishes a pass after the pause was set, or at once if no loop
            // is running, polling every 50 ms.
            while (!_curtsyCompleted && IsCurtsying)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        public void ResetCurtsy()
        {
            IsCurtsying = false;
            // Disposes the current token source, so a later CancelCurtsy sees null and does
            // nothing.
            _groupDeviceCurtsyTokenSource?.Dispose();
            _groupDeviceCurtsyTokenSource = null;
            _isCurtsyingPaused = false;
        }
    }

}
