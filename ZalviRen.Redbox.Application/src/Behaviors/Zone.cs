/*
 * Holds a zone as an ordered list of behavior values plus a map from device key to pole numbers,
 * and gives it value equality. Constructors that take device keys give each device a single pole
 * 0, while the parameterless constructor starts with empty collections. DeepCopy copies every pole
 * list and the behavior list, so edits to the copy do not reach the original. Equals compares
 * behavior values in order but each device's poles regardless of order, and GetHashCode is built
 * to agree with that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors
{
    public class Zone : IEquatable<Zone>
    {
        public List<int> BehaviorValues { get; set; }

        public Dictionary<string, List<int>> DevicePoles { get; set; }

        public Zone(Dictionary<string, List<int>> devicePoles, List<int> behaviorValues)
        {
            DevicePoles = devicePoles;
            BehaviorValues = behaviorValues;
        }

        public Zone() : this(new Dictionary<string, List<int>>(), new List<int>()) { }

        public Zone(Dictionary<string, List<int>> devicePoles) : this(devicePoles, new List<int>()) { }

        public Zone(List<string> deviceKeys) : this(deviceKeys, new List<int>()) {}

        /// <summary>
        /// Each key gets its own new list holding pole 0; a repeated key makes ToDictionary throw
        /// ArgumentException.
        /// </summary>
        public Zone(List<string> deviceKeys, List<int> behaviorValues) : this(deviceKeys.ToDictionary(d => d, x => new List<int> { 0 }), behaviorValues) {}

        public Zone DeepCopy()
        {
            var clone = new Zone();
            foreach (var kvp in DevicePoles)
            {
                var device = kvp.Key;
                var poles = kvp.Value;
                // Copying into a new list keeps the clone's pole lists independent of this zone's
                // lists.
                clone.DevicePoles.Add(device, new List<int>(poles));
            }
            clone.BehaviorValues = new List<int>(BehaviorValues);
            return clone;
        }

        /// <summary>
        /// Both counts are returned as strings; for example, devices with poles [0] and [0, 1] give
        /// devices "2" and poles "3".
        /// </summary>
        public Dictionary<string, string> GetDeviceCounts()
        {
            return new Dictionary<string, string>
            {
                {"devices", DevicePoles.Keys.Count.ToString()},
                {"poles", DevicePoles.Select(kvp => kvp.Value.Count).Sum().ToString()}
            };
        }

        /// <summary>
        /// Hashes behavior values in list order, but devices and their poles without regard to
        /// order, since Equals compares poles as sets.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 19;
                // This mix is order-sensitive, so [1, 2] and [2, 1] hash differently, matching the
                // ordered SequenceEqual check; unchecked lets the products wrap on overflow.
                foreach (int i in BehaviorValues)
                {
                    hash = hash * 31 + i.GetHashCode();
                }
                int devicesHash = 0;
                foreach (var pair in DevicePoles)
                {
                    // Pole values are summed into each entry, and entry hashes are summed across
                    // devices, so neither dictionary order nor pole order changes the result.
                    int entryHash = pair.Key.GetHashCode() * 31;
                    foreach (int i in pair.Value)
                    {
                        entryHash += i.GetHashCode();
                    }
                    devicesHash += entryHash;
                }
                hash = hash * 31 + devicesHash;
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Zone);
        }

        public bool Equals(Zone other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (BehaviorValues.Count != other.BehaviorValues.Count)
            {
                return false;
            }

            if (!BehaviorValues.SequenceEqual(other.BehaviorValues))
            {
                return false;
            }

            if (DevicePoles.Count != other.DevicePoles.Count)
            {
                return false;
            }

            foreach (var pair in DevicePoles)
            {
                var key = pair.Key;
                var poles = pair.Value;
                if (other.DevicePoles.TryGetValue(key, out List<int> otherPoles))
                {
                    if (poles.Count != otherPoles.Count)
                    {
                        return false;
                    }

                    // Intersect yields distinct elements; with equal counts, this check passes
                    // only when every pole of this device also appears in the other list, so [0,
                    // 1] equals [1, 0].
                    if (poles.Intersect(otherPoles).Count() != poles.Count)
                    {
                        return false;
                    }
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Two nulls are equal through ReferenceEquals, a null left operand gives false, and a null
        /// right operand reaches Equals(Zone), which returns false.
        /// </summary>
        public static bool operator ==(Zone left, Zone right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null)
            {
                return false;
            }

            return left.Equals(right);
        }

        public static bool operator !=(Zone left, Zone right)
        {
            if (ReferenceEquals(left, right))
            {
                return false;
            }

            if (left is null)
            {
                return true;
            }

            return !left.Equals(right);
        }

    }
}
