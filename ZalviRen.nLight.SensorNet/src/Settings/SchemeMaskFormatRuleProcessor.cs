/*
 * Keeps an ordered list of objects, each paired with a rule that tests a set of named integer
 * defines. Reduce returns every object whose rule accepts the given defines, in the order they
 * were added. Find ignores the rules and returns the first object that satisfies a predicate.
 */
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
    internal class SchemeMaskFormatRuleProcessor<T>
    {
        private readonly List<SchemeMaskFormatRule<T>> _rules = new List<SchemeMaskFormatRule<T>>();

        public void Add(T obj, MatchingRule processor)
        {
            _rules.Add(new SchemeMaskFormatRule<T>(obj, processor));
        }

        public List<T> Reduce(DefaultDictionary<string, int> defines)
        {
            var results = new List<T>();
            foreach (var rule in _rules)
            {
                // Every rule is tested, so an object added more than once appears once for each
                // matching entry.
                if (rule.Match(defines))
                    results.Add(rule.Object);
            }
            return results;
        }

        public T Find(System.Predicate<T> predicate)
        {
            var rule = _rules.Find(r => predicate(r.Object));
            // When nothing matches, the result is default(T), which cannot be told apart from a
            // stored default value.
            return rule == null ? default(T) : rule.Object;
        }
    }

    /// <summary>
    /// Pairs one object with the rule that decides whether Reduce includes it; both are fixed at
    /// construction.
    /// </summary>
    internal class SchemeMaskFormatRule<T>
    {
        public SchemeMaskFormatRule(T obj, MatchingRule rule)
        {
            Object = obj;
            Match = rule;
        }

        public T Object { get; private set; }

        public MatchingRule Match { get; private set; }
    }
}
