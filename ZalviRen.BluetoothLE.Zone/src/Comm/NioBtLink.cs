using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections.Async;

using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using System.Collections.Concurrent;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class NioBtLink : BleConnectionManagerBase
    {
        public static readonly Guid ServiceId = Guid.Parse("7fc4c6d5-8fab-452a-9871-8d707c939a6f");
        public static readonly Guid RequestCharacteristicId = Guid.Parse("23fb5a9b-ed2b-46ec-a35f-b0c6767dbc1f");
        public static readonly Guid ResponseCharacteristicId = Guid.Parse("d4a03c36-3708-4234-a7ca-8556d80284f4");
        public static readonly Guid StatusCharacteristicId = Guid.Parse("2eb96cb3-aebb-46cb-97ea-04d291fb47ad");
        public static readonly Guid KeepAliveCharacteristicId = Guid.Parse("6b26a9ac-66ea-11e5-8df9-000af704372d");
        
        static readonly List<BleServiceDefinition> Services = new List<BleServiceDefinition>
        {
            new BleServiceDefinition(ServiceId, new Dictionary<Guid, BleCharacteristicProperties>()
            {
                {RequestCharacteristicId, BleCharacteristicProperties.WriteWithoutResponse | BleCharacteristicProperties.Write},
                {ResponseCharacteristicId, BleCharacteristicProperties.Read | BleCharacteristicProperties.Notify},
                {StatusCharacteristicId, BleCharacteristicProperties.Read | BleCharacteristicProperties.Notify},
                {KeepAliveCharacteristicId, BleCharacteristicProperties.WriteWithoutResponse | BleCharacteristicProperties.Write},
            })
        };

        public BtStatus Status { get; private set; }
        private static Task KeepAliveTask { get; set; }
        private DateTime _lastRequestWrite { get; set; }

        private CancellationTokenSource _keepAliveTokenSource = new CancellationTokenSource();
        private static CancellationTokenSource _runningKeepAliveTokenSource;
        private CancellationTokenSource _requestTokenSource = new CancellationTokenSource();
        private readonly TimeSpan _keepAliveInterval = new TimeSpan(0, 0, 1);


        public NioBtLink(BleDeviceBase device) 
            : base(device)
        {
            //
            // Listen for the Status Notify once we create the instance
            //      
            _responseQueue = new AsyncQueue<byte[]>();
            // Handlers are registered in the constructor so status and response notifications that
            // arrive before a request is awaited are still captured.
            this.AddNotifyHandler(StatusCharacteristicId, OnStatusNotify);
            this.AddNotifyHandler(ResponseCharacteristicId, OnResponseNotify);
        }
        
        private void OnStatusNotify(byte[] rawData)
        {
            Status = BtStatus.Parse(rawData);
        }

        private void OnResponseNotify(byte[] rawData)
        {
            // Notifications are queued as separate chunks; a single response packet may span
            // several chunks and is stitched together later.
            _responseQueue.Enqueue(rawData);
        }

        public async Task SendRequestAsync(SensorNetRequest request)
        {       
            SensorNetPacket requestPacket = request.Packet;
            SensorNetRequestOptions options = request.Options;

            //
            // Setup to handle the response
            //
            _requestTokenSource = new CancellationTokenSource();
            var requestTokenSource = _requestTokenSource;
            var responseTask = this.WaitForResponse(requestPacket, options).ConfigureAwait(false);
            
            //
            // Send the request out over the BT GATT service
            //
            try
            {
                await this.WriteAsync(NioBtLink.ServiceId, NioBtLink.RequestCharacteristicId, requestPacket.GetBytes()).ConfigureAwait(false);
            }
            catch
            {
                requestTokenSource.Cancel();
                throw;
            }
            // Every request write resets the keep-alive timer, so pings go out only after a second
            // with no other traffic.
            _lastRequestWrite = DateTime.Now;

            // 
            // Wait for the response, the BG response doesn't happen
            //   until after the full process completes which can be 
            //   much longer than the Notification limit of a second.
            //
            var responseData = await responseTask;

            if (responseData.Item1)
            {
                request.SetResponse(responseData.Item2);
            }
            else
            {
                throw new TimeoutException("Couldn't get proper response");
            }
        }

        private AsyncQueue<byte[]> _responseQueue;

        //
        // Very compex sequence of events here, best for BLE
        //   notifications to be as small as possible, ideally
        //   one packet at a time.
        //
        // Problem: BT Notifications only reliably support one
        //   second of notifications, and our 
        //   response is often well past one second.
        //
        //   (1) We get the status notifications within the time limit.
        //   (2) Our response comes back later, depending on the request.
        //
        // This method should wait for everything to
        //   succeed and stitch all the individual responses
        //   together if needed.
        //
        private async Task<Tuple<bool, SensorNetPacket>> WaitForResponse(SensorNetPacket request, SensorNetRequestOptions options)
        {
            // Clearing here discards chunks left over from an earlier request, so they cannot be
            // taken as this request's reply.
            _responseQueue.Clear();

            var requestToken = _requestTokenSource.Token;
            SensorNetPacket response = null;

            try
            {
                if (!await this.CheckRequestStatus(request.Subject).ConfigureAwait(false))
                {
                    return new Tuple<bool, SensorNetPacket>(false, null);
                }

                if (options.HasFlag(SensorNetRequestOptions.DontReadResponse))
                {
                    return new Tuple<bool, SensorNetPacket>(true, null);
                }

                do {
                    requestToken.ThrowIfCancellationRequested();
                    response = await this.AssembleResponsePacket().ConfigureAwait(false);
                } while (response == null || !response.IsResponseTo(request, options));

            }
            catch (OperationCanceledException)
            {
                // This is thrown when no valid packet arrives within the chunk timeout and is
                // reported as a failed response, which SendRequestAsync turns into a
                // TimeoutException.
                return new Tuple<bool, SensorNetPacket>(false, null);
            }

            if (response.IsResponseTo(request, options))
            {
                return new Tuple<bool, SensorNetPacket>(true, response);
            }
            else
            {
                return new Tuple<bool, SensorNetPacket>(false, null);
            }
        }
        
        //
        // Wait for a single status response
        //  The request is finished up when we get a SensorNetStatus
        //    notification indicating that our operation AckedPacket
        //  Needs to report true so that when we go out to read
        //    from the RESPONSE characteristic we don't wait forever
        //
        private async Task<bool> CheckRequestStatus(SensorNetSubject expectedSubject)
        {
            bool waitForDiscovery = false;
            var requestToken = _requestTokenSource.Token;

            // Status notifications that arrive while discovery is running are ignored, and so is
            // the first one after it ends; the subject is checked only on later notifications. The
            // loop has no timeout of its own.
            while (true)
            {
                await this.WaitForNotify(ServiceId, StatusCharacteristicId).ConfigureAwait(false);
                requestToken.ThrowIfCancellationRequested();

                if (Status.IsDiscovering)
                {
                    waitForDiscovery = true;
                }
                else if (waitForDiscovery)
                {
                    waitForDiscovery = false;
                }
                else
                {
                    if (Status.LastSubject == expectedSubject)
                    {
                        break;
                    }
                }
            }

            // True only when the device acknowledged the packet whose subject matched.
            return Status.AckedPacket;
        }

        //
        // Return when we the Status reports that discovering is complete
        //
        private async Task<bool> CheckRequestStatus_old(SensorNetSubject expectedSubject)
        {
            var waitForDiscovery = false;

            while (true)
            {
                await this.WaitForNotify(ServiceId, StatusCharacteristicId).ConfigureAwait(false);

                if (Status.IsDiscovering)
                {
                    waitForDiscovery = true;
                }
                else
                {
                    if (waitForDiscovery)
                    {
                        // Discovery ended while we were waiting, so the
                        // request is aborted.
                        return false;
                    }

                    //
                    // For BLE the Notify finishes off when it sees a Subject
                    //   match because the hand held device should watch for it.
                    //
                    if (Status.LastSubject == expectedSubject)
                    {
                        break;
                    }
                }
            }

            return Status.AckedPacket;
        }

        //
        // The stream performs a Read and Skip operation
        //   waiting for a valid packet to show up
        //
        // Note, the Service may take multiples of 1 second to respond
        //
        private async Task<SensorNetPacket> AssembleResponsePacket(int timeoutMs = 1000)
        {
            var responseChunks = new List<IList<byte>>();
            var responseBundle = new SegmentStream(responseChunks);
            var responseReader = new SensorNetStreamReader(responseBundle);

            // Chunks are added until the reader finds a valid packet; each wait is limited to
            // timeoutMs, which is one second by default.
            while (!responseReader.ConsumeToValidPacket())
            {
                var getChunkTask = _responseQueue.DequeueAsync();
                var timeoutTask = Task.Delay(timeoutMs);
                var firstCompletedTask = await Task.WhenAny(getChunkTask, timeoutTask).ConfigureAwait(false);

                if (firstCompletedTask != getChunkTask)
                {
                    // On a timeout, whatever chunks were gathered are still checked below for a
                    // complete packet.
                    break;
                }

                var chunkOfData = getChunkTask.Result;
                responseChunks.Add(chunkOfData);
            }

            if (responseReader.CanReadPacket)
            {
                return responseReader.ReadPacket();
            }
            else
            {
                throw new OperationCanceledException("Couldn't read a valid packet from the response queue");
            }
        }

        private async Task KeepAlivePing()
        {
            var keepAliveData = new byte[1];

            //
            // This loop runs periodically and watches for 
            //  the cancellation request, then exits rather
            //  than waiting on Task.Delay forever
            //
            while (true)
            {
                // The short delay lets the loop notice cancellation within about 0.1 s, instead of
                // sleeping for the whole keep-alive interval.
                await Task.Delay(100).ConfigureAwait(false);// 0.1 shutdown

                if (_keepAliveTokenSource.Token.IsCancellationRequested)
                {
                    break;
                }

                if (this.IsCommunicating)
                {
                    var elapsed = DateTime.Now - _lastRequestWrite;

                    if (elapsed > _keepAliveInterval)
                    {
                        try
                        {
                            // A one-byte write to the keep-alive characteristic; a failed write
                            // leaves the timer unchanged, so the ping is retried on the next pass.
                            await this.WriteAsync(NioBtLink.ServiceId, NioBtLink.KeepAliveCharacteristicId, keepAliveData).ConfigureAwait(false);
                            _lastRequestWrite = DateTime.Now;
                        }
                        catch (Exception)
                        {
                            // Swallow write exception during keep alive
                        }
                    }
                }
            }
        }
        
        public async Task Connect(int connectionAttempts = 1)
        {
            // Only ConnectionFailureException causes a retry; the last failure is rethrown, and a
            // count of zero or less returns without ever connecting.
            for (int attempt = 0; attempt < connectionAttempts; attempt++)
            {
                try
                {
                    await base.Connect(Services).ConfigureAwait(false);
                    this.StartKeepAlives();
                }
                catch (ConnectionFailureException cfe)
                {
                    if (attempt == connectionAttempts - 1)
                    {
                        throw cfe;
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }
        }

        public override async Task Disconnect(bool andReconnect = false)
        {
            // A disconnect that is meant to reconnect leaves the ping loop running.
            if (!andReconnect)
            {
                await this.StopKeepAlives().ConfigureAwait(false);
            }

            await base.Disconnect(andReconnect).ConfigureAwait(false);
        }

        /// <summary>
        /// KeepAliveTask is static, so this stops and clears the ping loop shared by all link
        /// instances.
        /// </summary>
        public async Task StopKeepAlives()
        {
            _keepAliveTokenSource.Cancel();
            _runningKeepAliveTokenSource?.Cancel();

            if (KeepAliveTask != null && _keepAliveTokenSource.IsCancellationRequested && !KeepAliveTask.IsCompleted)
            {
                await KeepAliveTask.ConfigureAwait(false);
            }

            KeepAliveTask = null;

        }

        public void StartKeepAlives()
        {
            // Only one ping loop is started while the static task exists; a new token source is
            // created because a cancelled one cannot be reused.
            if (KeepAliveTask == null)
            {
                _keepAliveTokenSource = new CancellationTokenSource();
                _runningKeepAliveTokenSource = _keepAliveTokenSource;
                KeepAliveTask = Task.Run(new Func<Task>(KeepAlivePing), _keepAliveTokenSource.Token);
            }
        }
    }
}
