/*
 * Pairs a test on a request packet with a function that produces the response bytes.
 * ResponseRuleset calls ShouldApplyRule first and BuildResponseTo only for a matching rule.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System;

namespace ZalviRen.Redbox.Simulator
{
    public class ResponseRule
    {
        private Predicate<SensorNetPacket> _condition;
        private Func<SensorNetPacket, byte[]> _responseFactory;

        public ResponseRule(Predicate<SensorNetPacket> condition, Func<SensorNetPacket, byte[]> responseFactory)
        {
            _condition = condition;
            _responseFactory = responseFactory;
        }

        public bool ShouldApplyRule(SensorNetPacket request)
        {
            return _condition(request);
        }

        public byte[] BuildResponseTo(SensorNetPacket request)
        {
            return _responseFactory(request);
        }

        /// <summary>
        /// These shared rules match every packet. NeverRespond yields an empty array, not null.
        /// </summary>
        public static ResponseRule AckEverything = new ResponseRule((p) => true, (p) => ResponseHelper.Ack(p));
        public static ResponseRule NackEverything = new ResponseRule((p) => true, (p) => ResponseHelper.Nack(p));
        public static ResponseRule NeverRespond = new ResponseRule((p) => true, (p) => new byte[0]);
    }
}
