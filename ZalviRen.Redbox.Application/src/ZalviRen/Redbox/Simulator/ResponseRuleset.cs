/*
 * Chooses a response for a packet from prioritized rules and falls back to a default rule when
 * none matches.
 */
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Collections;

namespace ZalviRen.Redbox.Simulator
{
    public class ResponseRuleset
    {
        private PrioritizedSet<ResponseRule> _rules;
        private ResponseRule _defaultRule;

        public ResponseRuleset(ResponseRule defaultRule)
        {
            _rules = new PrioritizedSet<ResponseRule>();
            _defaultRule = defaultRule;
        }

        public void AddRule(ResponseRule rule, int priority = 100)
        {
            _rules.Add(rule, priority);
        }

        public byte[] BuildResponseTo(SensorNetPacket packet)
        {
            // Walks the rules in the order PrioritizedSet enumerates them and returns on the first
            // one whose condition holds, so later matching rules never run.
            foreach (var rule in _rules)
            {
                if (rule.ShouldApplyRule(packet))
                {
                    return rule.BuildResponseTo(packet);
                }
            }

            return _defaultRule.BuildResponseTo(packet);
        }
    }
}
