/*
 * Adapts the nLight link to a device whose traffic passes through a SecurityManager. EncodeTx and
 * DecodeRx call its Encode and Decode, and its handshake runs over this link after a raw 64-byte
 * public-key exchange on the request and response characteristics. A request counts as accepted
 * when a single status notification carries the request's checksum. Writes are split into MtuSize
 * fragments, keep-alives write nothing, and XMODEM packets are sent on the request characteristic
 * and reassembled from the response queue. Status notifications are parsed as RedboxStatus, which
 * every status accessor here relies on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.XModem;


namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class RedboxDeviceLink : NlightBleLink, ISecureBleLink
    {
        private static readonly ILog Log = LogProvider.For<RedboxDeviceLink>();

        public SecurityManager Security { get; private set; }

        /// <summary>
        /// Fragment size passed to FastWrite on every write.
        /// </summary>
        public int MtuSize { get; set; } = 20;
        public byte[] EcdhSharedSecret { get; set; }

        /// <summary>
        /// The cast holds because the OnStatusNotify override stores RedboxStatus. It is null until
        /// the first status notification.
        /// </summary>
        public RedboxStatus RedboxStatus => (RedboxStatus)this._status;

        public RedboxDeviceLink(ZalviRen.Foundation.BluetoothLE.BleDeviceBase device) : base(device)
        {
            this.Security = new SecurityManager(false);
        }

        /// <summary>
        /// The wait starts first so that its queue clear happens before the key is written. The key
        /// is written without EncodeTx.
        /// </summary>
        public async Task<byte[]> ExchangeEcdhKeys(byte[] publicKey, CancellationToken token)
        {
            var responseTask = this.AssemblePublicKeyResponse(token)
                                   .ConfigureAwait(false);

            await this.WriteAsync(NlightBleLink.ServiceId, RequestCharacteristicId, publicKey).ConfigureAwait(false);

            return await responseTask;
        }

        /// <summary>
        /// Collects whole notifications until there are at least 64 bytes, and cancelling the token
        /// ends the wait with an exception. Chunks are never split, so a last chunk that overshoots
        /// causes a throw. With 20-byte chunks the count goes 20, 40, 60, 80 and the call throws;
        /// chunks of 20, 20, 20 and 4 give exactly 64. The queued bytes have already passed through
        /// DecodeRx.
        /// </summary>
        protected async Task<byte[]> AssemblePublicKeyResponse(CancellationToken token)
        {
            this._responseQueue.Clear();
            List<byte> response = new List<byte>();
            while (response.Count < 64)
            {
                var task = this._responseQueue.DequeueAsync(token).ConfigureAwait(false);

                foreach (var b in await task)
                {
                    response.Add(b);
                }

            }

            if (response.Count != 64)
            {
                throw new SensorNetPacketFormatException($"ECDH key too large: {response.Count}");
            }

            return response.ToArray();
        }
        
        protected override void OnStatusNotify(byte[] rawData)
        {
            // Follows the base rule of storing only after a successful parse, but builds
            // RedboxStatus.
            RedboxStatus status = new RedboxStatus();

            try
            {
                status.Parse(rawData);
                this._status = status;
                
                Log.Info("Received new status characteristic: " + rawData.BytesToHex() + "\n" + status.ToString());
            }
            catch (ArgumentException ex)
            {
                Log.Error($"Failed to parse status characteristic: {ex}");
            }
        }
        protected override async Task<bool> CheckRequestStatus(SensorNetPacket requestPacket)
        {
            // Waits for exactly one status notification, with no discovery loop. A status that
            // does not carry this checksum gives false at once, and WaitForResponse reports that
            // as a rejection.
            var expectedChecksum = requestPacket.GetChecksum();

            // Wait for a status update - can throw TimeoutException
            await this.WaitForNotify(NlightBleLink.ServiceId, StatusCharacteristicId, DefaultResponseTimeoutMilliseconds)
                      .ConfigureAwait(false);

            return this.RedboxStatus.AcceptedChecksum(expectedChecksum);
        }

        /// <summary>
        /// Performs the ECDH key exchange in order to derive a secret key for use in encryption
        /// 
        /// This method is to be run manually by the client wanting to secure communications with redbox
        /// </summary>
        public override Task PerformHandshake(CancellationToken token)
        {
            return this.Security.PerformHandshake(this, token);
        }

        /// <summary>
        /// Resets the current handshake
        /// 
        /// This needs to be run manually by the client before a second call to PerformHandshake
        /// </summary>
        public override void ResetHandshake()
        {
            this.Security.Reset();
        }

        /// <summary>
        /// Encodes data for transmission
        /// </summary>
        protected override byte[] EncodeTx(byte[] data)
        {
            return this.Security.Encode(data);
        }

        /// <summary>
        /// Decodes received data
        /// </summary>
        protected override byte[] DecodeRx(byte[] data)
        {
            return this.Security.Decode(data);
        }

        /// <summary>
        /// Re-implemented WriteAsync with MTU-based fragmentation
        /// </summary>
        protected override async Task WriteAsync(Guid serviceId, Guid characteristicId, byte[] data, int offset = 0, int length = -1)
        {
            // Cancellations from FastWrite become TimeoutException. TaskCanceledException is
            // caught first because it derives from OperationCanceledException.
            this.AssertConnectedTo(serviceId, characteristicId);

            try
            {
                var characteristic = this.GetCharacteristicAsync(serviceId, characteristicId);
                
                Log.Info("Writing to characteristic: " + data.BytesToHex());
                
                await characteristic.FastWrite(data, offset, length, this.MtuSize)
                                    .ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                throw new TimeoutException("Writing to characteristic timed out");
            }
            catch(OperationCanceledException ex)
            {
                throw new TimeoutException(ex.Message);
            }
        }

        protected override async Task SendKeepAlive()
        {
            // Completes without writing, so KeepAlivePing still ticks and resets its clock but
            // sends nothing on the link.
            await Task.Delay(0).ConfigureAwait(false);
        }
        
        public async Task<RedboxStatus> WaitForStatus()
        {
            // Wait for a status update - can throw TimeoutException
            await this.WaitForNotify(NlightBleLink.ServiceId, StatusCharacteristicId, DefaultResponseTimeoutMilliseconds);
            
            // If that notification failed to parse, the previously stored status is returned.
            return this.RedboxStatus;
        }

        public async Task SendXModemAsync(XModemPacket xModemPacket)
        {
            // Encoded like SensorNet requests and written through the fragmenting WriteAsync.
            var encoded = this.EncodeTx(xModemPacket.Encode());

            await this.WriteAsync(NlightBleLink.ServiceId, RequestCharacteristicId, encoded).ConfigureAwait(false);
        }
        public async Task<XModemPacket> WaitForXModemPacket(int timeoutMs = 10000)
        {
            var defragger = new XModemDefragmenter();
            // The timeout applies to each fragment on its own, since every pass starts a new
            // delay, so a steady stream can run past timeoutMs in total. Fragments that the
            // defragmenter rejects with ArgumentException are logged and skipped.
            while (!defragger.IsFinished)
            {
                var getFragmentTask = this._responseQueue.DequeueAsync(default(CancellationToken));
                var timeoutTask = Task.Delay(timeoutMs);
                var completedTask = await Task.WhenAny(getFragmentTask, timeoutTask)
                                              .ConfigureAwait(false);

                if (completedTask == getFragmentTask)
                {
                    var fragment = getFragmentTask.Result;
                    try
                    {
                        defragger.Consume(fragment);
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Info($"An error occurred while defragmenting an XMODEM packet: {ex.Message}");
                    }
                }
                else
                {
                    Log.Info("Waiting for valid XMODEM chunks timed out");
                    break;
                }
            }

            // Returned even when the loop ended by timeout, so the caller gets whatever the
            // defragmenter holds at that point.
            return defragger.Packet;
        }
    }
}
