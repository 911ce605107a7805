/*
 * Keeps reserved hex ID ranges in a queue and hands out IDs from the front range until that range
 * runs out, then drops it and moves to the next. FromString and ToString use the same
 * comma-separated start:stop form, so a set can be saved and later restored with only its
 * remaining IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.Ids
{
    /// <summary>
    /// A set of reserved nodes. A given node may be assigned a hex ID from any of the contained ranges.
    /// </summary>
    public class ReservedHexIdSet
    {
        public int Count()
        {
            // Count adds up what is left in every queued range, including used-up ranges that
            // still count 0.
            var ranges = _ranges.ToArray();
            var sum = 0;
            foreach (var r in ranges)
                sum += r.Count();

            return sum;
        }

        public string ReserveNext()
        {
            var s = String.Empty;
            while (s == String.Empty)
            {
                if (_ranges.Count == 0)
                    throw new IndexOutOfRangeException("No addresses remaining");

                try
                {
                    // A used-up range throws, so it is dequeued and the loop tries the next range;
                    // once the queue is empty the loop ends with an exception.
                    s = _ranges.Peek().ReserveNext();
                }
                catch (IndexOutOfRangeException)
                {
                    _ranges.Dequeue();
                }
            }

            return s;
        }

        public void AddRange(string start, string stop)
        {
            AddRange(new ReservedHexIdRange(start, stop));
        }

        public void AddRange(ReservedHexIdRange range)
        {
            _ranges.Enqueue(range);
        }

        /// <summary>
        /// Sample input: "0:7D,9A:CD,E001:FFFF"
        /// </summary>
        public static ReservedHexIdSet FromString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new ReservedHexIdSet();

            var tokens = s.Split(',');
            var set = new ReservedHexIdSet();
            // Each token is parsed as one range with the default two-byte width.
            foreach (var token in tokens)
                set.AddRange(ReservedHexIdRange.FromString(token));

            return set;
        }

        public override string ToString()
        {
            if (_ranges.Count == 0)
                return string.Empty;

            var items = _ranges.ToArray()
                .Select(range => range.ToString())
                .Where(s => !String.IsNullOrEmpty(s));

            return string.Join(",", items);
        }

        private readonly Queue<ReservedHexIdRange> _ranges = new Queue<ReservedHexIdRange>();
    }
}
