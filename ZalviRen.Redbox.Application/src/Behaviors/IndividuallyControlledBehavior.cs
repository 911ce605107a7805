/*
 * Models a behavior whose zones are each controlled on their own, kept in a single zone list. The
 * Type setter rejects the four broadcast types. The channel is fixed at -1, and setting it only
 * logs an error. GetBehaviorValues lazily yields one string dictionary per zone, adding occupancy
 * fields for IndividualOccupancy. Equality and hashing use the type and zone membership regardless
 * of order.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ZalviRen.Utils.Logging;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    // required by: ReSharper(x).DesignRules.OverrideObjectEqualsFinal
    public sealed class IndividuallyControlledBehavior : Behavior, IEquatable<IndividuallyControlledBehavior>
    {
        #region Constants

        /// <summary>
        /// Returned by ChannelIndex on every read.
        /// </summary>
        const int ChannelNotUsed = -1;
        public const int NotApplicableDimValue = -1; // used on individual daylight

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty zone list and IndividualDaylighting.
        /// </summary>
        public IndividuallyControlledBehavior()
        {
            IndividuallyControlledZones = new List<Zone>();
            Type = BehaviorType.IndividualDaylighting;
        }

        /// <summary>
        /// Chains to the default constructor so the list exists before the setter runs. Any
        /// broadcast type throws ArgumentException.
        /// </summary>
        public IndividuallyControlledBehavior(BehaviorType type) : this()
        {
            Type = type;
        }

        #endregion

        #region Properties

        public List<Zone> IndividuallyControlledZones { get; set; }

        /// <summary>
        /// The getter always returns -1. The setter never throws; it logs and drops the value, so
        /// code that sets a channel through the base class keeps running.
        /// </summary>
        public override int ChannelIndex
        {
            get => ChannelNotUsed;
            set => Log.Error(
                $"Illegal attempt to set the channel in an Individually Controlled Behavior {Type}");
        }

        private BehaviorType _type;

        public override BehaviorType Type
        {
            get => _type;
            set
            {
                // Only these four types are refused; any other value is stored.
                switch (value)
                {
                    case BehaviorType.BroadcastDaylighting:
                    case BehaviorType.BroadcastOccupancy:
                    case BehaviorType.SwitchControl:
                    case BehaviorType.PresetScene:
                        throw new ArgumentException("Cannot use a broadcasting behavior type");
                }

                _type = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. Each enumeration calls
        /// GetDeviceCounts again and reads the current zones, and index errors surface during
        /// enumeration.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> GetBehaviorValues()
        {
            foreach (var zone in IndividuallyControlledZones)
            {
                var zoneDictionary = zone.GetDeviceCounts();

                if (_type == BehaviorType.IndividualOccupancy)
                {
                    // Positions 0–5 and 8 match OccupancyDefinition.Individual, from
                    // ActivationMethod through Microphonics, plus FadeOffTime. Positions 6 and 7
                    // appear only in actualSettings, so nine values are needed.
                    // IndividualDaylighting zones get only device counts.
                    zoneDictionary["activationMethod"] = zone.BehaviorValues[0].ToString();
                    zoneDictionary["occupiedLevel"] = zone.BehaviorValues[1].ToString();
                    zoneDictionary["dimLevel"] = zone.BehaviorValues[2].ToString();
                    zoneDictionary["dimTimeout"] = zone.BehaviorValues[3].ToString();
                    zoneDictionary["offTimeout"] = zone.BehaviorValues[4].ToString();
                    zoneDictionary["microphonics"] = zone.BehaviorValues[5].ToString();
                    zoneDictionary["fadeOffTime"] = zone.BehaviorValues[8].ToString();
                    zoneDictionary["actualSettings"] = JsonConvert.SerializeObject(zone.BehaviorValues);
                }

                yield return zoneDictionary;
            }
        }

        #endregion

        #region Equatable

        /// <summary>
        /// Same scheme as the broadcast behavior: seed 19, times 31, then the type hash and the
        /// order-independent sum of zone hashes. There is no channel to include.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Allow arithmetic overflow, numbers will just "wrap around".
            {
                var hash = 19;
                hash = hash * 31 + Type.GetHashCode();

                // Zone hashes are summed because the order of the items in the list may not be the same.
                var zonesHash = 0;
                foreach (var zone in IndividuallyControlledZones)
                {
                    zonesHash += zone.GetHashCode();
                }

                hash = hash * 31 + zonesHash;

                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IndividuallyControlledBehavior);
        }

        /// <summary>
        /// Requires the same type and zone count, and every zone found in the other list. Intersect
        /// counts each distinct zone once, so a list with duplicate zones never passes the count
        /// check against a different instance.
        /// </summary>
        public bool Equals(IndividuallyControlledBehavior other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (Type != other.Type)
            {
                return false;
            }

            if (IndividuallyControlledZones.Count != other.IndividuallyControlledZones.Count)
            {
                return false;
            }

            if (IndividuallyControlledZones.Intersect(other.IndividuallyControlledZones).Count() !=
                IndividuallyControlledZones.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Equal references, including two nulls, are equal. A null left is unequal to anything
        /// else; otherwise Equals decides.
        /// </summary>
        public static bool operator ==(IndividuallyControlledBehavior left, IndividuallyControlledBehavior right)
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

        /// <summary>
        /// Always the negation of ==.
        /// </summary>
        public static bool operator !=(IndividuallyControlledBehavior left, IndividuallyControlledBehavior right)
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

        #endregion

        #region Logging

        /// <summary>
        /// Used by the ChannelIndex setter to report refused writes.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<IndividuallyControlledBehavior>();

        #endregion
    }
}
