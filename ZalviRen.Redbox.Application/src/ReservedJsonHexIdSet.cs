using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application
{
    public class ReservedJsonHexIdSet
    {
        /// <summary>
        /// Ranges are consumed in insertion order; the head range is used until it runs out, then
        /// dropped.
        /// </summary>
        Queue<ReservedHexIdRange> _ranges = new Queue<ReservedHexIdRange>();

        /// <summary>
        /// Count the number of addresses left across all ranges
        /// </summary>
        /// <returns>Return the total number of addresses remaining</returns>
        public int Count()
        {
            // Snapshot the queue so the sum is taken over a fixed set of ranges.
            var ranges = _ranges.ToArray();

            var count = 0;

            foreach (var r in ranges)
            {
                count += r.Count();
            }

            return count;
        }

        /// <summary>
        /// Returns and consumes the next reserved ID. Range rollover is handled internally. Exceptions are thrown if no more remain
        /// </summary>
        /// <returns>Return an uppercase 4-character hex string</returns>
        public string ReserveNext()
        {
            var next = string.Empty;
            // Loops because the head range may already be exhausted; each exhausted range is
            // dequeued and the next one tried.
            while (next == string.Empty)
            {
                if (_ranges.Count == 0)
                {
                    throw new IndexOutOfRangeException("No addresses remaining");
                }

                try
                {
                    next = _ranges.Peek().ReserveNext();
                }
                catch (IndexOutOfRangeException)
                {
                    // An exhausted range is removed for good, so later calls never revisit it.
                    _ranges.Dequeue();
                }
            }

            return next;
        }

        /// <summary>
        /// The width argument 2 is passed to every range built from a start and stop string.
        /// </summary>
        public void AddRange(string start, string stop) => AddRange(new ReservedHexIdRange(start, stop, 2));

        public void AddRange(ReservedHexIdRange range) => _ranges.Enqueue(range);

        public static ReservedJsonHexIdSet FromString(string s, Guid targetId)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new ReservedJsonHexIdSet();
            }

            // The stored form is a comma-separated list of objects without brackets, so wrapping
            // it in brackets makes a JSON array.
            var sets = $"[{s}]";

            var idSet = new ReservedJsonHexIdSet();
            try
            {
                var filter = Enumerable.ToList(JsonConvert.DeserializeObject<dynamic>(sets));
                foreach (var obj in filter)
                {
                    // Guids are compared case-insensitively, so entries for other targets are
                    // skipped whatever their casing.
                    if (obj.id.ToString().ToLower().Equals(targetId.ToString().ToLower()))
                    {
                        var low = obj.low.ToString();
                        var high = obj.high.ToString();
                        idSet.AddRange(ReservedHexIdRange.FromString($"{low}:{high}"));
                    }
                }
            }
            catch (JsonException ex)
            {
                // Parse failures are only reported; the ranges added before the failure are kept
                // and the partly filled set is returned.
                AppAnalytics.TrackException(ex, "Bad JSON", new Dictionary<string, string> { { "targetGuid", targetId.ToString() } });
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Unknown JSON error", new Dictionary<string, string> { { "targetGuid", targetId.ToString() } });
            }

            return idSet;
        }

        /// <summary>
        /// Plain ToString throws because the serialized form needs the owner's id in every entry.
        /// </summary>
        public override string ToString() => throw new NotSupportedException("Only ToString(Guid) is allowed");

        public string ToString(Guid sourceId)
        {
            // An empty set still serializes to one entry with low and high both "0000".
            var empty = "{\"id\":\"" + sourceId.ToString() + "\",\"low\":\"0000\",\"high\":\"0000\"}";

            if (_ranges.Count == 0)
            {
                return empty;
            }

            // Ranges whose own ToString is empty are left out of the output.
            var filtered = _ranges.Where(r => !string.IsNullOrEmpty(r.ToString())).ToList();


            if (filtered.Count == 0)
            {
                return empty;
            }
            else
            {
                // Produces the same bracketless comma-separated form that FromString reads back.
                return string.Join(",", filtered.Select(r => "{\"id\":\"" + sourceId.ToString() + "\",\"low\":\"" + r.StartAsString + "\",\"high\":\"" + r.StopAsString + "\"}"));
            }
        }

        public void RecklesslyAddMoreFakeIds(int count)
        {
            ReservedHexIdRange range;
            try
            {
                // HACK. The Redbox group definition doesn't handle properly the case of too many reserved Ids, so lie like
                // a crazy person and pretend there are more IDs free than there actually are

                var r = _ranges.Last();

                // Appends count + 1 IDs just past the last range's stop, e.g. stop 0x0010 with
                // count 5 gives 0011 to 0016.
                range = new ReservedHexIdRange((r.Stop + 1).ToString("X4"), (r.Stop + count + 1).ToString("X4"), 2);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                // Start at ID 1 since that conducts to a group GUID of 0
                range = new ReservedHexIdRange((1).ToString("X4"), (2 + count).ToString("X4"), 2);
            }

            // The extra range is queued last, so it is used only after all real ranges.
            AddRange(range);
        }
    }
}
