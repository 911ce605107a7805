/*
 * Pairs an outgoing packet and its options with a future that a sender awaits through
 * WaitForResponse. Another party completes the request by passing either a response packet or an
 * exception, which resolves or faults the awaited task.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Threading;


namespace ZalviRen.nLight.SensorNet.Comm
{
    public class SensorNetRequest
    {
        public SensorNetPacket Packet { get; private set; }
        public SensorNetRequestOptions Options { get; private set; }
        /// <summary>
        /// Created once in the constructor and shared by WaitForResponse, SetResponse and
        /// SetException, so all three act on the same pending result.
        /// </summary>
        AutoResettingFuture<SensorNetPacket> _responseFuture;

        //*******************************************************************
        public SensorNetRequest(SensorNetPacket packet, SensorNetRequestOptions options)
        {
            Packet = packet;
            Options = options;
            _responseFuture = new AutoResettingFuture<SensorNetPacket>();
        }

        //*******************************************************************
        public Task<SensorNetPacket> WaitForResponse()
        {
            return _responseFuture.ExpectEvent();
        }

        //*******************************************************************
        public void SetResponse(SensorNetPacket response)
        {
            _responseFuture.SignalEvent(response);
        }

        //*******************************************************************
        public void SetException(Exception e)
        {
            _responseFuture.SignalException(e);
        }

    }
}
