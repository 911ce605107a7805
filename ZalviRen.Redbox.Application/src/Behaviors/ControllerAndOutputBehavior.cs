/*
 * Models a broadcast behavior that links a list of controller zones to a list of output zones on
 * one channel. The Type setter rejects the two individual types, so a constructor that is given
 * one of them throws. GetBehaviorValuesByZoneType turns each zone into a string dictionary: its
 * device counts plus entries read from fixed positions of its BehaviorValues. Which entries are
 * added depends on the type. Equality and hashing compare the type and zone membership regardless
 * of order, and ignore ChannelIndex.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    // required by: ReSharper(x).DesignRules.OverrideObjectEqualsFinal
    public sealed class ControllerAndOutputBehavior : Behavior, IEquatable<ControllerAndOutputBehavior>
    {
        #region Constants

        /// <summary>
        /// The type-only constructor uses -1 to mark a behavior that has no channel.
        /// </summary>
        public const int ChannelNotUsed = -1;
        public const int ChannelIndex0 = 0;

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with empty zone lists, so enumerating them in the methods below works before any
        /// zone is added. The defaults are BroadcastDaylighting on channel 0.
        /// </summary>
        public ControllerAndOutputBehavior()
        {
            ControllerZones = new List<Zone>();
            OutputZones = new List<Zone>();
            Type = BehaviorType.BroadcastDaylighting;
            ChannelIndex = ChannelIndex0;
        }

        /// <summary>
        /// Chains to the default constructor first so the lists exist. The Type setter then
        /// validates the type: IndividualDaylighting or IndividualOccupancy throws
        /// ArgumentException.
        /// </summary>
        public ControllerAndOutputBehavior(BehaviorType type, int channel) : this()
        {
            Type = type;
            ChannelIndex = channel;
        }

        /// <summary>
        /// For example, passing only BehaviorType.SwitchControl gives a behavior whose ChannelIndex
        /// is -1.
        /// </summary>
        public ControllerAndOutputBehavior(BehaviorType type) : this(type, ChannelNotUsed)
        {
        }

        #endregion

        #region Properties

        public List<Zone> ControllerZones { get; set; }
        public List<Zone> OutputZones { get; set; }

        public override int ChannelIndex { get; set; }

        /// <summary>
        /// Backing field for Type; GetBehaviorValuesByZoneType reads it directly.
        /// </summary>
        private BehaviorType _type;

        public override BehaviorType Type
        {
            get => _type;
            set
            {
                // Only the two individual types are refused; every other value is stored.
                switch (value)
                {
                    case BehaviorType.IndividualDaylighting:
                    case BehaviorType.IndividualOccupancy:
                        throw new ArgumentException("Cannot use an individual behavior type");
                }

                _type = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns (controller dictionaries, output dictionaries), one dictionary per zone in list
        /// order. Each starts from the zone's GetDeviceCounts result, and the type decides which
        /// BehaviorValues positions are added as strings.
        /// </summary>
        public (List<Dictionary<string, string>>, List<Dictionary<string, string>>) GetBehaviorValuesByZoneType()
        {
            var controllerValues = new List<Dictionary<string, string>>();
            var outputValues = new List<Dictionary<string, string>>();

            foreach (var controllerZone in ControllerZones)
            {
                var controllerZoneDictionary = controllerZone.GetDeviceCounts();

                // For BroadcastOccupancy, positions 0 and 1 match
                // OccupancyDefinition.Broadcaster.DimTimeout and Microphonics, so each controller
                // zone needs at least two values. The whole list is also kept as JSON under
                // actualSettings.
                if (_type == BehaviorType.BroadcastOccupancy)
                {
                    controllerZoneDictionary["dimTimeout"] = controllerZone.BehaviorValues[0].ToString();
                    controllerZoneDictionary["microphonics"] = controllerZone.BehaviorValues[1].ToString();
                    controllerZoneDictionary["actualSettings"] =
                        JsonConvert.SerializeObject(controllerZone.BehaviorValues);
                }

                controllerValues.Add(controllerZoneDictionary);
            }

            foreach (var outputZone in OutputZones)
            {
                var outputZoneDictionary = outputZone.GetDeviceCounts();

                if (_type == BehaviorType.BroadcastOccupancy)
                {
                    // Positions 0, 1, 2, 3 and 5 match OccupancyDefinition.Tracker's
                    // ActivationMethod, OccupiedLevel, DimLevel, OffTimeout and FadeOffTime.
                    // Position 4, MaintainDimOpenOffice, appears only in actualSettings, so six
                    // values are needed.
                    outputZoneDictionary["activationMethod"] = outputZone.BehaviorValues[0].ToString();
                    outputZoneDictionary["occupiedLevel"] = outputZone.BehaviorValues[1].ToString();
                    outputZoneDictionary["dimLevel"] = outputZone.BehaviorValues[2].ToString();
                    outputZoneDictionary["offTimeout"] = outputZone.BehaviorValues[3].ToString();
                    outputZoneDictionary["fadeOffTime"] = outputZone.BehaviorValues[5].ToString();
                    outputZoneDictionary["actualSettings"] = JsonConvert.SerializeObject(outputZone.BehaviorValues);
                }
                else if (_type == BehaviorType.BroadcastDaylighting)
                {
                    // If the values came from DaylightDefinition.Tracker.GetValuesFromSettings,
                    // position 0 holds the table key, not the offset. An offset of 0 is written as
                    // "11".
                    outputZoneDictionary["dualZoneOffset"] = outputZone.BehaviorValues[0].ToString();
                }
                else if (_type == BehaviorType.SwitchControl)
                {
                    // Position 0 matches SwitchDefinition.Tracker.DimmingAdjustment. Any other
                    // type, such as PresetScene, gets only the device counts.
                    outputZoneDictionary["dimmingAdjustment"] = outputZone.BehaviorValues[0].ToString();
                }

                outputValues.Add(outputZoneDictionary);
            }

            return (controllerValues, outputValues);
        }

        #endregion

        #region Equatable

        /// <summary>
        /// Starts at 19 and multiplies by 31 before adding each of three parts: the type hash, the
        /// summed controller zone hashes and the summed output zone hashes. Summing makes the
        /// result independent of order, matching Equals. ChannelIndex is left out, as it is in
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Allow arithmetic overflow, numbers will just "wrap around".
            {
                var hash = 19;
                // Worked example: after this line the hash is 589 + the type hash, wrapped on
                // overflow.
                hash = hash * 31 + Type.GetHashCode();

                // Zone hashes are summed because the order of the items in the list may not be the same.
                var controllerZonesHash = 0;
                foreach (var zone in ControllerZones)
                {
                    controllerZonesHash += zone.GetHashCode();
                }

                hash = hash * 31 + controllerZonesHash;

                var outputZonesHash = 0;
                foreach (var zone in OutputZones)
                {
                    outputZonesHash += zone.GetHashCode();
                }

                hash = hash * 31 + outputZonesHash;

                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ControllerAndOutputBehavior);
        }

        /// <summary>
        /// Two behaviors are equal when they have the same type and the same list counts, and every
        /// zone of this behavior's lists is found in the other's. Intersect yields each distinct
        /// zone once by Zone's equality, so the count check passes only when this behavior's zones
        /// are distinct. For example, [A, B] against [B, A] is equal, but [A, A] against [A, B] is
        /// not.
        /// </summary>
        public bool Equals(ControllerAndOutputBehavior other)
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

            // The count comparisons are cheap exits that run before the Intersect passes.
            if (ControllerZones.Count != other.ControllerZones.Count)
            {
                return false;
            }

            if (OutputZones.Count != other.OutputZones.Count)
            {
                return false;
            }

            if (ControllerZones.Intersect(other.ControllerZones).Count() != ControllerZones.Count)
            {
                return false;
            }

            if (OutputZones.Intersect(other.OutputZones).Count() != OutputZones.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The reference check covers both operands being null. A null left with a non-null right
        /// is false; otherwise Equals decides, and it returns false for a null right.
        /// </summary>
        public static bool operator ==(ControllerAndOutputBehavior left, ControllerAndOutputBehavior right)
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
        /// Mirrors ==, so a != b is always the negation of a == b.
        /// </summary>
        public static bool operator !=(ControllerAndOutputBehavior left, ControllerAndOutputBehavior right)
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
    }
}
