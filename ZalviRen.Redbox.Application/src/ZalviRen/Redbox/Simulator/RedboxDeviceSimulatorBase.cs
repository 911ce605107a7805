/*
 * Replies to SensorNet packets with the bytes chosen by a ruleset. The ruleset acks any packet
 * that no added rule claims, and subclasses can add rules through the protected field.
 */
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.Redbox.Simulator
{
    public class RedboxDeviceSimulatorBase
    {
        protected ResponseRuleset _responseRules;

        public RedboxDeviceSimulatorBase()
        {
            _responseRules = new ResponseRuleset(ResponseRule.AckEverything);
        }

        public byte[] BuildResponseTo(SensorNetPacket packet)
        {
            var result = _responseRules.BuildResponseTo(packet);
            return result;
        }
    }
}
