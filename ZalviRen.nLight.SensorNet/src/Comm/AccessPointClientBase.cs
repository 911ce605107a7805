/*
 * Turns device operations into SensorNetPacket requests and feeds them through one queue to an
 * abstract, transport-specific sender. The public send overloads all build a packet whose source
 * is AccessPointId and end in QueuePacketAsync, which enqueues a SensorNetRequest and awaits its
 * completion. ConsumeSensorNetQueue, started by StartRequests, takes requests one at a time, hands
 * each to SendPriorityRequestAsync and resends after timeouts. StartRequests, PauseRequests and
 * StopRequests steer that loop through two shared futures and two flags. The higher-level methods
 * build on this for labels, status, settings, firmware download, group and trigger-effect tables,
 * metadata, GFX files and scene selector presets, often reading before writing or paging through
 * chunks until a terminal reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZalviRen.nLight.Firmware;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.SensorNet.Devices;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.EnOcean;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Repeater;
using ZalviRen.nLight.SensorNet.Packets.Scenes;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Packets.Gfx;
using ZalviRen.nLight.SensorNet.Packets.IndoorPositioning;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Collections.Async;
using ZalviRen.Utils.Text;
using ZalviRen.Utils.Threading;

namespace ZalviRen.nLight.SensorNet.Comm
{
    /// <summary>
    /// Derived classes supply only SendPriorityRequestAsync, the step that actually puts a request
    /// on the transport. Everything else here builds packets, queues them and reads replies.
    /// Queuing starts blocked, so nothing can be sent until the derived class calls StartRequests.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class AccessPointClientBase
    {
        #region Sensor Network Client Framework

        private static readonly ILog Log = LogProvider.For<AccessPointClientBase>();
        /// <summary>
        /// Every AirEcyPacket request below uses this option. All of those requests are addressed
        /// to DeviceId.AirGatewayAlias, not to the device they concern, which travels inside the
        /// payload instead.
        /// </summary>
        private static SensorNetRequestOptions DefaultAirEcyPacketOptions = SensorNetRequestOptions.FiveSecondTimeout;

        /// <summary>
        /// Extra attempts after a TimeoutException before the request is failed. With 3, tries
        /// climbs 1, 2, 3 with a resend each time and the request fails when tries reaches 4, so
        /// one request goes out at most four times.
        /// </summary>
        private const int SensorNetRetries = 3;
        private const SensorNetRequestOptions DefaultRequestOptions = SensorNetRequestOptions.None;

        /// <summary>
        /// Chunk size in bytes for GFX file transfers. Reads ask for at most this many bytes per
        /// packet. Writes split the data into pieces of this length, so each chunk offset is 16
        /// times its index.
        /// </summary>
        private const byte MaxFileReadSize = 16;
        /// <summary>
        /// Pause in milliseconds after scene deletes, after each preset line written or fetched,
        /// and after a recall.
        /// </summary>
        private const int GFX_PAUSE_DELAY = 500;
        /// <summary>
        /// Pause in milliseconds after a GFX file create, and the base of the 2500 ms pause after a
        /// file write is committed.
        /// </summary>
        private const int GFX_PAUSE_ON_CREATE_OR_WRITE = 2000;
        /// <summary>
        /// Used only in the error messages of ReadGFXWallSettingsAsync. FileOperations sends the
        /// same file name as its own literal when isWallpod is set.
        /// </summary>
        private const string VirtualDeviceFile = "virtdev.bin";

        /// <summary>
        /// Pending requests. QueuePacketAsync fills it, ConsumeSensorNetQueue takes requests out
        /// one at a time, and AbortAllRequests drains it.
        /// </summary>
        private AsyncQueue<SensorNetRequest> _requestQueue = new AsyncQueue<SensorNetRequest>();
        /// <summary>
        /// Set only while StopRequests is waiting. The consumer loop treats a non-null value as the
        /// stop signal and signals it back once the loop has exited.
        /// </summary>
        AutoResettingFuture<bool> _stopRequestsFuture ;
        /// <summary>
        /// Non-null while a pause is requested. The loop waits on it at the top of each iteration.
        /// StartRequests or StopRequests signal it and clear it to release the loop.
        /// </summary>
        AutoResettingFuture<bool> _requestsPausedFuture ;
        /// <summary>
        /// True while the loop is processing, false while it is parked on a pause or has exited.
        /// StartRequests checks it so it never starts a second loop.
        /// </summary>
        bool _sensorNetQueueRunning = false;
        /// <summary>
        /// Starts true, so QueuePacketAsync rejects packets until StartRequests clears it.
        /// StopRequests sets it again.
        /// </summary>
        bool _blockPacketQueuing = true;
        /// <summary>
        /// Byte buffer filled by ReadAndCopyToBuffer. Both GFX file readers clear it first and
        /// build their result from it, so only one file read per client may run at a time.
        /// </summary>
        private List<byte> _responseFile = new List<byte>();

        /// <summary>
        /// This method is for internal use by the transport-specific Sensor Net Client.  
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected abstract Task SendPriorityRequestAsync(SensorNetRequest request);

        /// <summary>
        /// Event raised if a change request has completed.
        /// </summary>
        public event EventHandler<ChangeRequestEventArgs> ChangeRequestCompleted = (a, b) => { };

        /// <summary>
        /// The DeviceId of the Access Point this client communicates with.
        /// </summary>
        public DeviceId AccessPointId { get; private set; }

        /// <summary>
        /// Stores the access point id and nothing else. Requests stay blocked until the derived
        /// class calls StartRequests.
        /// </summary>
        protected AccessPointClientBase(DeviceId accessPointId)
        {
            AccessPointId = accessPointId;
        }

        /// <summary>
        /// Enables the derived client to notify the framework that a change has occurred
        /// </summary>
        /// <param name="args"></param>
        protected void NotifyChangeRequestCompleted(ChangeRequestEventArgs args)
        {
            // The event starts with a no-op handler, so raising it needs no null check even when
            // nobody has subscribed.
            ChangeRequestCompleted(this, args);
        }

        /// <summary>
        /// Send a SensorNetPacket to the Access Point.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="payloadChunks"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(SensorNetSubject subject, params IList<byte>[] payloadChunks)
        {
            // Overloads without a destination address the access point itself. All of them funnel
            // into the packet overload and from there into the queue.
            return SendRequestAsync(AccessPointId, subject, SensorNetRequestOptions.None, payloadChunks);
        }

        /// <summary>
        /// Send a SensorNetPacket to the Access Point.
        /// </summary>
        /// <param name="subject">The subject of the SensorNetPacket.</param>
        /// <param name="options">The request options.</param>
        /// <param name="payloadChunks"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(SensorNetSubject subject, SensorNetRequestOptions options, params IList<byte>[] payloadChunks)
        {
            return SendRequestAsync(AccessPointId, subject, options, payloadChunks);
        }

        /// <summary>
        /// Send a SensorNetPacket to a device directly connected to the Access Point.
        /// </summary>
        /// <param name="destinationId">The ID of the device to receive the request.</param>
        /// <param name="subject">The subject of the SensorNetPacket.</param>
        /// <param name="payloadChunks"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(DeviceId destinationId, SensorNetSubject subject, params IList<byte>[] payloadChunks)
        {
            return SendRequestAsync(destinationId, subject, SensorNetRequestOptions.None, payloadChunks);
        }

        /// <summary>
        /// Send a SensorNetPacket to a device directly connected to the Access Point.
        /// </summary>
        /// <param name="destinationId">The ID of the device to receive the request.</param>
        /// <param name="subject">The subject of the SensorNetPacket.</param>
        /// <param name="options">The request options.</param>
        /// <param name="payloadChunks"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(DeviceId destinationId, SensorNetSubject subject, SensorNetRequestOptions options = SensorNetRequestOptions.None, params IList<byte>[] payloadChunks)
        {
            // The access point is the source id of every packet built here, whatever the
            // destination.
            var packet = new SensorNetPacket(destinationId, AccessPointId, subject, payloadChunks);
            return SendRequestAsync(packet, options);
        }

        /// <summary>
        /// Send an ACK back to the AP to release any channels waiting on an ACK response.
        /// </summary>
        /// <param name="ackedSubject"></param>
        /// <param name="payloadChunks"></param>
        /// <returns></returns>
        protected Task SendAckAsync(SensorNetSubject ackedSubject, params IList<byte>[] payloadChunks)
        {
            // An ack is fire-and-forget: the caller does not wait for a reply to it.
            var ackOptions = SensorNetRequestOptions.DontWaitForResponse;
            // The acked subject byte goes first and the caller's chunks follow. For example,
            // acking GetMetaData with a device id sends the subject byte followed by the id bytes.
            var permalist = new List<IList<byte>> { new[] { (byte)ackedSubject } };
            permalist.AddRange(payloadChunks);
            return SendRequestAsync(SensorNetSubject.Ack, ackOptions, permalist.ToArray());
        }

        /// <summary>
        /// Send a SensorNetPacket to the Access Point.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="payload"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(SensorNetSubject subject, ImmutableBinaryChunk payload, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            return SendRequestAsync(AccessPointId, subject, payload, options);
        }

        /// <summary>
        /// Send a SensorNetPacket to the specified Device.
        /// </summary>
        /// <param name="destinationId"></param>
        /// <param name="subject"></param>
        /// <param name="payload"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public Task<SensorNetPacket> SendRequestAsync(DeviceId destinationId, SensorNetSubject subject, ImmutableBinaryChunk payload, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            var packet = new SensorNetPacket(destinationId, AccessPointId, subject, payload);
            return SendRequestAsync(packet, options);
        }

        public Task SendBroadcastAsync(SensorNetSubject subject, ImmutableBinaryChunk payload)
        {
            // Broadcasts go to GlobalBroadcastID without waiting for a response, so the returned
            // task signals only that the send was handled.
            const SensorNetRequestOptions options = SensorNetRequestOptions.DontWaitForResponse;
            return SendRequestAsync(DeviceId.GlobalBroadcastID, subject, payload, options);
        }

        public Task SendBroadcastAsync(SensorNetSubject subject, params IList<byte>[] payloadChunks)
        {
            const SensorNetRequestOptions options = SensorNetRequestOptions.DontWaitForResponse;
            return SendRequestAsync(DeviceId.GlobalBroadcastID, subject, options, payloadChunks);
        }

        public Task<SensorNetPacket> SendRequestAsync(SensorNetPacket request, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            return QueuePacketAsync(request, options);
        }


        /// <summary>
        /// Wraps the packet in a SensorNetRequest and completes when the consumer loop or an abort
        /// completes that request. The awaited result is either the reply packet or an exception:
        /// NoPacketResponseReceivedException after the retries run out,
        /// SensorNetRequestAbortedException on abort, or whatever the sender threw.
        /// </summary>
        public async Task<SensorNetPacket> QueuePacketAsync(SensorNetPacket packet, SensorNetRequestOptions options)
        {
            // Rejects at once before StartRequests and after StopRequests. Without this check the
            // packet would wait in a queue that no loop drains.
            if (_blockPacketQueuing)
            {
                throw new SensorNetRequestAbortedException("Packet queuing has been halted");
            }
            var request = new SensorNetRequest(packet, options);
            // The response task is taken before enqueueing, so it already exists when the consumer
            // starts working on the request.
            var responseTask = request.WaitForResponse();

            _requestQueue.Enqueue(request);
            return await responseTask.ConfigureAwait(false);
        }

        /// <summary>
        /// This is the single consumer loop. Each pass first honors a pause by parking on the pause
        /// future, then checks for a stop, then sends. It takes a new request only when the
        /// previous one finished; after a timeout it resends the one it holds. The loop exits on a
        /// stop, on cancellation or on any other exception, and then signals the stop future if
        /// StopRequests is waiting.
        /// </summary>
        public async Task ConsumeSensorNetQueue()
        {
            var tries = 0;
            SensorNetRequest request = null;
            while (true)
            {
                // Clearing the running flag while parked lets StartRequests resume this loop
                // instead of returning early.
                if (_requestsPausedFuture != null)
                {
                    _sensorNetQueueRunning = false;
                    await _requestsPausedFuture.ExpectEvent().ConfigureAwait(false);
                }
                // A request still held after a timeout is failed here, so its caller is not left
                // waiting when the queue stops.
                if (_stopRequestsFuture != null)
                {
                    if (request != null)
                    {
                        request.SetException(new SensorNetRequestAbortedException("SensorNet queue stopped expectedly"));
                    }
                    break;
                }
                _sensorNetQueueRunning = true;
                try
                {
                    // tries is non-zero only after a timeout. In that case the held request is
                    // resent instead of a new one being taken.
                    if (tries == 0)
                    {
                        request = await _requestQueue.DequeueAsync().ConfigureAwait(false);
                    }
                    if (request != null)
                    {
                        await SendPriorityRequestAsync(request).ConfigureAwait(false);
                        // Clearing the reference after a successful send means a later stop or
                        // error never fails a request that has already completed.
                        request = null;
                    }
                    tries = 0;
                }
                catch (TimeoutException)
                {
                    tries++;
                    if (tries > SensorNetRetries)
                    {
                        Log.Info($"{DateTime.Now}:  Packet failed to send after {SensorNetRetries} retries, aborting...");
                        var ex = new NoPacketResponseReceivedException("Failed to get a response after retries");
                        // The caller receives NoPacketResponseReceivedException. tries then goes
                        // back to 0, so the next pass takes a fresh request from the queue.
                        request.SetException(ex);
                        tries = 0;
                        continue;
                    }
                    Log.Info($"{DateTime.Now}:  Packet failed to send, retrying ({tries} of {SensorNetRetries})...");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop without failing the held request.
                    break;
                }
                catch (Exception e)
                {
                    // Any other exception is passed to the current request and ends the loop.
                    // Requests still queued stay there until an abort or a new loop drains them.
                    Log.Error(
                        $"{DateTime.Now}:  SensorNet request queue stopped unexpectedly: {e}");
                    request.SetException(e);
                    break;
                }
            }
            // Runs once the loop has exited. If StopRequests is waiting on the stop future, it is
            // released here.
            _sensorNetQueueRunning = false;
            if (_stopRequestsFuture != null)
            {
                _stopRequestsFuture.SignalEvent(true);
            }
        }

        /// <summary>
        /// Handles three cases. If the loop is running, nothing happens. If it is parked by a
        /// pause, it is released. Otherwise a new loop starts on the thread pool. In the last two
        /// cases queuing is unblocked first.
        /// </summary>
        protected void StartRequests()
        {
            if (_sensorNetQueueRunning)
            {
                return;
            }
            // Queuing is unblocked before the loop resumes, so packets sent right after this call
            // are accepted.
            _blockPacketQueuing = false;
            if (_requestsPausedFuture != null)
            {
                Log.Info($"{DateTime.Now}:  Resuming SensorNet requests...");
                _requestsPausedFuture.SignalEvent(true);
                _requestsPausedFuture = null;
                return;
            }
            Log.Info($"{DateTime.Now}:  Initiating SensorNet requests...");
            // The loop's task is not kept. Its end can be seen only through _sensorNetQueueRunning
            // and the stop future.
            Task.Run(new Func<Task>(ConsumeSensorNetQueue));
        }

        /// <summary>
        /// Aborts all SensorNet requests in the queue, throwing an <see cref="SensorNetRequestAbortedException"/> in the 
        /// <see cref="Task"/> returned from <see cref="SendRequestAsync(SensorNetPacket, SensorNetRequestOptions)"/> for each request.
        /// <para />
        /// Note that a request to transmit will be in-flight if <see cref="SendPriorityRequestAsync"/> has been called
        /// but it has not returned a result, and so can not be aborted in this way.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected async Task AbortAllRequests(string message = "")
        {
            // Fails only the requests still queued; the request the consumer holds is not touched.
            // Each dequeued request's caller receives SensorNetRequestAbortedException with the
            // given message.
            while (!_requestQueue.IsEmpty())
            {
                var request = await _requestQueue.DequeueAsync().ConfigureAwait(false);
                request.SetException(new SensorNetRequestAbortedException(message));
            }
            _requestQueue.Clear();
        }

        /// <summary>
        /// Suspends SensorNet requests by aborting then stopping the <see cref="ConsumeSensorNetQueue"/> loop.  SensorNet requests will not be sent
        /// on the radio until <see cref="StartRequests()"/> is called.  To suspend without aborting queued requests, use <see cref="PauseRequests()"/> instead.
        /// <para />
        /// Note that a request to transmit will be in-flight if <see cref="SendPriorityRequestAsync"/> has been called
        /// but it has not returned a result, and so can not be aborted in this way.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected async Task StopRequests(string message = "")
        {
            // Blocking comes first, so no new packet can join the queue while it is being drained.
            _blockPacketQueuing = true;
            // With no loop running and no pause pending there is nothing to stop, so the method
            // returns at once.
            if (!_sensorNetQueueRunning && _requestsPausedFuture == null)
            {
                return;
            }
            Log.Info($"{DateTime.Now}:  Stopping SensorNet requests...");
            // The stop future exists before the queue is drained, so the loop sees the stop at its
            // next pass and signals back through the task taken here.
            _stopRequestsFuture = new AutoResettingFuture<bool>();
            var queueStopTask = _stopRequestsFuture.ExpectEvent();
            await AbortAllRequests(message).ConfigureAwait(false);
            // A parked loop has to be released or it would never reach the stop check. Because the
            // stop future is already set, the released loop exits instead of resuming.
            if (_requestsPausedFuture != null)
            {
                _requestsPausedFuture.SignalEvent(true);
                _requestsPausedFuture = null;
            }
            // Returns only after the loop has exited and signaled the stop future.
            await queueStopTask.ConfigureAwait(false);
            _stopRequestsFuture = null;
            Log.Info($"{DateTime.Now}:  Stopped SensorNet requests.");
        }

        /// <summary>
        /// Suspends the <see cref="ConsumeSensorNetQueue"/> loop; the currently in-flight request in that method, if any,
        /// will complete asynchronously.  SensorNet requests will not be sent on the radio until <see cref="StartRequests()"/>
        /// is called.
        /// </summary>
        protected void PauseRequests()
        {
            // Queuing stays open while paused: packets are accepted and wait in the queue until
            // StartRequests resumes the loop.
            _blockPacketQueuing = false;
            if (!_sensorNetQueueRunning)
            {
                return;
            }
            Log.Info($"{DateTime.Now}:  Pausing SensorNet requests...");
            // The loop notices the pause at the top of its next pass, so a request already being
            // sent finishes first.
            _requestsPausedFuture = new AutoResettingFuture<bool>();
        }
        #endregion

        #region Query#/Response# IDs

        /// <summary>
        /// With returnDefaultOnFail, any failure returns a placeholder payload built from a fixed
        /// string instead of throwing. Without it, the exception propagates to the caller.
        /// </summary>
        public virtual async Task<UserLabelAndFirmwareNumberPayload> ReadUserLabelAndFirmwareNumberAsync(DeviceId deviceId, SensorNetRequestOptions options = SensorNetRequestOptions.None, bool returnDefaultOnFail = false)
        {
            try
            {
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ReadUserLabelAndFirmwareNumber, options).ConfigureAwait(false);
                return new UserLabelAndFirmwareNumberPayload(response.Payload);
            }
            catch (Exception e)
            {
                if (returnDefaultOnFail)
                {
                    return new UserLabelAndFirmwareNumberPayload(Encoding.UTF8.GetBytes("Error reading\0\0\0\0\0\0\0F000000000000"));
                }
                throw;
            }
        }

        /// <summary>
        /// The label is cut to the character count returned by GetUtf8CharCount(20) and encoded as
        /// UTF-8. Zero bytes then pad it so the two chunks together are 20 bytes; a 6-byte label
        /// gets 14 padding bytes.
        /// </summary>
        public virtual async Task WriteUserLabelAsync(DeviceId deviceId, string newLabel)
        {
            // Requirement is that padding bytes are set with 0x00
            var maxLength = newLabel.GetUtf8CharCount(20);
            var truncLabel = newLabel.Substring(0, maxLength);
            var labelAsBytes = Encoding.UTF8.GetBytes(truncLabel);
            var paddingBytes = new byte[20 - labelAsBytes.Length];
            const SensorNetSubject subject = SensorNetSubject.WriteLabel;
            await SendRequestAsync(deviceId, subject, labelAsBytes, paddingBytes).ConfigureAwait(false);
            // Subscribers to ChangeRequestCompleted are told only after the write has been
            // answered.
            NotifyChangeRequestCompleted(new ChangeRequestEventArgs(deviceId, subject));
        }

        /// <summary>
        /// Works like ReadUserLabelAndFirmwareNumberAsync: with returnDefaultOnFail a fixed
        /// placeholder replaces any failure, otherwise the exception is rethrown.
        /// </summary>
        public virtual async Task<ModelNameAndDateCodePayload> ReadModelNameAndDateCodeAsync(DeviceId deviceId, bool returnDefaultOnFail = false)
        {
            try
            {
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ReadModelNameAndDateCode).ConfigureAwait(false);
                return new ModelNameAndDateCodePayload(response.Payload);
            }
            catch (Exception e)
            {
                if (returnDefaultOnFail)
                {
                    return new ModelNameAndDateCodePayload(Encoding.UTF8.GetBytes("Error reading\0\0\0\0\0\0\00000"));
                }
                throw;
            }
        }

        /// <summary>
        /// Read, modify, write. The current model name is read back so the combined payload keeps
        /// it and changes only the date code. If that read fails, nothing is written and the
        /// exception propagates.
        /// </summary>
        public virtual async Task OverwriteDateCodeAsync(DeviceId deviceId, string newDateCode)
        {
            const SensorNetSubject subject = SensorNetSubject.WriteProductCodeDateCode;
            var oldProductCodeDateCodePayload = (await ReadModelNameAndDateCodeAsync(deviceId).ConfigureAwait(false)).GetModelName();

            //  Create Payload
            var productCodeDateCodePayload = ModelNameAndDateCodePayload.FromValues(oldProductCodeDateCodePayload, newDateCode);

            await SendRequestAsync(deviceId, subject, productCodeDateCodePayload).ConfigureAwait(false);
            NotifyChangeRequestCompleted(new ChangeRequestEventArgs(deviceId, subject));
        }

        /// <summary>
        /// The mirror of OverwriteDateCodeAsync: it keeps the device's current date code and
        /// replaces only the model name, again in one write.
        /// </summary>
        public virtual async Task OverwriteModelNameAsync(DeviceId deviceId, string newModelName)
        {
            const SensorNetSubject subject = SensorNetSubject.WriteProductCodeDateCode;
            var modelNameAndDateCode = await ReadModelNameAndDateCodeAsync(deviceId).ConfigureAwait(false);
            var currentDateCode = modelNameAndDateCode.GetDateCode();

            //  Create Payload
            var productCodeDateCodePayload = ModelNameAndDateCodePayload.FromValues(newModelName, currentDateCode);

            await SendRequestAsync(deviceId, subject, productCodeDateCodePayload).ConfigureAwait(false);
            NotifyChangeRequestCompleted(new ChangeRequestEventArgs(deviceId, subject));
        }

        /// <summary>
        /// Writes the fixed reset code through OverwriteDateCodeAsync and returns it, so the caller
        /// can show what was written.
        /// </summary>
        public virtual async Task<string> ResetDateCodeAsync(DeviceId deviceId)
        {
            const string resetDateCode = "9999";
            await OverwriteDateCodeAsync(deviceId, resetDateCode).ConfigureAwait(false);
            return resetDateCode;
        }

        /// <summary>
        /// Asking for the Bridge identifier switches to the intrazone status subject; the other
        /// identifiers do not change the request. The fixed byte 21 goes with each request. Replies
        /// are parsed into one collection, and a badly formatted reply is logged and skipped.
        /// </summary>
        public virtual async Task<StatusValueCollection> ReadDeviceStatusAsync(DeviceId deviceId, params StatusIdentifier[] requestedIdentifiers)
        {
            var subject = SensorNetSubject.ReadStatus;
            if (requestedIdentifiers.Contains(StatusIdentifier.Bridge))
            {
                subject = SensorNetSubject.ReadIntrazoneStatus;
            }
            var status = new StatusValueCollection();
            // Keeps asking until the collection holds at least one value and no further status
            // packet is pending. For example, a first reply that sets StatusPacketPending leads to
            // a second request, whose values join the same collection.
            while (status.Count == 0 || status.StatusPacketPending)
            {

                var response = await SendRequestAsync(deviceId, subject, new[] { (byte)21 }).ConfigureAwait(false);
                try
                {
                    status.Parse(response.Payload.GetBytes(), false);
                }
                catch (FormatException)
                {
                    Log.Warn($"Discarded status payload from {deviceId}; bad format");
                }
            }
            return status;
        }

        public virtual async Task<HealthPayload> ReadDeviceHealthAsync(DeviceId deviceId)
        {
            //  Send Request
            var response = await SendRequestAsync(deviceId, SensorNetSubject.ReadDeviceHealth).ConfigureAwait(false);
            return new HealthPayload(response.Payload);
        }

        public virtual Task ClearDeviceHealthAsync(DeviceId deviceId)
        {
            return SendRequestAsync(deviceId, SensorNetSubject.ClearDeviceHealth);
        }

        /// <summary>
        /// BlockRead goes out with AllowMismatchedIds, so a reply whose ids differ from the request
        /// is still accepted. The first reply byte is dropped before parsing.
        /// </summary>
        public virtual async Task<CapabilitiesPayload> ReadCapabilitiesAsync(DeviceId deviceId)
        {
            var options = SensorNetRequestOptions.AllowMismatchedIds;
            var response = await SendRequestAsync(deviceId, SensorNetSubject.BlockRead, options).ConfigureAwait(false);
            var payloadBytes = response.Payload.Skip(1).ToArray();

            return new CapabilitiesPayload(payloadBytes);
        }

        /// <summary>
        /// Thin wrappers that only pick the subject; ReadSettingsAsync then chooses the namespace
        /// from that subject.
        /// </summary>
        public virtual Task<SettingsPayload> ReadActiveSettingsAsync(DeviceId deviceId, bool returnDefaultOnFail = false)
        {
            return ReadSettingsAsync(deviceId, SensorNetSubject.ReadActiveSettings, returnDefaultOnFail);
        }

        public virtual Task<SettingsPayload> ReadDefaultSettingsAsync(DeviceId deviceId, bool returnDefaultOnFail = false)
        {
            return ReadSettingsAsync(deviceId, SensorNetSubject.ReadDefaultSettings, returnDefaultOnFail);
        }

        public virtual Task<SettingsPayload> ReadMasterSettingsAsync(DeviceId deviceId, bool returnDefaultOnFail = false)
        {
            return ReadSettingsAsync(deviceId, SensorNetSubject.ReadMasterSettings, returnDefaultOnFail);
        }

        /// <summary>
        /// Pole numbers are 1-based for callers and 0-based on the wire, so pole 1 is sent as byte
        /// 0. The reply is parsed from offset 1. On failure with returnDefaultOnFail, an empty
        /// payload with the same flags is returned.
        /// </summary>
        public virtual async Task<WideBitmaskChannelPayload> ReadAirLocalSettingsAsync(DeviceId deviceId, int poleNumber, bool returnDefaultOnFail = false)
        {
            WideBitmaskChannelPayload wideBitMask;
            try
            {
                var payload = new[] { (byte)(poleNumber - 1) };
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ReadAirLocalSettings, payload).ConfigureAwait(false);
                wideBitMask = new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, response.Payload, 1);
            }
            catch (Exception e)
            {
                if (returnDefaultOnFail)
                {
                    return new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, new byte[] {});
                }
                throw;
            }
            return wideBitMask;
        }

        /// <summary>
        /// Same shape as ReadAirLocalSettingsAsync, using the global settings subject and the same
        /// 1-based to 0-based pole conversion.
        /// </summary>
        public virtual async Task<WideBitmaskChannelPayload> ReadGlobalSettingsAsync(DeviceId deviceId, int poleNumber, bool returnDefaultOnFail = false)
        {
            WideBitmaskChannelPayload wideBitMask;
            try
            {
                var payload = new[] { (byte)(poleNumber - 1) };
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ReadGlobalSettings, payload).ConfigureAwait(false);
                wideBitMask = new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, response.Payload, 1);
            }
            catch (Exception e)
            {
                if (returnDefaultOnFail)
                {
                    return new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, new byte[] { });
                }
                throw;
            }
            return wideBitMask;
        }

        /// <summary>
        /// The MasterSettings subject is parsed in the MasterSettings namespace and every other
        /// subject in StandardSettings. The fallback on failure is a payload of four zero bytes in
        /// that namespace.
        /// </summary>
        protected virtual async Task<SettingsPayload> ReadSettingsAsync(DeviceId deviceId, SensorNetSubject subject, bool returnDefaultOnFail = false)
        {
            var ns = (subject == SensorNetSubject.ReadMasterSettings) ? DataFieldNamespace.MasterSettings : DataFieldNamespace.StandardSettings;
            try
            {
                var response = await SendRequestAsync(deviceId, subject).ConfigureAwait(false);
                return new SettingsPayload(ns, response.Payload);
            }
            catch (Exception e)
            {
                if (returnDefaultOnFail)
                {
                    return new SettingsPayload(ns, new byte[] { 0, 0, 0, 0 });
                }
                throw e;
            }
        }

        /// <summary>
        /// Goes through WriteSettingsChange, so subscribers hear about the write after the device
        /// replies.
        /// </summary>
        public virtual Task WriteActiveSettingsAsync(DeviceId deviceId, SettingsPayload settings)
        {
            return WriteSettingsChange(deviceId, SensorNetSubject.WriteActiveSettings, settings);
        }

        /// <summary>
        /// When withDefaults is set, a different subject is used so the device applies the
        /// defaults immediately.
        /// </summary>
        public virtual Task WriteDefaultSettingsAsync(DeviceId deviceId, SettingsPayload settings, bool withDefaults = false)
        {
            var sns = withDefaults ? SensorNetSubject.WriteSettingsApplyNow : SensorNetSubject.WriteDefaultSettings;
            return WriteSettingsChange(deviceId, sns, settings);
        }

        public virtual Task WriteMasterSettingsAsync(DeviceId deviceId, SettingsPayload settings)
        {
            return WriteSettingsChange(deviceId, SensorNetSubject.WriteMasterSettings, settings);
        }

        /// <summary>
        /// The pole number inside the payload is reported to ChangeRequestCompleted by
        /// WriteSettingsChange.
        /// </summary>
        public virtual Task WriteGlobalSettingsAsync(DeviceId deviceId, WideBitmaskChannelPayload payload, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            return WriteSettingsChange(deviceId, SensorNetSubject.WriteGlobalSettings, payload, options);
        }

        public virtual Task WriteAirLocalSettingsAsync(DeviceId deviceId, WideBitmaskChannelPayload payload, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            return WriteSettingsChange(deviceId, SensorNetSubject.WriteNLightAirLocalSettings, payload, options);
        }

        /// <summary>
        /// Sends an empty payload, because WriteSettingsChange turns null into
        /// SimpleBinaryChunk.Empty. A reply with mismatched ids is accepted.
        /// </summary>
        public virtual Task RestoreDefaultSettingsAsync(DeviceId deviceId)
        {
            return WriteSettingsChange(deviceId, SensorNetSubject.RevertToDefaults, null, SensorNetRequestOptions.AllowMismatchedIds);
        }

        /// <summary>
        /// Payload layout: [except] when RF settings are kept; [except, 1] to also reset RF;
        /// [except, 1, delay] when a positive delay is given, where except is 1 when the local
        /// sensors keep their settings and 0 otherwise. Example: delaySeconds 300 is sent as 255,
        /// the one-byte maximum. With keepRfSettings set, the delay is ignored.
        /// </summary>
        public virtual Task RestoreFactorySettingsAsync(DeviceId deviceId, bool keepRfSettings = false, int delaySeconds = -1, bool exceptLocalSensors = false)
        {
            // Using List and accessing it as an ordered collection as well.
            // Maintaining the order of keepRfSettings and delaySeconds is VERY Important.
            var payloadList = new List<byte>()
            {
                (byte)(exceptLocalSensors ? 1 : 0)
            };
            if (!keepRfSettings)
            {
                payloadList.Add((byte)1);
                if (delaySeconds > 0)
                {
                    payloadList.Add((byte)Math.Min(delaySeconds, 255));
                }
            }

            // For example, keepRfSettings false, delaySeconds 30 and exceptLocalSensors true give
            // the payload 1, 1, 30.
            var payload = new SimpleBinaryChunk(payloadList.ToArray());
            return WriteSettingsChange(deviceId, SensorNetSubject.RestoreFactoryDefaults, payload, SensorNetRequestOptions.AllowMismatchedIds);
        }

        /// <summary>
        /// Targets the access point with every option at its default, so the payload is 0, 1: local
        /// sensors are included, RF settings are reset and no delay byte is sent.
        /// </summary>
        public virtual Task RestoreFactorySettingsAsync()
        {
            return RestoreFactorySettingsAsync(AccessPointId);
        }

        /// <summary>
        /// Common write path: it sends the payload, waits for the reply, then raises
        /// ChangeRequestCompleted. For the two wide-bitmask subjects the pole number is taken from
        /// the payload, which must then be a WideBitmaskChannelPayload or the cast throws after the
        /// write has already gone out. Other subjects report pole 0.
        /// </summary>
        protected virtual async Task WriteSettingsChange(DeviceId deviceId, SensorNetSubject subject, ImmutableBinaryChunk payload = null, SensorNetRequestOptions options = SensorNetRequestOptions.None)
        {
            payload = payload ?? SimpleBinaryChunk.Empty;
            await SendRequestAsync(deviceId, subject, payload, options).ConfigureAwait(false);

            var poleNumber = 0;
            if ((subject == SensorNetSubject.WriteGlobalSettings) || (subject == SensorNetSubject.WriteNLightAirLocalSettings))
            {
                poleNumber = ((WideBitmaskChannelPayload)payload).PoleNumber;
            }
            NotifyChangeRequestCompleted(new ChangeRequestEventArgs(deviceId, subject, poleNumber));
        }

        /// <summary>
        /// Builds a six-byte frame sent under ReadIntrazoneStatusReply. The third byte combines the
        /// channel converted to 0-based, the ExertPoleChannel flag and the action; channel 3, for
        /// example, contributes 2. Without a zone device, a DeviceId built from "00000000" is the
        /// destination.
        /// </summary>
        public virtual Task ExertChannelAsync(int broadcastChannelNumber, OnOffUpDown onOffUpDown, int dimValue = 0, DeviceId routableDeviceIdInTargetZone = null)
        {
            var subject = SensorNetSubject.ReadIntrazoneStatusReply;
            var parameters = new byte[] { 21, 5, (byte)((broadcastChannelNumber - 1) | (int)OnOffUpDown.ExertPoleChannel | (int)onOffUpDown), (byte)dimValue, 19, 0 };
            var deviceId = routableDeviceIdInTargetZone ?? new DeviceId("00000000");
            return SendRequestAsync(deviceId, subject, parameters);
        }

        /// <summary>
        /// Pole, action and level are each cast to one byte, so callers should keep them within 0
        /// to 255.
        /// </summary>
        public virtual Task ExertDeviceAsync(DeviceId deviceId, int poleNumber, OnOffUpDown onOffUpDown, int dimValue = 0)
        {
            var subject = SensorNetSubject.UnitSpecificExert;
            var parameters = new byte[] { (byte)poleNumber, (byte)onOffUpDown, (byte)dimValue };
            return SendRequestAsync(deviceId, subject, parameters);
        }

        /// <summary>
        /// When the access point id is RedboxConnectedId, the curtsy goes to the access point
        /// itself; otherwise it goes to BroadcastID. The packet has no payload and no reply is
        /// awaited.
        /// </summary>
        public async Task ZoneCurtsyAsync()
        {
            var subject = SensorNetSubject.FlasherCommissioningCurtsy;
            var dest = AccessPointId == DeviceId.RedboxConnectedId ? AccessPointId : DeviceId.BroadcastID;
            var pkt = new SensorNetPacket(dest, AccessPointId, subject, payload: (ImmutableBinaryChunk)null);


            await SendRequestAsync(pkt, SensorNetRequestOptions.DontWaitForResponse).ConfigureAwait(false);
        }

        /// <summary>
        /// The same payload-less curtsy packet as ZoneCurtsyAsync, addressed to one device, again
        /// without waiting for a reply.
        /// </summary>
        public async Task DeviceCurtsyAsync(DeviceId destId)
        {
            var subject = SensorNetSubject.FlasherCommissioningCurtsy;
            var dest = destId;
            var pkt = new SensorNetPacket(dest, AccessPointId, subject, payload: (ImmutableBinaryChunk)null);
            await SendRequestAsync(pkt, SensorNetRequestOptions.DontWaitForResponse).ConfigureAwait(false);
        }

        /// <summary>
        /// Assumes a fluorescent load, which makes the wait after switching a relay On 2000 ms
        /// instead of 1000 ms.
        /// </summary>
        public virtual async Task CurtsyOutputDeviceManuallyAsync(DeviceId deviceId)
        {
            await CurtsyOutputDeviceManuallyAsync(deviceId, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces only the first value that matches both the type and the pole, keeping that
        /// value's encoding. A payload is then rebuilt with the original namespace and format key.
        /// If nothing matches, the rebuilt payload carries the values as read.
        /// </summary>
        private SettingsPayload ModifySettingValue(SettingType settingType, int poleNumber, SettingsPayload payload, int newValue)
        {
            var settingValues = payload.GetValues();
            for (var settingsIx = 0; settingsIx < settingValues.Count; settingsIx++)
            {
                if (settingValues[settingsIx].Type == settingType && settingValues[settingsIx].PoleNumber == poleNumber)
                {
                    settingValues[settingsIx] = new SimpleSettingValue(settingValues[settingsIx].Encoding, poleNumber, newValue);
                    break;
                }
            }
            return SettingsPayload.FromValues(payload.Namespace, payload.SettingFormatKey, settingValues);
        }

        /// <summary>
        /// Makes an output change visibly and then return, based on a status read. Dimmable outputs
        /// that have no relays and are not inhibited get a two-phase dim swing on each pole.
        /// Outputs with relays, and inhibited dimmable ones, get a relay toggle and a restore on
        /// each pole. Poles that track a photocell are driven through the Override setting instead
        /// of exert commands, and the active settings are written back afterwards.
        /// </summary>
        protected async Task CurtsyOutputDeviceManuallyAsync(DeviceId deviceId, bool isFluorescent, SettingsPayload payload = null)
        {
            var isTrackingPhotocell = false;
            var status = await ReadDeviceStatusAsync(deviceId).ConfigureAwait(false);

            // The active settings are read with returnDefaultOnFail, so a failed read gives a
            // placeholder instead of ending the curtsy. A payload passed in by the caller replaces
            // these settings as the base for Override edits, but the final restore always writes
            // the settings read here.
            var activeSettings = await ReadActiveSettingsAsync(deviceId, true);
            payload = payload ?? activeSettings;

            // A StateReason value of 5 or 6 on any pole marks the whole fixture as inhibited.
            var fixtureInhibited = status.FindAll(s => s.Type == StatusType.StateReason).Any(s => s.GetValueInt32() == 6 || s.GetValueInt32() == 5);

            var dimInfo = status.FindAll(s => s.Type == StatusType.TrueDimLevel);

            var relays = status.FindAll(s => s.Type == StatusType.RelayState);

            var isDimmable = dimInfo.Count > 0;

            var hasRelays = relays.Count > 0;

            if (!hasRelays && isDimmable && !fixtureInhibited)
            {
                foreach (var trueDimLevel in dimInfo)
                {
                    // TrueDimLevel is divided by 10 with integer division; 650, for example,
                    // becomes 65.
                    var prevDimLvl = trueDimLevel.GetValueInt32() / 10;
                    var photocellChannels = status.FirstOrDefault(s => s.FieldName == "Photocell Tracking Channels" && s.PoleNumber == trueDimLevel.PoleNumber);
                    // isTrackingPhotocell changes only when this pole reports a tracking value, so
                    // a pole without one keeps the result of the pole before it.
                    if (photocellChannels != null)
                    {
                        isTrackingPhotocell = photocellChannels.GetValueInt32() > 0;
                    }

                    // Phase 1 swings toward the far end: the target is 100 below level 30 and 0
                    // otherwise. Level 20 gives 80, so On, override 1 and level 16. Level 65 gives
                    // -65, so Off, override 2 and level 13.
                    var phase1 = ((prevDimLvl < 30) ? 100 : 0) - prevDimLvl;
                    var phase1Onoff = phase1 >= 0 ? OnOffUpDown.On : OnOffUpDown.Off;
                    var phase1Override = phase1 >= 0 ? 1 : 2;
                    var phase1BackLevel = Math.Abs(phase1) / 5;

                    Task phase1Task;
                    if (!isTrackingPhotocell)
                    {
                        phase1Task = ExertDeviceAsync(deviceId, trueDimLevel.PoleNumber, phase1Onoff, phase1BackLevel);
                    }
                    else
                    {
                        phase1Task = WriteActiveSettingsAsync(deviceId, ModifySettingValue(SettingType.Override, trueDimLevel.PoleNumber, payload, phase1Override));
                    }

                    await phase1Task.ConfigureAwait(false);
                    // Holds the swung level for one second before swinging back.
                    await Task.Delay(1000).ConfigureAwait(false);

                    // Phase 2 is the exact opposite of phase 1: for level 20 it is -80, so Off,
                    // override 2 and level 16.
                    var phase2 = -phase1;
                    var phase2Onoff = phase2 >= 0 ? OnOffUpDown.On : OnOffUpDown.Off;
                    var phase2Override = phase2 >= 0 ? 1 : 2;
                    var phase2BackLevel = Math.Abs(phase2) / 5;

                    Task phase2Task;
                    if (!isTrackingPhotocell)
                    {
                        phase2Task = ExertDeviceAsync(deviceId, trueDimLevel.PoleNumber, phase2Onoff, phase2BackLevel);
                    }
                    else
                    {
                        // The phase-2 override write is queued, and the restore of the original
                        // settings follows right after it with no pause in between.
                        phase2Task = WriteActiveSettingsAsync(deviceId, ModifySettingValue(SettingType.Override, trueDimLevel.PoleNumber, payload, phase2Override));

                        //  Restore the settings after the curtsy is complete.
                        await WriteActiveSettingsAsync(deviceId, activeSettings).ConfigureAwait(false);
                    }

                    await phase2Task.ConfigureAwait(false);
                }
            }
            else if (hasRelays || (isDimmable && fixtureInhibited))
            {
                // Stays 0 unless the inhibited-dimmable case below takes the first TrueDimLevel
                // divided by 10.
                var finalDimmValue = 0;
                if (isDimmable && fixtureInhibited && !hasRelays)
                {
                    // An inhibited dimmable output without relays gets a made-up RelayState on
                    // pole 1 with value 0, so the relay path below drives it. With value 0 the
                    // toggle is On, and after the wait the pole is set Off at the saved level.
                    relays.Add(new SimpleStatusValue(StatusType.RelayState, 1, 0));
                    if (dimInfo.Count > 0)
                    {
                        finalDimmValue = dimInfo[0].GetValueInt32() / 10;
                    }
                }

                foreach (var originalRelayState in relays)
                {
                    var photocellChannels = status.FirstOrDefault(s => s.FieldName == "Photocell Tracking Channels" && s.PoleNumber == originalRelayState.PoleNumber);
                    if (photocellChannels != null)
                    {
                        isTrackingPhotocell = photocellChannels.GetValueInt32() > 0;
                    }

                    OnOffUpDown onOff;
                    if (!isTrackingPhotocell)
                    {
                        // A relay reported on is switched Off, and one reported off is switched
                        // On.
                        onOff = originalRelayState.GetValueBool() ? OnOffUpDown.Off : OnOffUpDown.On;
                        await ExertDeviceAsync(deviceId, originalRelayState.PoleNumber, onOff).ConfigureAwait(false);
                    }
                    else
                    {
                        // Tracking poles write the Off or Up value as the Override setting instead
                        // of exerting the relay.
                        onOff = originalRelayState.GetValueBool() ? OnOffUpDown.Off : OnOffUpDown.Up;
                        await WriteActiveSettingsAsync(deviceId, ModifySettingValue(SettingType.Override, originalRelayState.PoleNumber, payload, (int)onOff)).ConfigureAwait(false);
                    }
                    // Dimmable outputs that do not track a photocell are also sent Up at level 100
                    // after the toggle.
                    if (!isTrackingPhotocell && isDimmable)
                    {
                        await ExertDeviceAsync(deviceId, originalRelayState.PoleNumber, OnOffUpDown.Up, 100).ConfigureAwait(false);
                    }

                    // Waits 2000 ms after switching a fluorescent load On, and 1000 ms in every
                    // other case.
                    await Task.Delay(onOff == OnOffUpDown.On && isFluorescent ? 2000 : 1000).ConfigureAwait(false);

                    if (!isTrackingPhotocell)
                    {
                        // Puts the relay back to its original state at finalDimmValue; relay-only
                        // outputs go back at level 0.
                        var finalRelayState = originalRelayState.GetValueBool() ? OnOffUpDown.On : OnOffUpDown.Off;
                        await ExertDeviceAsync(deviceId, originalRelayState.PoleNumber, finalRelayState, finalDimmValue).ConfigureAwait(false);
                    }
                    else
                    {
                        var finalRelayState = originalRelayState.GetValueBool() ? OnOffUpDown.On : OnOffUpDown.Off;
                        await WriteActiveSettingsAsync(deviceId, ModifySettingValue(SettingType.Override, originalRelayState.PoleNumber, payload, (int)finalRelayState)).ConfigureAwait(false);

                        //  Restore the settings after the curtsy is complete.
                        await WriteActiveSettingsAsync(deviceId, activeSettings).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Makes two passes over channels 1 to 4, first all Off, then all On. After the Off pass
        /// the method waits out the rest of 2000 ms counted from the start of that pass. If the
        /// four sends took 700 ms it waits 1300 ms; if they took more than 2000 ms it does not
        /// wait.
        /// </summary>
        public async Task CurtsyZoneManuallyAsync(DeviceId deviceId)
        {
            int ixTransition = 0;
            while (ixTransition < 2)
            {
                var onOff = (ixTransition == 0) ? OnOffUpDown.Off : OnOffUpDown.On;
                var startTime = DateTime.Now;
                for (int chanNumber = 1; chanNumber <= 4; chanNumber++)
                {
                    await ExertChannelAsync(chanNumber, onOff, routableDeviceIdInTargetZone: deviceId).ConfigureAwait(false);
                }
                if (ixTransition == 0)
                {
                    int curtsyTimeInMs = 2000 - (int)(DateTime.Now - startTime).TotalMilliseconds;
                    if (curtsyTimeInMs > 0)
                    {
                        await Task.Delay(curtsyTimeInMs).ConfigureAwait(false);
                    }
                }
                ixTransition++;
            }
        }

        #endregion

        #region Pin Code Formatting

        /// <summary>
        /// Always returns 20 bytes: the UTF-8 pin, cut to the count from GetUtf8CharCount(20),
        /// followed by zero bytes. A 4-byte pin, for example, is followed by 16 zeros.
        /// </summary>
        public byte[] FormatPinCodeBytes(string pinCode)
        {
            var maxLength = pinCode.GetUtf8CharCount(20);
            var truncPinCode = pinCode.Substring(0, maxLength);
            var pinCodeAsBytes = Encoding.UTF8.GetBytes(truncPinCode);
            var paddingBytes = new byte[20 - pinCodeAsBytes.Length];
            var fullArray = new byte[20];
            Buffer.BlockCopy(pinCodeAsBytes, 0, fullArray, 0, pinCodeAsBytes.Length);
            Buffer.BlockCopy(paddingBytes, 0, fullArray, pinCodeAsBytes.Length, paddingBytes.Length);
            return fullArray;
        }
        #endregion

        #region Wallpod Pin Code Authentication

        /// <summary>
        /// Sent to the access point, padded to 20 bytes by FormatPinCodeBytes.
        /// </summary>
        public virtual async Task WritePinCodeAsync(string pinCode)
        {
            const SensorNetSubject subject = SensorNetSubject.WritePinCode;
            var writablePinCode = FormatPinCodeBytes(pinCode);
            await SendRequestAsync(subject, writablePinCode).ConfigureAwait(false);
        }

        /// <summary>
        /// SendPinCodeAsync uses AllowNack, so a rejected pin comes back as a non-ack packet and
        /// gives false instead of an exception.
        /// </summary>
        public virtual async Task<bool> AuthenticatePinCodeAsync(string pinCode)
        {
            var pinCodePacket = await SendPinCodeAsync(pinCode).ConfigureAwait(false);
            return pinCodePacket.IsAck;
        }

        public async Task<SensorNetPacket> SendPinCodeAsync(string pinCode)
        {
            const SensorNetSubject subject = SensorNetSubject.AuthenticatePinCode;
            var payLoad = SimpleBinaryChunk.FromSegments(FormatPinCodeBytes(pinCode));
            const SensorNetRequestOptions option = SensorNetRequestOptions.AllowNack;
            return await SendRequestAsync(subject, payLoad, option).ConfigureAwait(false);
        }

        /// <summary>
        /// Resets by writing String.Empty through the same 20-byte formatting as any other pin.
        /// </summary>
        public virtual async Task ResetPinCodeAsync()
        {
            await WritePinCodeAsync(String.Empty).ConfigureAwait(false);
        }

        #endregion

        #region Firmware Updates

        public enum FirmwareState
        {
            Application = 0,
            Bootloader = 1,
            LoaderLoader = 2
        }

        /// <summary>
        /// Steps, in order: enter the bootloader, wait, check the intermediate mode, erase, wait,
        /// send the image in chunks that each start with their address, send CRC and length, wait
        /// for the reboot, check the final mode. The intermediate mode is LoaderLoader when the
        /// target end state is Bootloader, and Bootloader otherwise. Timings, payload size and ack
        /// mode all come from FirmwareUpdateOptions.
        /// </summary>
        public async Task SendFirmwareFile(DeviceId deviceId, Stream msp430TxtStream, FirmwareState expectedEndState, FirmwareUpdateOptions options = null)
        {
            options = options ?? new FirmwareUpdateOptions();

            var reqOptions = options.RequestOptions;
            // Get the device into Bootloader state.  (This may revert to App; doesn't matter.)
            await SendRequestAsync(deviceId, SensorNetSubject.EnterBootloader, reqOptions).ConfigureAwait(false);

            // Give it time to erase the app and configurations.  If it isn't in the bootloader by then, we have a problem.
            await Task.Delay(options.EnterBootloaderWaitTime).ConfigureAwait(false);

            var requiredPreviousState = expectedEndState == FirmwareState.Bootloader
                ? FirmwareState.LoaderLoader
                : FirmwareState.Bootloader;
            // Throws FirmwareUpdateException if the device is not in the required mode, before
            // anything has been erased.
            await EnsureFirmwareTransitioned(deviceId, requiredPreviousState, reqOptions).ConfigureAwait(false);

            // Erase the flash image portion in the bootloader.
            await SendRequestAsync(deviceId, SensorNetSubject.EraseFlashImage, reqOptions).ConfigureAwait(false);

            await Task.Delay(options.EraseFlashWaitTime).ConfigureAwait(false);

            var imageStream = new Msp430ConcatenatedStream(msp430TxtStream);

            // Each payload carries the address in its first two bytes and image data after them,
            // so up to MaxPayloadSize minus 2 data bytes.
            var buffer = new byte[options.MaxPayloadSize];

            // Ackless mode picks FastSendAppData and the other mode SlowSendAppData. Both go
            // through the same queue with reqOptions.
            var sendAppDataSubject = options.IsAckless
                ? SensorNetSubject.FastSendAppData
                : SensorNetSubject.SlowSendAppData;
            while (true)
            {
                // The address is written before the read, so it is the start address of the bytes
                // about to be read. With a 32-byte buffer, a full read returns 30 bytes and the
                // payload is 32 bytes.
                BitHelper.BigEndian.CopyBytes(imageStream.CurrentAddress, buffer, 0);

                var nBytes = imageStream.Read(buffer, 2, buffer.Length - 2);
                // A read of zero bytes marks the end of the image.
                if (nBytes == 0)
                {
                    break;
                }

                // The segment reuses the buffer; the send is awaited before the next read
                // overwrites it.
                var payload = new SimpleBinaryChunk(new ArraySegment<byte>(buffer, 0, nBytes + 2));
                await SendRequestAsync(deviceId, sendAppDataSubject, payload, reqOptions).ConfigureAwait(false);
            }

            //  All done, send CRC
            var crc = BitHelper.CalcCrc16(imageStream);

            try
            {
                await
                    SendRequestAsync(deviceId, SensorNetSubject.DownloadComplete, reqOptions,
                        BitHelper.BigEndian.GetBytes(crc), BitHelper.BigEndian.GetBytes((ushort)imageStream.Length))
                        .ConfigureAwait(false);
            }
            catch (SensorNetCommException)
            {
                // This is OK.
            }

            // The final mode check below decides success, which is why a comm failure on
            // DownloadComplete was let through above.
            await Task.Delay(options.RebootWaitTime).ConfigureAwait(false);
            //  Ensure we're still in our expected state
            await EnsureFirmwareTransitioned(deviceId, expectedEndState, reqOptions).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes two attempts to read the firmware number and compares its mode letter with the
        /// expected state. A comm error and a wrong mode each use up one attempt. After two misses
        /// it throws FirmwareUpdateException naming the device and the state.
        /// </summary>
        public async Task EnsureFirmwareTransitioned(DeviceId deviceId, FirmwareState expectedState, SensorNetRequestOptions options = SensorNetRequestOptions.DontWaitForResponse)
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var metadata = await ReadUserLabelAndFirmwareNumberAsync(deviceId, options).ConfigureAwait(false);

                    if (metadata.GetFirmwareNumber().Mode == ToFirmwareModeChar(expectedState))
                    {
                        return;
                    }
                    //  We'll fall out to loop around again, in case the device is simply just waiting a long time to talk.
                }
                catch (SensorNetCommException)
                {
                }
            }
            throw new FirmwareUpdateException(string.Format("{0} failed to enter {1} mode.", deviceId, expectedState));
        }

        /// <summary>
        /// Maps each state to the mode letter found in the firmware number: F, B or L. Any other
        /// value throws NotSupportedException.
        /// </summary>
        protected static char ToFirmwareModeChar(FirmwareState state)
        {
            switch (state)
            {
                case FirmwareState.Application: return 'F';
                case FirmwareState.Bootloader: return 'B';
                case FirmwareState.LoaderLoader: return 'L';
                default: throw new NotSupportedException();
            }
        }

        #endregion

        #region EnOcean Support

        /// <summary>
        /// EnOceanPacket requests are addressed to the given device and go through the same queue
        /// as every other packet.
        /// </summary>
        public async Task WriteRoomLabelAsync(DeviceId enoDeviceId, string roomLabel)
        {
            var subject = EnOceanSubject.RoomParameters;
            var payload = RoomLabelPayload.FromRoomLabel(roomLabel);
            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, subject, payload);

            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for an unassigned room. Otherwise the label is re-encoded as a
        /// UserLabelPayload, hashed with CRC-32 and written as hex, and this must equal the room id
        /// from the device or InvalidDataException is thrown.
        /// </summary>
        public async Task<String> ReadRoomLabelAsync(DeviceId enoDeviceId)
        {
            var subject = EnOceanSubject.RoomParameters;
            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, subject);

            var result = await SendRequestAsync(packet).ConfigureAwait(false);

            var payload = new RoomLabelPayload(result.Payload);
            string roomLabel = null;
            if (!payload.IsUnassigned())
            {
                roomLabel = payload.GetRoomLabel();
                var roomLabelBytes = UserLabelPayload.FromValue(roomLabel).GetBytes();
                var crc = BitHelper.CalcCrc32(roomLabelBytes);
                var crcString = BitHelper.BytesToHex(BitHelper.UInt32ToBytes(crc));
                if (crcString != payload.GetRoomId())
                {
                    throw new InvalidDataException("Room Label CRC did not match remote CRC");
                }
            }

            return roomLabel;
        }

        /// <summary>
        /// Reads the recent events in one request and hands back what ReadEnOceanEventsPayload
        /// parses from the reply.
        /// </summary>
        public async Task<IEnumerable<EnOceanEventPayload>> ReadEnOceanEvents(DeviceId enoDeviceId)
        {
            var subject = EnOceanSubject.ReadRecentEnOceanEvents;
            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, subject);

            var result = await SendRequestAsync(packet).ConfigureAwait(false);

            var payload = new ReadEnOceanEventsPayload(result.Payload);

            return payload.GetEvents();
        }

        public async Task ClearEnOceanConfiguredBindings(DeviceId enoDeviceId)
        {
            var subject = EnOceanSubject.ClearConfiguredBindings;
            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, subject);

            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one binding slot; the index and button are packed by
        /// EnOceanSwitchPayload.FromButton.
        /// </summary>
        public async Task WriteEnOceanSwitch(DeviceId enoDeviceId, int index, EnOceanButton button)
        {
            var payload = EnOceanSwitchPayload.FromButton(index, button);

            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, EnOceanSubject.ConfiguredBindings, payload);

            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks for one slot by sending its index as a single byte.
        /// </summary>
        public async Task<EnOceanSwitchPayload> ReadEnOceanSwitch(DeviceId enoDeviceId, int index)
        {
            var packet = new EnOceanPacket(enoDeviceId, AccessPointId, EnOceanSubject.ConfiguredBindings, new[] { new[] { (byte)index } });

            var result = await SendRequestAsync(packet).ConfigureAwait(false);

            return new EnOceanSwitchPayload(result.Payload);
        }

        /// <summary>
        /// Reads up to 32 binding slots in order. The binding count comes from the reply for slot
        /// 0, empty slots are skipped, and reading stops once that many non-empty slots are
        /// collected; count 3 with slots 0, 4 and 9 filled stops after slot 9. If fewer are found
        /// across all 32 slots, InvalidDataException is thrown.
        /// </summary>
        public async Task<List<EnOceanButton>> ReadEnOceanSwitches(DeviceId enoDeviceId)
        {
            var switchesRead = 0;
            var responses = new List<EnOceanButton>();
            var switchCount = 0;
            for (var index = 0; index < 32; index++)
            {
                var payload = await ReadEnOceanSwitch(enoDeviceId, index).ConfigureAwait(false);

                if (index == 0)
                {
                    switchCount = payload.BindingCount;
                }

                if (!payload.IsEmpty)
                {
                    responses.Add(payload.ToButton());
                    if (++switchesRead == switchCount)
                    {
                        break;
                    }
                }
            }

            if (switchesRead != switchCount)
            {
                throw new InvalidDataException(string.Format("Expected {0} switches, only counted {1}", switchCount, switchesRead));
            }
            return responses;
        }

        /// <summary>
        /// Clears every configured binding, then writes the list to slots 0, 1, 2 and so on, so
        /// slot numbers follow list position.
        /// </summary>
        public async Task WriteEnOceanSwitches(DeviceId enoDeviceId, List<EnOceanButton> switches)
        {
            await ClearEnOceanConfiguredBindings(enoDeviceId).ConfigureAwait(false);

            var index = 0;
            foreach (var button in switches)
            {
                await WriteEnOceanSwitch(enoDeviceId, index, button).ConfigureAwait(false);
                index++;
            }
        }

        #endregion

        #region GroupTable Support
        /// <summary>
        /// Clears the table first, then writes the rows in the order GetPayloads yields them.
        /// </summary>
        public virtual async Task WriteLegacyGroupTableAsync(DeviceId deviceId, LegacyGroupTable groupTable)
        {
            await ClearGroupTableAsync(deviceId).ConfigureAwait(false);
            foreach (var payload in groupTable.GetPayloads())
            {
                await WriteLegacyGroupTableRowAsync(deviceId, payload).ConfigureAwait(false);
            }
        }

        public virtual async Task WriteLegacyGroupTableRowAsync(DeviceId deviceId, SimpleBinaryChunk payload)
        {
            const RedboxSubject subject = RedboxSubject.WriteRow;

            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, subject, payload);
            await SendRequestAsync(redboxPacket).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads rows from index 0 upward until LegacyGroupTable.IsTerminalRow accepts one. The
        /// terminal row is kept in the list given to FromPayloads.
        /// </summary>
        public virtual async Task<LegacyGroupTable> ReadLegacyGroupTable(DeviceId deviceId)
        {
            var table = new List<SimpleBinaryChunk>();

            var rowIndex = (byte)0;
            while (true)
            {
                var payload = await ReadLegacyGroupTableRowAsync(deviceId, rowIndex).ConfigureAwait(false);
                table.Add(payload);
                if (LegacyGroupTable.IsTerminalRow(payload))
                {
                    break;
                }

                rowIndex++;
            }

            return LegacyGroupTable.FromPayloads(table);
        }

        public virtual async Task<SimpleBinaryChunk> ReadLegacyGroupTableRowAsync(DeviceId deviceId, byte rowIndex)
        {
            var payload = new SimpleBinaryChunk(new[] { rowIndex });
            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.ReadRow, payload);
            var result = await SendRequestAsync(redboxPacket).ConfigureAwait(false);
            // The first two reply bytes are dropped before the row data. Several Redbox reads
            // below trim their replies the same way.
            return new SimpleBinaryChunk(result.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// Clears the table, then writes the chunks produced by
        /// GroupTableRequestPayload.FromGroupTable in order.
        /// </summary>
        public virtual async Task WriteGroupTableAsync(DeviceId deviceId, GroupTable groupTable)
        {
            await ClearGroupTableAsync(deviceId).ConfigureAwait(false);
            var payloads = GroupTableRequestPayload.FromGroupTable(groupTable);
            foreach (var payload in payloads)
            {
                await WriteGroupTableChunk(deviceId, payload).ConfigureAwait(false);
            }
        }

        public virtual async Task WriteGroupTableChunk(DeviceId deviceId, SimpleBinaryChunk payload)
        {
            const RedboxSubject subject = RedboxSubject.WriteGroupTableChunk;

            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, subject, payload);
            await SendRequestAsync(redboxPacket).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads 30-byte windows starting at offset 0 and moves forward by the returned
        /// ChunkLength. It stops after the first chunk shorter than 30, so a 70-byte table arrives
        /// as 30, 30 and 10.
        /// </summary>
        public virtual async Task<GroupTable> ReadGroupTableAsync(DeviceId deviceId)
        {
            var offset = 0;
            var groupTableChunks = new List<ReadGroupTableResponsePayload>();

            ReadGroupTableResponsePayload payload;
            do
            {
                payload = await ReadGroupTableChunkAsync(deviceId, offset, 30).ConfigureAwait(false);
                offset += payload.ChunkLength;
                groupTableChunks.Add(payload);
            } while (payload.ChunkLength >= 30);

            return GroupTable.FromPayloads(groupTableChunks);
        }

        public virtual async Task<ReadGroupTableResponsePayload> ReadGroupTableChunkAsync(DeviceId deviceId, int offset, int requestedLength)
        {
            // The offset is sent as a ushort and the requested length as a byte.
            var payload = GroupTableRequestPayload.FromValues((ushort)offset, (byte)requestedLength);
            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.ReadGroupTableChunk, payload);
            var result = await SendRequestAsync(redboxPacket).ConfigureAwait(false);
            return new ReadGroupTableResponsePayload(result.Payload);
        }


        public virtual async Task<bool> ClearGroupTableAsync(DeviceId deviceId)
        {
            const RedboxSubject subject = RedboxSubject.ClearTable;

            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, subject);
            var response = await SendRequestAsync(redboxPacket).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// AllowNack turns a refusal into a nack packet, which this method reports as false.
        /// </summary>
        public virtual async Task<bool> CloneGroupTableAsync(DeviceId deviceId)
        {
            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.CloneGroupTable);
            var response = await SendRequestAsync(redboxPacket, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return !response.IsNack;
        }

        public virtual async Task<CloneStatusPayload> RequestCloneStatus(DeviceId deviceId)
        {
            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.RequestCloneStatus);
            var response = await SendRequestAsync(redboxPacket).ConfigureAwait(false);
            return new CloneStatusPayload(response.Payload);
        }

        /// <summary>
        /// The CRC must be exactly two bytes, or ArgumentException is thrown before anything is
        /// sent. The result is true unless the device nacks.
        /// </summary>
        public virtual async Task<bool> CheckGroupTableIntegrityAsync(DeviceId deviceId, byte[] crc)
        {
            if (crc.Length != 2)
                throw new ArgumentException("CRC must be 2 bytes");

            var redboxPacket = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.CheckIntegrity, crc);
            var response = await SendRequestAsync(redboxPacket, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// Asks the device for a channel discovery and returns only the clear channel from the
        /// parsed reply.
        /// </summary>
        public virtual async Task<RfChannel> GetClearChannelAsync(DeviceId deviceId)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.ChannelDiscovery);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            var discoveryResult = new RfChannelDiscoveryPayload(response.Payload);
            return discoveryResult.ClearChannel;
        }

        public virtual async Task<RfChannelScanResultsPayload> RequestChannelScanResults(DeviceId deviceId)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.RequestChannelScanResults);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new RfChannelScanResultsPayload(response.Payload);
        }

        public virtual async Task WriteRfSettingsAsync(DeviceId deviceId, RfSettingsPayload payload)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.SetSetting, payload);
            await SendRequestAsync(request).ConfigureAwait(false);
        }

        public virtual async Task<RfSettingsPayload> ReadRfSettingsAsync(DeviceId deviceId)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.GetSetting);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new RfSettingsPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task WriteAdvRfSettingsAsync(DeviceId deviceId, AdvancedRfSettingsPayload payload)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.SetAdvRf, payload);
            await SendRequestAsync(request).ConfigureAwait(false);
        }

        public virtual async Task<AdvancedRfSettingsPayload> ReadAdvRfSettingsAsync(DeviceId deviceId)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.GetAdvRf);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new AdvancedRfSettingsPayload(response.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// A negative delay sends only the channel byte. Zero or more appends the delay capped at
        /// 255; 600, for example, becomes 255.
        /// </summary>
        public virtual async Task SetRfChannelAsync(DeviceId deviceId, RfChannel channel, int delaySeconds = -1)
        {
            var channelBinary = (byte)channel;
            var payload = (delaySeconds < 0) ? new [] { channelBinary } : new [] { channelBinary, (byte)Math.Min(delaySeconds, 255) };
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.SetRfChannel, payload);
            await SendRequestAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// The address goes out as produced by NetworkAddress.ToBytes.
        /// </summary>
        public virtual async Task SetnEcydAddressAsync(DeviceId deviceId, NetworkAddress address)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.SetnEcydAddress, address.ToBytes());
            await SendRequestAsync(request).ConfigureAwait(false);
        }

        public virtual async Task<ManufacturingBlockPayload> ReadManufactureBlock(DeviceId deviceId)
        {
            var request = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.ReadManufacturingBlock);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new ManufacturingBlockPayload(response.Payload);
        }

        /// <summary>
        /// Sent with an explicitly empty payload.
        /// </summary>
        public virtual async Task<VersionValuePayload> GetFirmwareVersion(DeviceId deviceId)
        {
            var payload = new SimpleBinaryChunk(new byte[] { });
            var packet = new SensorNetPacket(deviceId, AccessPointId, SensorNetSubject.ReadDeviceVersion, payload);
            var response = await SendRequestAsync(packet).ConfigureAwait(false);
            return new VersionValuePayload(response.Payload);
        }

        public virtual async Task<KeyValueHealthPayload> GetHealthData(DeviceId deviceId, byte index)
        {
            var payload = new SimpleBinaryChunk(new[] { index });
            var packet = new SensorNetPacket(deviceId, AccessPointId, SensorNetSubject.ReadVersionsAndHealthMessages, payload);
            var response = await SendRequestAsync(packet).ConfigureAwait(false);
            return new KeyValueHealthPayload(response.Payload);
        }

        /// <summary>
        /// Returns null when the device nacks, instead of throwing; an acked reply is parsed from
        /// byte 2 onward.
        /// </summary>
        public virtual async Task<PayloadsCrcPayload> GetPayloadsCRC(DeviceId id)
        {
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.GetPayloadsCrc);
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            if (response.IsAck)
            {
                return new PayloadsCrcPayload(response.Payload.Skip(2).ToArray());
            }
            return null;
        }

        /// <summary>
        /// Skips the queue and its retries: the request goes straight to SendPriorityRequestAsync,
        /// so neither _blockPacketQueuing nor a pause holds it back. The response task is taken
        /// before sending. Any exception is logged and reported as false, and so is a nack.
        /// </summary>
        public virtual async Task<bool> AuthenticateRedboxBleSession(DeviceId deviceId, AuthenticationAttemptPayload payload)
        {
            var packet = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.AuthenticationRequest, payload);
            var responseOptions = SensorNetRequestOptions.AllowNack | SensorNetRequestOptions.FiveSecondTimeout;
            var request = new SensorNetRequest(packet, responseOptions);
            try
            {
                var responseTask = request.WaitForResponse().ConfigureAwait(false);
                await SendPriorityRequestAsync(request).ConfigureAwait(false);
                var response = await responseTask;
                return ! response.IsNack;
            }
            catch (Exception e)
            {
                Log.Error($"Authentication failed: {e.ToString()}");
            }
            return false;
        }

        public virtual async Task<bool> RekeyRedboxBle(DeviceId id, SetBleAuthenticationPayload payload)
        {
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.SetBleAuthenticationKey, payload);
            // Uses TenSecondTimeout for this request. A nack gives false.
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack|SensorNetRequestOptions.TenSecondTimeout).ConfigureAwait(false);
            return ! response.IsNack;
        }

        public virtual async Task<bool> RekeyRedboxRf(DeviceId id, SetRfAuthenticationPayload payload)
        {
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.SetRfAuthenticationKey, payload);
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack|SensorNetRequestOptions.TenSecondTimeout).ConfigureAwait(false);
            return ! response.IsNack;
        }

        public virtual async Task<string> ReadBleMacAddress(DeviceId deviceId)
        {
            var packet = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.ReadBleMacAddress);
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            var payload = new BleMacAddressPayload(response.Payload.Skip(2).ToArray());
            return payload.BleMacAddress;
        }

        public virtual async Task<NetworkPingPayload> NetworkPing(DeviceId deviceId)
        {
            // A fixed byte sequence is sent as the ping body.
            var payload = new byte[] { 0x54, 0x68, 0x69, 0x73, 0x20, 0x69, 0x73, 0x20, 0x61, 0x20, 0x68, 0x69, 0x64, 0x64, 0x65, 0x6e, 0x20, 0x6d, 0x65, 0x73, 0x73, 0x61, 0x67, 0x65, 0x20, 0x70, 0x69, 0x6e, 0x67, 0x20, 0x74, 0x65, 0x73, 0x74, 0x21 };
            var packet = new SensorNetPacket(deviceId, AccessPointId, SensorNetSubject.PingExtended, payload);
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            // A reply counts only if it is acked and longer than one byte. The first byte is
            // dropped before parsing; otherwise the method returns null.
            if (response.IsAck && response.Payload.Length > 1)
            {
                return new NetworkPingPayload(response.Payload.Skip(1).ToArray());
            }
            return null;
        }

        /// <summary>
        /// Pings from the access point side to deviceId; ValidatePing decides how many rounds are
        /// needed.
        /// </summary>
        public virtual async Task<PingResults> Ping(DeviceId deviceId, int allowedFailures = PingPayload.AllowedFailures, List<Tuple<int, int>> pingRequirements = null)
        {
            var packet = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.Ping);
            return await ValidatePing(packet, allowedFailures, pingRequirements).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks sourceDeviceId to ping targetAddress, whose bytes form the payload, and judges the
        /// result the same way as Ping.
        /// </summary>
        public virtual async Task<PingResults> RemotePing(DeviceId sourceDeviceId, NetworkAddress targetAddress, int allowedFailures, List<Tuple<int, int>> pingRequirements)
        {
            var packet = new RedboxPacket(sourceDeviceId, AccessPointId, RedboxSubject.RemotePing, targetAddress.ToBytes());
            return await ValidatePing(packet, allowedFailures, pingRequirements).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the same request over and over. Acked replies are collected without their first
        /// two bytes, while nacks and missing replies count as failures. It stops once
        /// PingPayload.RequiresMorePing says no more are needed or reports the link good. Any other
        /// exception is logged and ends the loop early, and the result then reflects what was
        /// gathered.
        /// </summary>
        private async Task<PingResults> ValidatePing(RedboxPacket request, int allowedFailures, List<Tuple<int, int>> pingRequirements)
        {
            var pingResults = new List<PingPayload>();
            var failures = 0;
            bool linkIsGood = false;
            bool requiresMorePing;

            do
            {
                try
                {
                    var response = await SendRequestAsync(request, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
                    if (response.IsAck)
                    {
                        pingResults.Add(new PingPayload(response.Payload.Skip(2).ToArray()));
                    }
                    else
                    {
                        failures++;
                    }
                }
                catch (NoPacketResponseReceivedException)
                {
                    failures++;
                }
                catch (Exception e)
                {
                    Log.Error($"{DateTime.Now}:  ValidatePing unexpected exception: {e.ToString()}");
                    break;
                }

                requiresMorePing = PingPayload.RequiresMorePing(pingResults, failures, out linkIsGood, allowedFailures, pingRequirements);
            }
            while (requiresMorePing && !linkIsGood);
            Log.Info(ResultsToString(pingResults, failures, linkIsGood));

            return new PingResults(pingResults, failures, linkIsGood);
        }

        /// <summary>
        /// Produces text of the form {"Ping Results": Ping Test Succeeded,  Ping Failures: 0, RSSI
        /// Data: [To: a From: b]...}, with one bracket per reply.
        /// </summary>
        private string ResultsToString(List<PingPayload> rssiList, int failedCount, bool linkIsGood)
        {
            var pfStr = linkIsGood ? "Succeeded" : "Failed";
            string resultStr = $"Ping Test {pfStr},  Ping Failures: {failedCount}, RSSI Data: ";

            resultStr += string.Join("", rssiList.Select(r => $"[To: {r.RssiTo} From: {r.RssiFrom}]"));
            resultStr = "{\"Ping Results\": " + resultStr + "}";

            return resultStr;
        }

        /// <summary>
        /// Sends 1 to enable and 0 to disable. Returns true only when the reply is an ack.
        /// </summary>
        public virtual async Task<bool> SetGroupMonitorLegacyOtaMode(DeviceId id, bool enabled = true)
        {
            const byte ecydTrue = 1;
            const byte ecydFalse = 0;

            var ecydEnabled = enabled ? ecydTrue : ecydFalse;
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.SetGroupMonitorLegacyOtaMode, new[] { ecydEnabled });
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return response.IsAck;
        }

        /// <summary>
        /// Enabled is 1 and Disabled follows as 2. These are the byte values
        /// SetAllowNetworkingAsync sends.
        /// </summary>
        private enum AllowNetworking : byte
        {
            Enabled = 1,
            Disabled
        }

        public virtual async Task SetAllowNetworkingAsync(DeviceId id, bool allowNetworking)
        {
            var param = allowNetworking ? AllowNetworking.Enabled : AllowNetworking.Disabled;
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.SetOption, new[] { (byte)param });
            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        public virtual async Task<bool> GetNetworkingAllowed(DeviceId id)
        {
            var packet = new RedboxPacket(id, AccessPointId, RedboxSubject.GetOption);
            var response = await SendRequestAsync(packet).ConfigureAwait(false);
            // Only the last reply byte is checked: 1 means enabled, and any other value means
            // disabled.
            return response.Payload.Last() == (int)AllowNetworking.Enabled;
        }

        /// <summary>
        /// Delete is 0 and Add is 1, sent as the first payload byte.
        /// </summary>
        enum AddDeleteDevice : byte
        {
            Delete,
            Add
        }

        [Obsolete("Deprecated, use AddToNetwork or DropFromNetwork instead.")]
        async Task<bool> RequestNetworkAddDrop(DeviceId deviceId, AddDeleteDevice action)
        {
            var packet = new RedboxPacket(deviceId, AccessPointId, RedboxSubject.NetworAddDrop, new[] { new [] { (byte)action } });
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return ! response.IsNack;
        }

        /// <summary>
        /// Adds the device under the given group; airDeviceType is sent as part of the payload.
        /// </summary>
        public virtual async Task<bool> AddToNetwork(DeviceId deviceId, NetworkAddress address, GroupId groupId, AirDeviceType airDeviceType)
        {
            return await RequestDirectNetworkAddDelete(deviceId, address, groupId, AddDeleteDevice.Add, airDeviceType);
        }

        /// <summary>
        /// Drops the device with AirDeviceType.Default in the device type field.
        /// </summary>
        public virtual async Task<bool> DropFromNetwork(DeviceId deviceId, NetworkAddress address, GroupId groupId)
        {
            return await RequestDirectNetworkAddDelete(deviceId, address, groupId, AddDeleteDevice.Delete, AirDeviceType.Default);
        }

        [Obsolete("Use DropFromNetwork method instead")]
        public virtual async Task<bool> DirectDropFromNetwork(DeviceId ecydId, NetworkAddress address, GroupId groupId)
        {
            return await DropFromNetwork(ecydId, address, groupId);
        }

        /// <summary>
        /// Payload order: action byte, address, device type, group id. True unless the device
        /// nacks.
        /// </summary>
        async Task<bool> RequestDirectNetworkAddDelete(DeviceId ecydId, NetworkAddress address, GroupId groupId, AddDeleteDevice action, AirDeviceType airDeviceType)
        {
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.DirectNetworkAddDelete, new[] { new[] { (byte)action }, address.ToBytes(), airDeviceType.ToBytes(), groupId.ToBytes()});
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return ! response.IsNack;
        }

        /// <summary>
        /// Pages through the group ids. Each request carries the last id of the previous page as
        /// its reference, starting from GroupId.Default. Default entries are dropped, and a HashSet
        /// removes ids repeated across pages, so the order of the returned list is not guaranteed.
        /// </summary>
        public virtual async Task<List<GroupId>> ReadDeviceTableGroups(DeviceId ecydId)
        {
            var groupIds = new HashSet<GroupId>();
            var reference = GroupId.Default;
            while (true)
            {
                var results = await ReadDeviceTableGroupsByReference(ecydId, reference).ConfigureAwait(false);
                foreach (var gid in results.GroupIds.Where(gid => gid != GroupId.Default).ToList())
                {
                    groupIds.Add(gid);
                }
                if (results.IsFinal)
                {
                    break;
                }
                reference = results.LastGroupId;
            }
            return groupIds.ToList();
        }

        async Task<ReadDeviceTableGroupIdResponsePayload> ReadDeviceTableGroupsByReference(DeviceId ecydId, GroupId reference)
        {
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.ReadNetworkGroupIds, reference.ToBytes());
            var result = await SendRequestAsync(packet).ConfigureAwait(false);
            return new ReadDeviceTableGroupIdResponsePayload(result.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// Pages through the addresses of one group the same way, starting from
        /// NetworkAddress.Default and carrying the last address forward. Default entries are
        /// dropped and duplicates are merged.
        /// </summary>
        public virtual async Task<List<NetworkAddress>> ReadDeviceTableAddresses(DeviceId ecydId, GroupId groupId)
        {
            var addresses = new HashSet<NetworkAddress>();
            var reference = NetworkAddress.Default;
            while (true)
            {
                var results = await ReadDeviceTableAddressesByReference(ecydId, groupId, reference).ConfigureAwait(false);
                foreach (var adr in results.Addresses.Where(adr => adr != NetworkAddress.Default).ToList())
                {
                    addresses.Add(adr);
                }
                if (results.IsFinal)
                {
                    break;
                }
                reference = results.LastAddress;
            }
            return addresses.ToList();
        }
        async Task<ReadDeviceTableDevicesResponsePayload> ReadDeviceTableAddressesByReference(DeviceId ecydId, GroupId groupId, NetworkAddress reference)
        {
            // The group id comes first in the payload, followed by the reference address.
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.ReadNetworkDeviceAddresses, new[] { groupId.ToBytes(), reference.ToBytes() });
            var result = await SendRequestAsync(packet).ConfigureAwait(false);
            return new ReadDeviceTableDevicesResponsePayload(result.Payload.Skip(2).ToArray());
        }

        public virtual async Task DeleteNetworkGroupData(DeviceId ecydId, GroupId groupId)
        {
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.NetworkGroupDelete, groupId.ToBytes());
            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the channel as one byte with FiveSecondTimeout and parses the reply from byte 2
        /// onward.
        /// </summary>
        public virtual async Task<EdgeDeviceDiscoveryPayload> EdgeDeviceDiscovery(DeviceId ecydId, RfChannel channel)
        {
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.RequestnEcydScanResults, new[] { (byte)channel });
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.FiveSecondTimeout).ConfigureAwait(false);
            return new EdgeDeviceDiscoveryPayload(response.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// Sends 1 to enable and 0 to disable. Returns true only when the reply is an ack.
        /// </summary>
        public virtual async Task<bool> SetEdgeDeviceLegacyMode(DeviceId ecydId, bool enabled)
        {
            const byte ecydTrue = 1;
            const byte ecydFalse = 0;

            var ecydEnabled = enabled ? ecydTrue : ecydFalse;
            var packet = new RedboxPacket(ecydId, AccessPointId, RedboxSubject.SetnEcydLegacyMode, new[] { ecydEnabled });
            var response = await SendRequestAsync(packet, SensorNetRequestOptions.AllowNack).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task SetVlcCode(DeviceId id, VlcId vlcId)
        {
            var payload = VlcCodePayload.FromValue(vlcId);
            var packet = new IndoorPositioningPacket(id, AccessPointId, IndoorPositioningSubject.SetVlcCode, payload);
            await SendRequestAsync(packet).ConfigureAwait(false);
        }

        public virtual async Task<VlcId> GetVlcCode(DeviceId id)
        {
            var packet = new IndoorPositioningPacket(id, AccessPointId, IndoorPositioningSubject.GetVlcCode);
            var response = await SendRequestAsync(packet).ConfigureAwait(false);
            // The VLC id is built from the whole reply payload, with no leading bytes dropped.
            return new VlcId(response.Payload.ToArray());
        }

        public virtual async Task SetIndoorPositioningMode(DeviceId id, bool enabled)
        {
            // Enabled sends 1 and disabled a single zero byte, with FiveSecondTimeout.
            var payload = enabled ? new[] { (byte)1 } : new byte[1];
            var packet = new IndoorPositioningPacket(id, AccessPointId, IndoorPositioningSubject.SetIpsMode, payload);
            await SendRequestAsync(packet, SensorNetRequestOptions.FiveSecondTimeout).ConfigureAwait(false);
        }

        public virtual async Task<bool> WriteTriggerEffectChunk(DeviceId deviceId, byte[] address, byte[] data)
        {
            var payload = TriggerEffectChunk.FromAddressData(address, data);
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.WriteChunk, payload);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return !response.IsNack;
        }

        public virtual async Task<TriggerEffectChunk> ReadTriggerEffectChunk(DeviceId deviceId, byte[] address)
        {
            // Only the first two bytes of address are sent, so callers pass the two-byte form
            // built from four hex digits.
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.ReadChunk, new[] { new[] { address[0], address[1] } });
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new TriggerEffectChunk(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<TriggerEffectChunkInfo> ReadTriggerEffectLengthAndCrc(DeviceId deviceId)
        {
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.ReadCountAndCrc);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return new TriggerEffectChunkInfo(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<bool> ClearTriggerEffectTable(DeviceId deviceId)
        {
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.ClearAllChunks);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// Clears the table, then writes each chunk at i times 32 as a four-hex-digit address;
        /// chunk 2 goes to 0x0040, sent as 0x00, 0x40. It then reads back the length and CRC. The
        /// result is true only if the reported length equals the bytes written and, for a non-empty
        /// table, the CRC-CCITT of the whole table with seed 0xFFFF matches.
        /// </summary>
        public virtual async Task<bool> WriteCompleteTriggerEffect(DeviceId deviceId, TriggerEffectTable triggerEffects)
        {
            if (!await ClearTriggerEffectTable(deviceId).ConfigureAwait(false))
            {
                return false;
            }

            var bytesWritten = 0;
            for (var i = 0; i < triggerEffects.ChunkCount; i++)
            {
                var chunk = triggerEffects.GetChunk(i);
                const int MAX_CHUNK_BYTES = 32;
                // The addresses assume every chunk except the last is exactly 32 bytes long.
                var bytesAlreadyWritten = i * MAX_CHUNK_BYTES;
                var destination = BitHelper.HexToBytes(bytesAlreadyWritten.ToString("X4"));

                if (!await WriteTriggerEffectChunk(deviceId, destination, chunk).ConfigureAwait(false))
                {
                    return false;
                }
                bytesWritten += chunk.Length;
            }

            var info = await ReadTriggerEffectLengthAndCrc(deviceId).ConfigureAwait(false);
            if (info==null)
            {
                return false;
            }
            var crc = BitHelper.BytesToUInt32(BitHelper.CalcCrcCcitt(triggerEffects.GetBytes(), BitHelper.InitialCrcValue.CRC_SEED_0xFFFF));
            return ((info.MapLengthAsInt == bytesWritten) && ((info.MapLengthAsInt == 0) || (info.Crc == crc)));
        }

        /// <summary>
        /// Reads 32-byte windows from 0 up to the reported length; length 70 reads at 0x0000,
        /// 0x0020 and 0x0040. An empty chunk returns null. A CRC mismatch on a non-empty map throws
        /// ArgumentException.
        /// </summary>
        public virtual async Task<TriggerEffectTable> ReadCompleteTriggerEffect(DeviceId deviceId)
        {
            const int MAX_CHUNK_BYTES = 32;
            var info = await ReadTriggerEffectLengthAndCrc(deviceId).ConfigureAwait(false);
            if (info==null)
            {
                return null;
            }
            var payloadBytes = new List<byte>();
            for (var i = 0; i < info.MapLengthAsInt; i += MAX_CHUNK_BYTES)
            {
                var address = BitHelper.HexToBytes(i.ToString("X4"));
                var chunk = await ReadTriggerEffectChunk(deviceId, address).ConfigureAwait(false);
                if (chunk.ChunkData.Length < 1)
                {
                    return null;
                }
                payloadBytes.AddRange(chunk.ChunkData);
            }
            var triggerEffect = new TriggerEffectTable(payloadBytes.ToArray());
            var crc = BitHelper.BytesToUInt32(BitHelper.CalcCrcCcitt(payloadBytes.ToArray(), BitHelper.InitialCrcValue.CRC_SEED_0xFFFF));
            if ((info.Crc != crc) && (info.MapLengthAsInt != 0))
            {
                throw new ArgumentException("Failed to read complete trigger effect map");
            }
            return triggerEffect;
        }

        /// <summary>
        /// Sends the preset index followed by the token. Succeeds only if the reply is not a nack
        /// and its third byte echoes the index.
        /// </summary>
        public virtual async Task<bool> WritePresetSceneToken(DeviceId deviceId, byte presetIndex, byte setPoint, bool wallPodSaveEnabled)
        {
            var token = PresetSceneToken.BasicTokenFromValues(presetIndex, setPoint, wallPodSaveEnabled);
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.WritePresetSceneToken, new IList<byte>[] { new byte[] { presetIndex }, token });
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return !(response.IsNack) && (response.Payload.GetBytes(2, 1)[0] == presetIndex);
        }

        /// <summary>
        /// The reply must be exactly 10 bytes with bytes 2 and 3 equal, or DataMisalignedException
        /// is thrown. The token is parsed from byte 3 onward.
        /// </summary>
        public virtual async Task<PresetSceneToken> ReadPresetSceneToken(DeviceId deviceId, byte presetIndex)
        {
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.ReadPresetSceneToken, new[] { presetIndex });
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            var token = response.Payload;
            if (token.Length != 10 || (token[2] != token[3]))
            {
                throw new DataMisalignedException(token.ToString());
            }
            return new PresetSceneToken(response.Payload.Skip(3).ToArray());
        }

        /// <summary>
        /// True unless the device nacks the restore.
        /// </summary>
        public virtual async Task<bool> RestoreDefaultSceneTokens(DeviceId deviceId)
        {
            var request = new TriggerEffectPacket(deviceId, AccessPointId, TriggerEffectSubject.RestorePresetSceneTokens);
            var response = await SendRequestAsync(request).ConfigureAwait(false);
            return !response.IsNack;
        }

        /// <summary>
        /// The AirEcy requests from here on all go to AirGatewayAlias with
        /// DefaultAirEcyPacketOptions. The setters return the ack or not-nack state of the reply,
        /// and the getters parse the reply from byte 2 onward.
        /// </summary>
        public virtual async Task<bool> SetSiteId(SiteIdPayload siteIdPayload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetSiteId, siteIdPayload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return !response.IsNack;
        }

        public virtual async Task<SiteIdPayload> GetSiteId()
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetSiteId);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new SiteIdPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<bool> SetGroupLabel(GroupLabelPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetGroupLabel, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<GroupLabelPayload> GetGroupLabel(GroupId groupId)
        {
            // The group is identified by its id bytes in the payload.
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetGroupLabel, groupId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new GroupLabelPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<ChecksumPayload> GetDeviceCrc(DeviceId ecyId)
        {
            // The device whose CRC is wanted travels as the payload.
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetDeviceCrc, ecyId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new ChecksumPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<GroupCrcPayload> GetGroupCrc(GroupId groupId)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetGroupCrc, groupId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new GroupCrcPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<bool> SetBatteryDeviceUserLabel(DeviceUserLabelPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceUserLabel, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<DeviceUserLabelPayload> GetBatteryDeviceUserLabel(DeviceId deviceId)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetBatteryDeviceUserLabel, deviceId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new DeviceUserLabelPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<bool> SetBatteryDeviceFwBlFwNumbers(DeviceFWNumbersPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceFwBlFwNumbers, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<DeviceFWNumbersPayload> GetBatteryDeviceFwBlFwNumbers(DeviceId deviceId)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetBatteryDeviceFwBlFwNumbers, deviceId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new DeviceFWNumbersPayload(response.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// Sends one request per entry from GetValues(true), in that order. A failure stops the
        /// remaining entries.
        /// </summary>
        public virtual async Task SetBatteryDeviceFirmwareVersions(DeviceId id, VersionValuePayload payload)
        {
            var versions = payload.GetValues(true);
            foreach (var x in versions)
            {
                var driverPayload = DeviceFirmwareVersionPayload.FromValues(id, x.Key, x.Value);
                await SetBatteryDeviceFirmwareVersion(driverPayload).ConfigureAwait(false);
            }
        }

        async Task SetBatteryDeviceFirmwareVersion(DeviceFirmwareVersionPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceFirmwareVersion, payload);
            await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
        }

        public virtual async Task<bool> SetBatteryDeviceProductDateCodes(DeviceProductDateCodesPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceProductDateCodes, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<DeviceProductDateCodesPayload> GetBatteryDeviceProductDateCodes(DeviceId deviceId)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetBatteryDeviceProductDateCodes, deviceId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new DeviceProductDateCodesPayload(response.Payload.Skip(2).ToArray());
        }

        public virtual async Task<bool> SetBatteryDeviceCapabilities(DeviceCapabilitiesPayload payload)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceCapabilities, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<DeviceCapabilitiesPayload> GetBatteryDeviceCapabilities(DeviceId deviceId)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetBatteryDeviceCapabilities, deviceId.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new DeviceCapabilitiesPayload(response.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// StandardSettings selects the default-settings subject, and any other namespace selects
        /// the master one. The same choice decides the getter below.
        /// </summary>
        async Task<bool> SetBatteryDeviceSettings(DeviceId id, DataFieldNamespace dataFieldNamespace, SettingsPayload settings)
        {
            var subject = (dataFieldNamespace == DataFieldNamespace.StandardSettings) ? AirEcySubject.SetBatteryDeviceDefaultSettings : AirEcySubject.SetBatteryDeviceMasterSettings;
            var payload = RemoteSettingsPayload.FromValues(dataFieldNamespace, id, settings);
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, subject, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        async Task<RemoteSettingsPayload> GetBatteryDeviceSettings(DeviceId id, DataFieldNamespace dataFieldNamespace)
        {
            var subject = (dataFieldNamespace == DataFieldNamespace.StandardSettings) ? AirEcySubject.GetBatteryDeviceDefaultSettings : AirEcySubject.GetBatteryDeviceMasterSettings;
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, subject, id.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            // The reply is parsed in the namespace that was asked for.
            return new RemoteSettingsPayload(dataFieldNamespace, response.Payload.Skip(2).ToArray());
        }

        public virtual async Task ClearBatteryDeviceData(GroupId groupId)
        {
            await ClearNetworkDataByGroupId(groupId, AirEcySubject.ClearBatteryDeviceData).ConfigureAwait(false);
        }

        public virtual async Task ClearGroupData(GroupId groupId)
        {
            await ClearNetworkDataByGroupId(groupId, AirEcySubject.GroupDecommission).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by both clear operations; only the subject differs, and the group id is the
        /// payload.
        /// </summary>
        async Task ClearNetworkDataByGroupId(GroupId groupId, AirEcySubject airSubject)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, airSubject, groupId.ToBytes());
            await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
        }

        public Task<bool> SetBatteryDeviceDefaultSettings(DeviceId id, SettingsPayload settings)
        {
            return SetBatteryDeviceSettings(id, DataFieldNamespace.StandardSettings, settings);
        }

        public Task<RemoteSettingsPayload> GetBatteryDeviceDefaultSettings(DeviceId id)
        {
            return GetBatteryDeviceSettings(id, DataFieldNamespace.StandardSettings);
        }

        public Task<bool> SetBatteryDeviceMasterSettings(DeviceId id, SettingsPayload settings)
        {
            return SetBatteryDeviceSettings(id, DataFieldNamespace.MasterSettings, settings);
        }

        public Task<RemoteSettingsPayload> GetBatteryDeviceMasterSettings(DeviceId id)
        {
            return GetBatteryDeviceSettings(id, DataFieldNamespace.MasterSettings);
        }

        public virtual async Task<bool> SetBatteryDeviceGlobalSettings(DeviceId id, WideBitmaskChannelPayload channelPayload)
        {
            // The device id and the channel payload are combined into one
            // RemoteWideBitmaskChannelPayload.
            var payload = RemoteWideBitmaskChannelPayload.FromValues(id, channelPayload);
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.SetBatteryDeviceGlobalSettings, payload);
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return response.IsAck;
        }

        public virtual async Task<RemoteWideBitmaskChannelPayload> GetBatteryDeviceGlobalSettings(DeviceId id)
        {
            var request = new AirEcyPacket(DeviceId.AirGatewayAlias, AccessPointId, AirEcySubject.GetBatteryDeviceGlobalSettings, id.ToBytes());
            var response = await SendRequestAsync(request, DefaultAirEcyPacketOptions).ConfigureAwait(false);
            return new RemoteWideBitmaskChannelPayload(response.Payload.Skip(2).ToArray());
        }

        /// <summary>
        /// Shared by the three repeater commands; true unless the device nacks.
        /// </summary>
        async Task<bool> SendRepeaterPacketRequest(DeviceId deviceId, RepeaterSubject repeaterSubject)
        {
            var packet = new RepeaterPacket(deviceId, AccessPointId, repeaterSubject);
            var response = await SendRequestAsync(packet).ConfigureAwait(false);
            return !response.IsNack;
        }

        public virtual async Task<bool> FindRepeater(DeviceId deviceId)
        {
            return await SendRepeaterPacketRequest(deviceId, RepeaterSubject.FindRepeater).ConfigureAwait(false);
        }

        public virtual async Task<bool> ClairitySetRepeater(DeviceId deviceId)
        {
            return await SendRepeaterPacketRequest(deviceId, RepeaterSubject.ClairitySetRepeater).ConfigureAwait(false);
        }

        public virtual async Task<bool> ClairityUnsetRepeater(DeviceId deviceId)
        {
            return await SendRepeaterPacketRequest(deviceId, RepeaterSubject.ClairityUnsetRepeater).ConfigureAwait(false);
        }
        #endregion

        #region Metadata Support

        /// <summary>
        /// When resetting, the method sends the reset and then polls status until metadata is
        /// pending. It then reads entries until nothing is pending. Without a reset, an access
        /// point with nothing pending returns an empty list. With useCache the access point's
        /// metadata is read as it stands, without a reset.
        /// </summary>
        public virtual async Task<IList<MetadataPayload>> ReadZoneMetadataAsync(bool resetMetadata = true, bool useCache = false)
        {
            // useCache wins over resetMetadata: with it, no reset is sent and status is read only
            // once before collecting.
            resetMetadata = resetMetadata && !useCache;
            // send reset metadata
            if (resetMetadata)
            {
                await SendRequestAsync(SensorNetSubject.ResetMetaData).ConfigureAwait(false);
            }

            StatusValueCollection status;

            // wait for metadata to be pending
            do
            {
                // With a reset, status is polled back to back, with no delay, until
                // MetadataPending turns on.
                status = await ReadDeviceStatusAsync(AccessPointId, default(StatusIdentifier)).ConfigureAwait(false);
            } while (!IsMetadataPending(status) && resetMetadata != false);

            var payloads = new List<MetadataPayload>();
            // Reads one entry, then re-reads status to see whether more are pending.
            while (IsMetadataPending(status))
            {
                await ReadMetadataPayloadAsync(payloads).ConfigureAwait(false);
                status = await ReadDeviceStatusAsync(AccessPointId, default(StatusIdentifier)).ConfigureAwait(false);
            }

            return payloads;
        }

        /// <summary>
        /// Returns false when there is no MetadataPending value at all.
        /// </summary>
        protected static bool IsMetadataPending(IEnumerable<StatusValue> status)
        {
            var statusValue = status.FirstOrDefault(s => s.Type == StatusType.MetadataPending);
            return statusValue != null && statusValue.GetValueBool();
        }

        /// <summary>
        /// Adds up every DeviceCount value; 3 and 5 give 8, and none gives 0.
        /// </summary>
        protected static int GetDeviceCount(IEnumerable<StatusValue> status)
        {
            var count = 0;
            foreach (var statusValue in status)
            {
                if (statusValue.Type == StatusType.DeviceCount)
                {
                    count += statusValue.GetValueInt32();
                }
            }
            return count;
        }

        /// <summary>
        /// Only entries whose parent is the access point, and which are not the access point's own
        /// entry, change the list. A new child is appended. A known child is replaced when
        /// DeviceWasAdded is set and removed otherwise. Every entry, used or not, is acked with its
        /// subject and child id.
        /// </summary>
        protected virtual async Task ReadMetadataPayloadAsync(IList<MetadataPayload> payloads)
        {
            var packet = await SendRequestAsync(SensorNetSubject.GetMetaData).ConfigureAwait(false);
            var metadata = new MetadataPayload(packet.Payload);
            var childId = metadata.GetDeviceID();
            var parentId = metadata.GetParentID();

            if (parentId == AccessPointId && parentId != childId)
            {
                var i = payloads.FindIndex(d => d.GetDeviceID() == childId);
                if (i < 0)
                {
                    payloads.Add(metadata);
                }
                else if (metadata.DeviceWasAdded)
                {
                    payloads[i] = metadata;
                }
                else
                {
                    payloads.RemoveAt(i);
                }
            }
            var msg = childId.ToBytes();
            await SendAckAsync(packet.Subject, msg).ConfigureAwait(false);
        }
        #endregion

        #region AGT GFX

        /// <summary>
        /// Asks about the scene file for buttonId. The first reply byte is dropped before parsing.
        /// </summary>
        public async Task<GfxFileListResponsePayload> GetFileExistence(DeviceId deviceId, int buttonId)
        {
            var response = await FileOperations(deviceId, buttonId, GfxCommand.GetFileExistence);
            return new GfxFileListResponsePayload(new ArraySegment<byte>(response.Payload.GetBytes(),1, response.Payload.Length-1));
        }

        public async Task<GfxCrcResponsePayload> GetCrcDetails(DeviceId deviceId)
        {
            // Fourteen-byte command frame: the command byte, a zero type byte, then twelve bytes
            // for a file name, which stay zero here.
            var byteDataPayload = new byte[14];
            byteDataPayload[0] = (byte)GfxCommand.GetCrc;
            byteDataPayload[1] = 0x00;
            Encoding.UTF8.GetBytes(string.Empty).CopyTo(byteDataPayload, 2);

            var response = await SendRequestAsync(deviceId, SensorNetSubject.GfxFileOperation, SensorNetRequestOptions.AllowNack, new[] { byteDataPayload }).ConfigureAwait(false);
            return new GfxCrcResponsePayload(new ArraySegment<byte>(response.Payload.GetBytes(), 1, response.Payload.Length - 1));
        }

        /// <summary>
        /// Builds the fourteen-byte frame: the command, file type 0x03 for the wallpod file or 0x02
        /// for scene{buttonId}.bin, then the UTF-8 name from offset 2. Names must fit in 12 bytes;
        /// scene12.bin uses 11. The wallpod name ignores buttonId.
        /// </summary>
        async Task<SensorNetPacket> FileOperations(DeviceId deviceId, int buttonId, GfxCommand gfxSubject, bool isWallpod = false)
        {
            var byteDataPayload = new Byte[14];
            byteDataPayload[0] = (byte) gfxSubject;
            byteDataPayload[1] = isWallpod ? (byte) 0x03 : (byte) 0x02;

            var fileName = isWallpod ? "virtdev.bin" : $"scene{buttonId}.bin";
            var byteFileName = Encoding.UTF8.GetBytes(fileName);
            byteFileName.CopyTo(byteDataPayload, 2);

            return await SendRequestAsync(deviceId, SensorNetSubject.GfxFileOperation,
                SensorNetRequestOptions.AllowNack, new[] { byteDataPayload }).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the scene file and asks for its size, then closes and reopens it and reads from
        /// offset 0 in 16-byte chunks into _responseFile. It returns null on a nack, on a size
        /// reply of three bytes or fewer, on a size of 0 or 1, or if the close or the reopen is not
        /// acked.
        /// </summary>
        public virtual async Task<SceneFile> ReadGraphicWallpodSceneFileAsync(DeviceId destinationId, int buttonId,
                int fileFormat, bool returnDefaultOnFail = false)
        {
            _responseFile.Clear();
            SceneFile sceneFile = null;
            var response = await FileOperations(destinationId, buttonId, GfxCommand.FileOpenForRead);
            if (!response.IsNack)
            {
                response = await FileOperations(destinationId, buttonId, GfxCommand.FileSize);
                if (!response.IsNack)
                {
                    var responseFileSize = response.Payload.GetBytes();
                    if (responseFileSize.Length > 3)
                    {
                        var bigEndianConverter = new BigEndianBitConverter();
                        // The size is a big-endian 32-bit value that starts after the first reply
                        // byte.
                        long size = bigEndianConverter.ToUInt32(responseFileSize, 1);
                        if (size > 1)
                        {
                            var closeResponse = await FileOperations(destinationId, buttonId, GfxCommand.CloseFile);
                            if (closeResponse.Subject == SensorNetSubject.Ack)
                            {
                                var openResponse = await FileOperations(destinationId, buttonId, GfxCommand.FileOpenForRead);
                                if (openResponse.Subject == SensorNetSubject.Ack && size > 0)
                                {
                                    // A size of 40 gives 3 chunks of 16, 16 and 8 bytes.
                                    var chunks = (int) Math.Ceiling(size/(double) MaxFileReadSize);
                                    byte numBytesToRead = MaxFileReadSize;
                                    //client only read the correct size of a file regardless the buffer requested 16 bytes
                                    for (var i = 0; i < chunks; i++)
                                    {
                                        if ((i + 1) == chunks)
                                        {
                                            // The last chunk asks only for the remainder. A size
                                            // of 32 gives a second chunk of 16.
                                            numBytesToRead = (byte) (size - MaxFileReadSize*i); // last chunk
                                        }
                                        //client read the file and copy to the buffer
                                        await ReadAndCopyToBuffer(destinationId, i, numBytesToRead)
                                            .ConfigureAwait(false);
                                    }
                                    //Creates the Scene File from the byte[]
                                    sceneFile = SceneFile.FromBytes(_responseFile.ToArray());
                                }
                            }
                        }
                    }
                }
            }
            return sceneFile;
        }

        /// <summary>
        /// Reads at offset packetNumber times 16. An acked reply is appended without its first
        /// byte; a reply that is not acked appends nothing.
        /// </summary>
        private async Task<SensorNetPacket> ReadAndCopyToBuffer(DeviceId device,int packetNumber,byte numBytesToRead)
        {
            var response = await SendReadCommand(device, (MaxFileReadSize * packetNumber), numBytesToRead).ConfigureAwait(false);
            if (response.Subject == SensorNetSubject.Ack)
            {
                _responseFile.AddRange(response.Payload.GetBytes().Skip(1));
            }
            return response;
        }

        public async Task<SensorNetPacket> SendReadCommand(DeviceId device, int offset,byte numBytesToRead )
        {
            var payload = CreateReadPayload(offset, numBytesToRead);
            return
                    await SendRequestAsync(device, SensorNetSubject.GfxFileOperation, SensorNetRequestOptions.AllowNack, new[] { payload });
        }

        /// <summary>
        /// Six bytes: the command, the offset as a 32-bit big-endian value, then the byte count.
        /// </summary>
        private static byte[] CreateReadPayload(int offset, byte numBytesToRead)
        {
            var offsetBytes = new byte[6];
            offsetBytes[0] = (byte) GfxCommand.FileRead;
            new BigEndianBitConverter().CopyBytes(offset, offsetBytes, 1);
            offsetBytes[5] = numBytesToRead;
            return offsetBytes;
        }

        /// <summary>
        /// Six-byte header of command, file type and 32-bit big-endian offset, followed by the
        /// data. The writers send this with offset 0x80000000 and no data after the last chunk, and
        /// count its ack as success.
        /// </summary>
        private static byte[] CreateWritePayload(FileType fileType,long offset, byte[] data)
        {
            var addressDataBytes = BitHelper.HexToBytes(BitHelper.BytesToHex(new BigEndianBitConverter().GetBytes(Convert.ToUInt32(offset))));
            var payload = new byte[6 + data.Length];
            payload[0] = (byte)GfxCommand.FileWrite;
            payload[1] = (byte)fileType;
            addressDataBytes.CopyTo(payload, 2);
            data.CopyTo(payload, 6);
            return payload;
        }

        /// <summary>
        /// Creates the file, waits 2000 ms, writes 16-byte chunks, sends the 0x80000000 write, then
        /// waits 2500 ms. The result is false at the first nack.
        /// </summary>
        public virtual async Task<bool> WriteGraphicWallpodSceneFileAsync(DeviceId deviceId, int buttonID, SceneFile file)
        {
            var success = false;
            var data = file.GetBytes();
            var destinationId = deviceId;
            var response = await FileOperations(destinationId, buttonID, GfxCommand.CreateFile);
            if (!response.IsNack)
            {
                //Wait 2s from request to see nack or ack a create request on the device side other wise it may nack the write request.
                await Task.Delay(GFX_PAUSE_ON_CREATE_OR_WRITE);
                if (await WriteFileToDevice(data, destinationId, FileType.Scenes))
                {
                    var gfxCommand = CreateWritePayload(FileType.Scenes, 0x80000000, new byte[0]);
                    var response3 = await SendRequestAsync(destinationId, SensorNetSubject.GfxFileOperation,
                        SensorNetRequestOptions.AllowNack, new[] { gfxCommand }).ConfigureAwait(false);
                    if (!response3.IsNack)
                    {
                        success = true;
                        await Task.Delay(GFX_PAUSE_ON_CREATE_OR_WRITE+500);
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// For each 16-byte piece the offset is 16 times its index as 32-bit big-endian; piece 3
        /// starts at 0x00000030. Stops and returns false at the first nack.
        /// </summary>
        private async Task<bool> WriteFileToDevice(byte[] array, DeviceId deviceId,FileType fileType)
        {
            var success = true;
            var convertedList =  ToByteArrayList(array);
            var bigEndianBitConverter = new BigEndianBitConverter();
            for (var i = 0; i < convertedList.Count(); i++)
            {
                var offsetBytes = BitHelper.HexToBytes(BitHelper.BytesToHex(bigEndianBitConverter.GetBytes(MaxFileReadSize * i)));
                var dataBytes = BitHelper.HexToBytes(BitHelper.BytesToHex(convertedList[i]));
                var payload = new byte[2 + offsetBytes.Length + dataBytes.Length];
                payload[0] = (byte) GfxCommand.FileWrite;
                payload[1] = (byte) fileType;
                offsetBytes.CopyTo(payload, 2);
                dataBytes.CopyTo(payload, 2 + offsetBytes.Length);
                var gfxWriteResponse = await SendRequestAsync(deviceId, SensorNetSubject.GfxFileOperation,
                    SensorNetRequestOptions.AllowNack, new[] {payload}).ConfigureAwait(false);
                if (gfxWriteResponse.IsNack)
                {
                    success = false;
                    break;
                }
            }
            return success;
        }

        /// <summary>
        /// The same fourteen-byte frame as GetCrcDetails, with the refresh command and no file
        /// name.
        /// </summary>
        public async Task RefershGFXData(DeviceId deviceId)
        {
            var byteDataPayload = new byte[14];
            byteDataPayload[0] = (byte)GfxCommand.RefershShared;
            byteDataPayload[1] = 0x00;
            var fileName = "";
            var byteFileName = Encoding.UTF8.GetBytes(fileName);
            byteFileName.CopyTo(byteDataPayload, 2);
            await SendRequestAsync(deviceId, SensorNetSubject.GfxFileOperation, SensorNetRequestOptions.AllowNack, new[] { byteDataPayload }).ConfigureAwait(false);
        }

        /// <summary>
        /// Graphic wallpods delete scene{buttonID}.bin through a file command. Other devices get
        /// DeleteScene with the 1-based button sent 0-based, followed by a 500 ms pause when it
        /// succeeds.
        /// </summary>
        public async Task<bool> DeleteScene(DeviceId deviceId, int buttonID, bool isGraphicWallpod)
        {
            var status = false;
            var destinationId = deviceId;

            if (isGraphicWallpod)
            {
                var filename = $"scene{buttonID}.bin";
                var byteDataPayload = new byte[14];
                byteDataPayload[0] = (byte)GfxCommand.FileDelete;
                byteDataPayload[1] = (byte)FileType.Scenes;
                var byteFileName = Encoding.UTF8.GetBytes(filename);
                byteFileName.CopyTo(byteDataPayload, 2);


                var response = await SendRequestAsync(destinationId, SensorNetSubject.GfxFileOperation,
                SensorNetRequestOptions.AllowNack, new[] { byteDataPayload }).ConfigureAwait(false);

                status = !response.IsNack;
            }
            else
            {
                var response = await SendRequestAsync(destinationId, SensorNetSubject.DeleteScene, SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)(buttonID - 1) } }).ConfigureAwait(false);
                status = !response.IsNack;
                if (status)
                {
                    await Task.Delay(GFX_PAUSE_DELAY);
                }
            }
            return status;
        }

        /// <summary>
        /// Splits the data into MaxFileReadSize pieces for WriteFileToDevice.
        /// </summary>
        List<byte[]> ToByteArrayList(byte[] array)
        {
            var splittedArray = SplitArray(array, MaxFileReadSize);
            return splittedArray;
        }

        /// <summary>
        /// Produces pieces of chunkLength with a shorter last one; 40 bytes with a length of 16
        /// give 16, 16 and 8. An empty array gives an empty list.
        /// </summary>
        List<byte[]> SplitArray(byte[] array, int chunkLength)
        {
            var numOfChunk = Math.Ceiling(array.Length / (double)chunkLength);
            var list = new List<byte[]>();
            {
                for (var i = 0; i < numOfChunk; i++)
                {
                    byte[] data;
                    if ((i + 1) < numOfChunk)
                        data = new byte[chunkLength];
                    else
                        data = new byte[array.Length - (chunkLength * i)];
                    Array.Copy(array, (i * chunkLength), data, 0, data.Length);
                    list.Add(data);
                }
            }
            return list;
        }
        #endregion

        #region AGT GFX Wallpod
        /// <summary>
        /// Reads the wallpod file much like the scene reader, but reopens only once after the size
        /// check, without a close. Failures throw SensorNetCommException, except a failed first
        /// open with setDefaultIfNecessary, which returns a default line for every pole. A
        /// successful result always has one line per pole, from GetWallPodList.
        /// </summary>
        public virtual async Task<GfxWallPodFile> ReadGFXWallSettingsAsync(bool isGFX, DeviceId deviceId, int poleCount,
            bool returnDefaultOnFail = false, bool setDefaultIfNecessary = false)
        {
            _responseFile.Clear();
            var destinationId = deviceId;
            var response = await FileOperations(destinationId, 0, GfxCommand.FileOpenForRead, true);
            // With setDefaultIfNecessary a device without a readable file gets the default line
            // of every pole instead of an error.
            if (response.IsNack && setDefaultIfNecessary)
                return GetWallPodList(isGFX, GfxWallPodFile.FromBytes(new byte[2], isGFX), poleCount);
            if (response.IsNack)
                throw new SensorNetCommException($"Failed to open the file: {VirtualDeviceFile}");
            response = await FileOperations(destinationId, 0, GfxCommand.FileSize, true);
            if (response.IsNack)
                throw new SensorNetCommException($"Failed to read file: {VirtualDeviceFile}");

            var responseFileSize = response.Payload.GetBytes();
            if (responseFileSize.Length > 3)
            {
                var bigEndianConverter = new BigEndianBitConverter();
                long size = bigEndianConverter.ToUInt32(responseFileSize, 1);
                if (size > 0)
                {
                    var openResponse = await FileOperations(destinationId, 0, GfxCommand.FileOpenForRead, true);
                    // The file is opened a second time before reading, so the reads start at
                    // offset 0.
                    if (openResponse.Subject == SensorNetSubject.Ack && size > 0)
                    {
                        var chunks = (int) Math.Ceiling(size/(double) MaxFileReadSize);
                        byte numBytesToRead = MaxFileReadSize;
                        //client only read the correct size of a file regardless the buffer requested 16 bytes
                        for (var i = 0; i < chunks; i++)
                        {
                            if ((i + 1) == chunks)
                            {
                                numBytesToRead = (byte) (size - MaxFileReadSize*i); // last chunk
                            }
                            //client read the file and copy to the buffer
                            await ReadAndCopyToBuffer(destinationId, i, numBytesToRead).ConfigureAwait(false);
                        }
                        var configuredWallpods = GfxWallPodFile.FromBytes(_responseFile.ToArray(), isGFX);
                        return GetWallPodList(isGFX, configuredWallpods, poleCount);
                    }
                }
            }

            throw new SensorNetCommException($"Failed to read file: {VirtualDeviceFile}");
        }

        /// <summary>
        /// Builds one line for each pole index from 0 to poleCount minus 1. It takes the configured
        /// line with the same WallPodIndex, or else creates a Secure default named after the
        /// 1-based pole, in the format version of the first configured line, or 1 if there is none.
        /// Lines whose index is outside that range are dropped. The input object is changed and
        /// returned.
        /// </summary>
        private GfxWallPodFile GetWallPodList(bool isGFX, GfxWallPodFile configuredWallpods, int poleCount)
        {
            var fullWallpodList = new List<GfxWallPodLine>();
            var formatPoint = 1;
            if (configuredWallpods.WallPods.Count > 0)
            {
                formatPoint =  configuredWallpods.WallPods[0].FormatVersion;
            }
            for (var poleIndex = 0; poleIndex < poleCount; poleIndex++)
            {
                GfxWallPodLine addressedWallpodList = null;
                //Find a matching pole index line
                if (configuredWallpods.WallPods.Count > 0)
                {
                    addressedWallpodList =
                        configuredWallpods.WallPods.FirstOrDefault(item => item.WallPodIndex == poleIndex);
                }
                //if not found
                if (addressedWallpodList == null)
                {
                    //Create a default line.
                    addressedWallpodList = GfxWallPodLine.FromValues(isGFX, formatPoint, poleIndex,
                        GfxWallPodType.Secure, (poleIndex + 1).ToString(), 0);
                }
                fullWallpodList.Add(addressedWallpodList);
            }
            configuredWallpods.WallPods = fullWallpodList; //Set the wallpod list
            return configuredWallpods;
        }

        /// <summary>
        /// Sends the button and a play flag of 1 to play or 0 otherwise. No reply after the retries
        /// gives false instead of an exception.
        /// </summary>
        public async Task<bool> ExecuteSceneGFX(int buttonId, DeviceId deviceId, bool isPlay)
        {
            try
            {
                var playFlag = isPlay ? (byte)1 : (byte)0;
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ExecuteScene,
                SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)buttonId, playFlag } }).ConfigureAwait(false);
                return !response.IsNack;
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
        }

        /// <summary>
        /// The same sequence as WriteGraphicWallpodSceneFileAsync, using the wallpod file and the
        /// Config type, and without the 2000 ms pause after create.
        /// </summary>
        public virtual async Task<bool> WriteGFXWallpodSettingsAsync(DeviceId deviceId, GfxWallPodFile file,
            bool returnDefaultOnFail = false)
        {
            var success = false;
            var destinationId = deviceId;
            var response = await FileOperations(destinationId, 0, GfxCommand.CreateFile, true);
            if (!response.IsNack)
            {
                var fileData = file.GetBytes();

                if (await WriteFileToDevice(fileData, destinationId, FileType.Config))
                {
                    var gfxCommand = CreateWritePayload(FileType.Config, 0x80000000, new byte[0]);
                    var response3 = await SendRequestAsync(destinationId, SensorNetSubject.GfxFileOperation,
                                                SensorNetRequestOptions.AllowNack, new[] { gfxCommand }).ConfigureAwait(false);
                    if (!response3.IsNack)
                    {
                        success = true;
                        await Task.Delay(GFX_PAUSE_ON_CREATE_OR_WRITE + 500);
                    }
                }
            }

            return success;
        }
        #endregion
        #region Scene Selector Support

        /// <summary>
        /// Recalls the scene, waits 500 ms, then reads lines until a setting is missing or
        /// terminal. A file is returned only when the first line is LocalPreset, named Scene N with
        /// N equal to buttonId plus 1; buttonId 0 gives "Scene 1". Otherwise the result is null.
        /// </summary>
        public async Task<SceneFile> ReadnSceneSelectorSceneFileAsync(DeviceId destinationId, int buttonId,
    int fileFormat, bool returnDefaultOnFail = false)
        {
            try
            {
                var response = await SendRequestAsync(destinationId, SensorNetSubject.RecallScene,
                SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)buttonId } }).ConfigureAwait(false);
                if (response.IsAck)
                {
                    await Task.Delay(GFX_PAUSE_DELAY);
                    var name = $"Scene {buttonId + 1}";
                    try
                    {
                        var lines =
                            await ReadAllSceneLines(destinationId, buttonId).ConfigureAwait(false);
                        if (lines.Count > 0 && lines[0].Type == SceneType.LocalPreset)
                        {
                            var header = SceneFileHeader.FromValues(fileFormat, name, SceneType.LocalPreset,
                                SceneExpirationTime.Never);
                            return new SceneFile(header, lines);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
                {
                    throw;
                }

            return null;
        }

        /// <summary>
        /// Collects lines until RetrieveNextSetting returns null or a terminal payload; the
        /// terminal payload itself is not added.
        /// </summary>
        private async Task<List<SceneLine>> ReadAllSceneLines(DeviceId destinationId, int buttonId)
        {
            var lines = new List<SceneLine>();
            while (true)
            {
                var payload = await RetrieveNextSetting(destinationId, buttonId).ConfigureAwait(false);
                if ((payload == null) || (payload.IsTerminal))
                {
                    break;
                }
                lines.Add(payload.SceneLine);
            }
            return lines;
        }

        /// <summary>
        /// Asks for the next setting with LocalPresetRead. A nack, or a reply whose GetCrc16() is
        /// 0, ends the list with null. Otherwise LocalPresetPoll fetches the setting: a nack there
        /// throws, and a good reply is parsed without its first byte. A 500 ms pause follows each
        /// setting fetched.
        /// </summary>
        private async Task<SceneSelectorPayload> RetrieveNextSetting(DeviceId destinationId, int buttonId)
        {
            SceneSelectorPayload payload = null;
            var response = await SendRequestAsync(destinationId, SensorNetSubject.LocalPresetRead,
                SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)buttonId } }).ConfigureAwait(false);
            if (!response.IsNack && response.Payload.GetCrc16() > 0)
            {
                var readResponse = await SendRequestAsync(destinationId, SensorNetSubject.LocalPresetPoll,
                    SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)buttonId } }).ConfigureAwait(false);
                if (readResponse.IsNack)
                {
                    throw new SensorNetCommException("Device nacked poll setting command.." + destinationId);
                }
                else
                {
                    var payloadTwo = new ArraySegment<byte>(readResponse.Payload.GetBytes(), 1, readResponse.Payload.Length - 1);
                    payload = SceneSelectorPayload.FromPayload(payloadTwo);
                }
                await Task.Delay(GFX_PAUSE_DELAY);
            }
            return payload;
        }
        /// <summary>
        /// Sends the button and a play flag of 1 or 0. No reply after the retries gives false.
        /// </summary>
        public async Task<bool> ExecuteSceneSelectorScene(int buttonId, DeviceId deviceId, bool isPlay)
        {
            try
            {
                var ecydPlay = isPlay ? (byte)1: (byte)0;
                var response = await SendRequestAsync(deviceId, SensorNetSubject.ExecuteScene,
                SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)buttonId,ecydPlay} }).ConfigureAwait(false);
                return !response.IsNack;
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the preset, sending the button 0-based, then writes each line with a 500 ms
        /// pause after it. It then reads the CRC back and compares it with crc16. Any nack returns
        /// false early, and any exception gives false.
        /// </summary>
        public virtual async Task<bool> WriteSceneSelectorSceneAsync(DeviceId deviceId, int buttonID, bool isDelete, List<SceneLine> lines, int crc16)
        {
            var success = true;
            var destinationId = deviceId;
            try
            {
                var response = await SendRequestAsync(destinationId, SensorNetSubject.DeleteScene,
                    SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)(buttonID-1) } }).ConfigureAwait(false);
                if (response.IsNack) return false;

                await Task.Delay(GFX_PAUSE_DELAY);

                foreach (var line in lines)
                {
                    var localPresetWritePayload = SceneSelectorPayload.FromValues(buttonID, SceneSelectorSubCommand.SceneLine, line);
                    var responseNack = await SendRequestAsync(destinationId, SensorNetSubject.LocalPresetWrite,
                        SensorNetRequestOptions.AllowNack, new[] { localPresetWritePayload.GetBytes() }).ConfigureAwait(false);
                    if (responseNack.IsNack) return false;

                    await Task.Delay(GFX_PAUSE_DELAY);
                }

                var responseRead = await SendRequestAsync(destinationId, SensorNetSubject.LocalPresetRead,
                     SensorNetRequestOptions.AllowNack, new[] { new[] { (byte)(buttonID-1) } }).ConfigureAwait(false);
                if (responseRead.IsNack) return false;

                // The CRC is the big-endian value in reply bytes 1 and 2; 0x12 and 0x34 give
                // 0x1234.
                var crcRead = responseRead.Payload[1] << 8 & 0xFF00 | responseRead.Payload[2] & 0xFF;
                if (crcRead == crc16)
                {
                    success = true;
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }
        #endregion
    }
}
