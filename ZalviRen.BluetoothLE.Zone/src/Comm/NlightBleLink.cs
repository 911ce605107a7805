/*
 * Exchanges SensorNet packets with a device over one BLE service. A request packet is encoded and
 * written to the request characteristic. The device's status notifications decide whether the
 * request was accepted, and response notifications are decoded into an async queue that is
 * reassembled into packets until one matches the request or a timeout fires. The notify handlers
 * registered in the constructor are the only writers of the status field and the response queue,
 * while SendRequestAsync and its wait methods read them. A background loop writes keep-alives when
 * no request has been written for a second; StartKeepAlives and StopKeepAlives control it, and
 * Disconnect stops it before closing the link. Encoding, decoding, handshake, status checks and
 * keep-alive sending are virtual so a subclass can replace them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections.Async;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class NlightBleLink : BleLinkBase
    {
        private static readonly ILog Log = LogProvider.For<NlightBleLink>();

        public static readonly Guid ServiceId = Guid.Parse("7fc4c6d5-8fab-452a-9871-8d707c939a6f");
        public static readonly Guid RequestCharacteristicId = Guid.Parse("23fb5a9b-ed2b-46ec-a35f-b0c6767dbc1f");
        public static readonly Guid ResponseCharacteristicId = Guid.Parse("d4a03c36-3708-4234-a7ca-8556d80284f4");
        public static readonly Guid StatusCharacteristicId = Guid.Parse("2eb96cb3-aebb-46cb-97ea-04d291fb47ad");
        public static readonly Guid KeepAliveCharacteristicId = Guid.Parse("6b26a9ac-66ea-11e5-8df9-000af704372d");

        /// <summary>
        /// The one service definition that Connect uses. The request and keep-alive characteristics
        /// are writable, response and status only notify, and only the keep-alive entry passes true
        /// as its last argument.
        /// </summary>
        public static readonly List<BleServiceDefinition> Services = new List<BleServiceDefinition>
        {
            new BleServiceDefinition(ServiceId, new List<BleCharacteristicDefinition>
            {
                new BleCharacteristicDefinition(RequestCharacteristicId, BleCharacteristicProperties.Write | BleCharacteristicProperties.WriteWithoutResponse, false),
                new BleCharacteristicDefinition(ResponseCharacteristicId, BleCharacteristicProperties.Notify, false),
                new BleCharacteristicDefinition(StatusCharacteristicId, BleCharacteristicProperties.Notify, false),
                new BleCharacteristicDefinition(KeepAliveCharacteristicId, BleCharacteristicProperties.Write | BleCharacteristicProperties.WriteWithoutResponse, true)
            })
        };

        /// <summary>
        /// Holds the latest status that parsed successfully; a payload that fails to parse leaves
        /// the previous value in place. It is null until the first status notification arrives, so
        /// readers wait on the status characteristic first, as CheckRequestStatus does.
        /// </summary>
        protected IBtStatusCharacteristic _status;
        public BtStatus BtStatus => (BtStatus)this._status;

        /// <summary>
        /// Holds decoded response notifications in arrival order. It is cleared at the start of
        /// each wait so that chunks from earlier traffic are not read as the new response.
        /// </summary>
        protected AsyncQueue<byte[]> _responseQueue;
        
        /// <summary>
        /// StartKeepAlives replaces this whenever it starts a loop, because a cancelled source
        /// cannot be reused. StopKeepAlives cancels it, and the loop checks it between 100 ms
        /// sleeps.
        /// </summary>
        private CancellationTokenSource _keepAliveTokenSource = new CancellationTokenSource();
        private Task KeepAliveTask { get; set; }
        private readonly TimeSpan _keepAliveInterval = new TimeSpan(0,0,1);
        /// <summary>
        /// Time of the last request or keep-alive write. It starts at DateTime.MinValue, so the
        /// first keep-alive check on a communicating link sends at once.
        /// </summary>
        private DateTime _lastRequestWrite { get; set; }
        
        public NlightBleLink(BleDeviceBase device) : base(device)
        {
            this._responseQueue = new AsyncQueue<byte[]>();
            
            // Registered at construction, so every status and response notification goes through
            // the two handlers below.
            this.AddNotifyHandler(StatusCharacteristicId, this.OnStatusNotify);
            this.AddNotifyHandler(ResponseCharacteristicId, this.OnResponseNotify);
        }
        
        /// <summary>
        /// Parses into a fresh object and stores it only after Parse returns, so _status never
        /// holds a half-parsed value. Only ArgumentException is caught; any other parse error
        /// leaves the handler.
        /// </summary>
        protected virtual void OnStatusNotify(byte[] rawData)
        {
            IBtStatusCharacteristic status = new BtStatus();

            try
            {
                status.Parse(rawData);
                this._status = status;
                
                Log.Info("Received new status characteristic: " + rawData.BytesToHex());
            }
            catch (ArgumentException ex)
            {
                Log.Error($"Failed to parse status characteristic: {ex}");
            }
        }
        private void OnResponseNotify(byte[] rawData)
        {
            if (rawData != null)
            {
                // Decoding happens before queueing, so every reader of the queue sees decoded
                // bytes, and only DecodeRx deals with the transport encoding.
                byte[] decoded = this.DecodeRx(rawData);
                this._responseQueue.Enqueue(decoded);
                
                Log.Info("Received new response characteristic: " + rawData.BytesToHex());
            }
            else
            {
                Log.Error("Received NULL response characteristic!!!");
            }
        }
        
        /// <summary>
        /// Dummy handshake keeps subclasses from having to implement it
        /// </summary>
        public virtual Task PerformHandshake(CancellationToken token) => Task.Run(() => { });

        /// <summary>
        /// Dummy handshake reset keeps subclasses from having to implement it
        /// </summary>
        public virtual void ResetHandshake() { }

        /// <summary>
        /// Dummy encoding function that simply returns data.  Subclasses can override, e.g. to encrypt.
        /// </summary>
        protected virtual byte[] EncodeTx(byte[] data) => data;

        /// <summary>
        /// Dummy decoding function that simply returns data.  Subclasses can override, e.g. to decrypt.
        /// </summary>
        protected virtual byte[] DecodeRx(byte[] data) => data;
        
        public async Task SendRequestAsync(SensorNetRequest request)
        {
            Log.Info(new string('=', 30) + " START " + new string('=', 30));

            SensorNetPacket requestPacket = request.Packet;
            SensorNetRequestOptions requestOptions = request.Options;

            // The wait starts before the write. Its synchronous part clears the response queue, so
            // chunks arriving after the request goes out are kept rather than wiped.
            var responseTask = this.WaitForResponse(requestPacket, requestOptions)
                                   .ConfigureAwait(false);

            Log.Info($"{DateTime.Now}:  Writing SensorNet request:  {requestPacket}");
            var encodedRequestBytes = this.EncodeTx(requestPacket.GetBytes());
            await this.WriteAsync(ServiceId, RequestCharacteristicId, encodedRequestBytes).ConfigureAwait(false);

            // Recording the write time holds off keep-alive writes for the next second while the
            // request is in flight.
            this._lastRequestWrite = DateTime.Now;
                        
            // A false result becomes the TimeoutException below. A TimeoutException from the
            // status wait, or a write failure, reaches the caller as thrown.
            Tuple<bool, SensorNetPacket> response = await responseTask;
            
            if (response.Item1)
            {
                Log.Info($"{DateTime.Now}:  Request successfully completed{(response.Item2 == null ? " without a response" : "")}.");
                Log.Info(new string('=', 31) + " END " + new string('=', 31));

                request.SetResponse(response.Item2);
            }
            else
            {
                Log.Info($"{DateTime.Now}:  Request failed.");
                Log.Info(new string('=', 31) + " END " + new string('=', 31));

                throw new TimeoutException("Couldn't get proper response");
            }
        }

        /// <summary>
        /// Returns (true, packet) for a final response, and (false, null) when the status rejects
        /// the request or the timeout expires. One token covers all AssembleResponsePacket calls
        /// together, not each call.
        /// </summary>
        private async Task<Tuple<bool, SensorNetPacket>> WaitForResponse(SensorNetPacket request, SensorNetRequestOptions options)
        {
            this._responseQueue.Clear();
            
            SensorNetPacket response = null;

            try
            {
                // Make sure the nIO-BT is ready for more RS-485 traffic
                bool requestAccepted = await this.CheckRequestStatus(request)
                                                 .ConfigureAwait(false);
                
                Log.Info($"{DateTime.Now}:  Request {(requestAccepted ? "accepted" : "rejected")}");

                if (!requestAccepted)
                {
                    return new Tuple<bool, SensorNetPacket>(false, null);
                }

                Log.Info($"{DateTime.Now}:  Waiting for response...");

                // Later flags win. With both DefaultPacketTimeout and ScanCompletedForJotAddition
                // set, the timeout is 60000 ms; with none of the three set, it stays at
                // DefaultResponseTimeoutMilliseconds.
                int timeout = DefaultResponseTimeoutMilliseconds;

                if (options.HasFlag(SensorNetRequestOptions.DefaultPacketTimeout))
                {
                    timeout = 5000;
                }

                if (options.HasFlag(SensorNetRequestOptions.KeepOpenOnAddressNack))
                {
                    timeout = JotConnectionTimeout;
                }
                if (options.HasFlag(SensorNetRequestOptions.ScanCompletedForJotAddition))
                {
                    timeout = 60000;
                }
                
                // keep pulling responses until we find one that matches our request (timeouts will break out of the loop)
                var cts = new CancellationTokenSource(timeout);
                // Keep reading until a packet is a final response (an accepted ACK or a matching
                // reply); a packet for another request is skipped, and the timeout ends the wait.
                while(response == null || !(((options & SensorNetRequestOptions.AcceptAckAsFinalResponse) > 0 && response.IsAck) || response.IsResponseTo(request, options)))
                {
                    // Each call starts reassembly afresh from the queue. A packet that is neither
                    // an accepted ACK nor a response to the request is dropped, and the loop reads
                    // on.
                    response = await this.AssembleResponsePacket(cts.Token)
                                         .ConfigureAwait(false);
                } 
            }
            catch(OperationCanceledException ex)
            {
                // AssembleResponsePacket reports an expired token or a failed assembly by throwing
                // OperationCanceledException, which lands here.
                Log.Info($"{DateTime.Now}:  Timed out waiting for response");
                return new Tuple<bool, SensorNetPacket>(false, null);
            }

            // Response is either an ACK or a matching response packet (or an EOT, with the new jot addition process)
            if (((options & SensorNetRequestOptions.AcceptAckAsFinalResponse) > 0 && response.IsAck ) ||
                response.IsResponseTo(request, options))
            {
                return new Tuple<bool, SensorNetPacket>(true, response);
            }
            
            Log.Info($"{DateTime.Now}:  Invalid response ({response}) to request ({request})");
            return new Tuple<bool, SensorNetPacket>(false, null);
        }
        
        /// <summary>
        /// First waits for a BT status update, then parses it for a match with the provided request.
        /// </summary>
        /// <exception cref="TimeoutException">Thrown if no status update is received within DefaultResponseTimeoutMilliseconds</exception>
        protected virtual async Task<bool> CheckRequestStatus(SensorNetPacket requestPacket)
        {
            // Matches only by subject: the loop ends when a status reports the request's subject
            // as its last one, and that status's AckedPacket is the result. Trace: a discovering
            // status sets the flag; the next status with LastSubject Invalid clears it and keeps
            // waiting; a later status whose LastSubject equals the subject breaks out. Any other
            // status just waits for the next notification, and each wait has its own
            // DefaultResponseTimeoutMilliseconds.
            var expectedSubject = requestPacket.Subject;
            var waitForDiscovery = false;

            while (true)
            {
                // Wait for a status update - can throw TimeoutException
                await this.WaitForNotify(ServiceId, StatusCharacteristicId, DefaultResponseTimeoutMilliseconds)
                          .ConfigureAwait(false);

                // If we were in discovery and still are, keep waiting
                if (this.BtStatus.IsDiscovering)
                {
                    waitForDiscovery = true;

                    Log.Info($"{DateTime.Now}:  nIO-BT in discovery, waiting for completion before a retry...");
                }
                else if(waitForDiscovery && this.BtStatus.LastSubject == SensorNetSubject.Invalid)
                {
                    waitForDiscovery = false;
                } 
                // Done waiting for discovery to complete, check the last subject
                else if (this.BtStatus.LastSubject == expectedSubject)
                {
                    break;
                }
            }

            return this.BtStatus.AckedPacket;
        }

        private async Task<SensorNetPacket> AssembleResponsePacket(CancellationToken token)
        {
            var responseChunks = new List<IList<byte>>();
            // The stream reads over the chunk list, so each chunk added below becomes input for
            // the next ConsumeToValidPacket call.
            var responseStream = new SegmentStream(responseChunks);
            var responseReader = new SensorNetStreamReader(responseStream);

            // The check runs again after every added chunk, so a packet split across several
            // notifications is complete once its last chunk arrives.
            while (!responseReader.ConsumeToValidPacket())
            {
                try
                {
                    var nioData = await this._responseQueue
                                            .DequeueAsync(token)
                                            .ConfigureAwait(false);
                    responseChunks.Add(nioData);
                }
                catch (TaskCanceledException ex)
                {
                    // The token comes from WaitForResponse. Bytes already gathered may still hold
                    // a full packet, and the CanReadPacket check below gets one last try at them.
                    Log.Info($"{DateTime.Now}:  Waiting for valid packet chunks timed out");
                    break;
                }
            }

            if (responseReader.CanReadPacket)
            {
                var response = responseReader.ReadPacket();
                Log.Info($"{DateTime.Now}:  Assembled response: {response}");
                return response;
            }
            
            Log.Info($"{DateTime.Now}:  Failed to assemble valid packet");
            
            // WaitForResponse treats this the same as a timeout.
            throw new OperationCanceledException("Couldn't read a valid packet from the response queue");
        }

        /// <summary>
        /// Wakes every 100 ms. While the link is communicating and more than one second has passed
        /// since the last write, it sends one keep-alive and resets the clock. Example: a request
        /// written at t=0 with nothing after it gives keep-alives near t=1.1 s, then about 2.2 s,
        /// and so on.
        /// </summary>
        private async Task KeepAlivePing()
        {
            while(true)
            {
                await Task.Delay(100).ConfigureAwait(false);
                if (this._keepAliveTokenSource.Token.IsCancellationRequested) break;
                if (!this.IsCommunicating) continue;
                
                var timeSinceLastRequestWrite = (DateTime.Now - this._lastRequestWrite);
                if (timeSinceLastRequestWrite > this._keepAliveInterval)
                {
                    try
                    {
                        await this.SendKeepAlive()
                                  .ConfigureAwait(false);
                        this._lastRequestWrite = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        // The write time is not updated on failure, so the next 100 ms tick tries
                        // again.
                        Log.Error($"Could not get or write to keep alive characteristic. Message: {ex.Message}");
                    }
                }
            }
            
            Log.Info($"{DateTime.Now}:  Stopped keep alives");
        }
        
        protected virtual async Task SendKeepAlive()
        {
            // A single zero byte is the whole payload, and it bypasses EncodeTx.
            byte[] keepAliveBytes = new byte[1];

            Log.Info($"{DateTime.Now}:  Sending keep-alive...");

            await this.WriteAsync(ServiceId, KeepAliveCharacteristicId, keepAliveBytes).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Base connection function
        /// Attempts to connect using the full list of services
        /// </summary>
        public async Task Connect(int connectionAttempts = 1)
        {
            // A link that is already communicating returns at once. Only
            // ConnectionFailureException and BleConnectionFailureException cause a retry; the last
            // attempt rethrows, and any other exception ends the loop on the first throw. With 3
            // attempts, failures at i=0 and i=1 retry and a failure at i=2 is rethrown. A count of
            // 0 or less runs no attempt and returns without connecting.
            if (this.IsCommunicating) return;

            for (int i = 0; i < connectionAttempts; i++)
            {
                var isLastAttempt = i == connectionAttempts - 1;

                if (i > 0)
                {
                    Log.Info($"{DateTime.Now}:  Retrying connection (Attempt {i + 1}/{connectionAttempts})");
                }

                try
                {
                    await this.Connect(Services, JotConnectionTimeout)
                              .ConfigureAwait(false);
                }   
                catch (ConnectionFailureException ex)
                {
                    if (isLastAttempt)
                    {
                        throw ex;
                    }

                    continue;
                }
                catch(BleConnectionFailureException ex)
                {
                    if(isLastAttempt)
                    {
                        throw ex;
                    }

                    continue;
                }

                // Reached only after a successful connect, which ends the retries.
                break;   
            }
        }
        
        public override async Task Disconnect()
        {
            // The keep-alive loop is stopped and awaited before the base disconnect runs, so no
            // keep-alive write is in progress when it starts.
            await this.StopKeepAlives().ConfigureAwait(false);
            await base.Disconnect().ConfigureAwait(false);
        }

        public async Task StopKeepAlives()
        {
            // KeepAlivePing sees the cancel at its next 100 ms check. The await below waits for
            // that, including any keep-alive write already under way.
            this._keepAliveTokenSource.Cancel();
            if (this.KeepAliveTask != null && 
                this._keepAliveTokenSource.IsCancellationRequested && 
                !this.KeepAliveTask.IsCompleted)
            {
                await this.KeepAliveTask.ConfigureAwait(false);
            }
            
            // Clearing the task lets a later StartKeepAlives create a new loop.
            this.KeepAliveTask = null;
        }
        public void StartKeepAlives()
        {
            // Only one loop runs at a time; calling this again while a task exists does nothing.
            if (this.KeepAliveTask != null) return;

            this._keepAliveTokenSource = new CancellationTokenSource();
            this.KeepAliveTask = Task.Run(this.KeepAlivePing, this._keepAliveTokenSource.Token);
        }
    }
}
