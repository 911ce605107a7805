/*
 * Converts between ordered integer lists of occupancy behavior values and DeviceProperty
 * dictionaries for three device roles: broadcaster, tracker and individual. In each nested class,
 * index constants fix each value's list position, and ValidateValues checks the list length and
 * value ranges. GetSettingsFromValues validates a list before mapping its positions to properties.
 * GetValuesFromSettingsValue reads a property dictionary back into a list; for Tracker and
 * Individual it goes through the validating GetValuesFromSettings, so a bad stored dictionary
 * throws ArgumentException when read. Broadcaster instead builds a one-entry list without
 * validation, and GetSettingsFromValues pads that list to two entries.
 */
using System;
using System.Collections.Generic;
using ZalviRen.WRC.Core;

namespace ZalviRen.Redbox.Application.Behaviors.WRC
{
    public static class OccupancyDefinition
    {
        public static class Broadcaster
        {
            /// <summary>
            /// Positions in the broadcaster value list: PIR sensitivity comes first and the
            /// microphonics delay second.
            /// </summary>
            public const int OccupancyPirSensitivity = 0;
            public const int MicrophonicsTimeDelay = 1;

            /// <summary>
            /// This delay is appended when a caller passes only the sensitivity, and it lies inside
            /// the accepted 15 to 1800 range, so the padded list passes validation.
            /// </summary>
            public const int DefaultMicrophonicsTimeDelay = 450;

            /// <summary>
            /// A broadcaster list must hold exactly two entries at validation time; a one-entry
            /// list is accepted only because GetSettingsFromValues pads it first.
            /// </summary>
            public static void CheckValuesLength(int length)
            {
                if (length != 2)
                {
                    throw new ArgumentException("Invalid list of occupancy broadcaster setting values");
                }
            }

            private static void ValidateValues(List<int> values)
            {
                CheckValuesLength(values.Count);

                // Enum.IsDefined rejects integers that match no declared PIRSensitivity member,
                // which a plain cast would let through.
                if (!(Enum.IsDefined(typeof(PIRSensitivity), values[OccupancyPirSensitivity])))
                {
                    throw new ArgumentException("Invalid PIRSensitivity value");
                }

                var microphonicsTimeDelay = values[MicrophonicsTimeDelay];
                // Both bounds are inclusive: 15 and 1800 pass, while 14 and 1801 throw.
                if (microphonicsTimeDelay < 15 || microphonicsTimeDelay > 1800)
                {
                    throw new ArgumentException("Invalid microphonics timeout");
                }
            }

            /// <summary>
            /// Returns only the sensitivity and does no validation; GetSettingsFromValues later
            /// appends the default delay to reach the two entries it requires.
            /// </summary>
            public static List<int> GetValuesFromSettings(PIRSensitivity occupancyPirSensitivity)
            {
                return new List<int> {
                    (int) occupancyPirSensitivity
                };
            }

            public static Dictionary<DeviceProperty, int> GetSettingsFromValues(List<int> values)
            {
                // The default is added to the caller's own list, so that list grows in place: [s]
                // becomes [s, 450]. Lists of any other length are left unchanged and rejected by
                // ValidateValues unless they already hold two entries.
                if (values.Count == 1)
                {
                    // This is a workaround to make things backwards compatible with devices that don't have microphonics timeout yet
                    values.Add(DefaultMicrophonicsTimeDelay);
                }

                ValidateValues(values);

                return new Dictionary<DeviceProperty, int> {
                    {DeviceProperty.OccupancyPirSensitivity, values[OccupancyPirSensitivity]},
                    {DeviceProperty.MicrophonicsTimeDelay, values[MicrophonicsTimeDelay]}
                };
            }

            /// <summary>
            /// Reading back keeps the stored microphonics delay when present; otherwise a round trip
            /// restores the default 450.
            /// </summary>
            public static List<int> GetValuesFromSettingsValue(Dictionary<DeviceProperty, int> settingsValue)
            {
                // The indexer throws KeyNotFoundException when the sensitivity property is absent,
                // and the enum cast accepts any integer because this read path does not validate.
                var values = GetValuesFromSettings((PIRSensitivity) settingsValue[DeviceProperty.OccupancyPirSensitivity]);
                int microphonicsTimeDelay;
                // When the delay property is missing, the list keeps a single entry, which
                // GetSettingsFromValues will pad with 450.
                if (settingsValue.TryGetValue(DeviceProperty.MicrophonicsTimeDelay, out microphonicsTimeDelay))
                {
                    values.Add(microphonicsTimeDelay);
                }
                return values;
            }
        }

        public static class Tracker
        {
            /// <summary>
            /// Positions in the five-entry tracker value list.
            /// </summary>
            public const int OnBy = 0;

            public const int TurnOnLevel = 1;
            public const int DimLevel = 2;
            public const int DimTimeout = 3;
            public const int OffTimeout = 4;

            public static void CheckValuesLength(int length)
            {
                if (length != 5)
                {
                    throw new ArgumentException("Invalid list of occupancy tracker setting values");
                }
            }

            private static void ValidateValues(List<int> values)
            {
                CheckValuesLength(values.Count);

                if (!(Enum.IsDefined(typeof(TurnOnMode), values[OnBy])))
                {
                    throw new ArgumentException("Invalid Turn ON mode value");
                }

                var turnOnLevel = values[TurnOnLevel];
                var dimLevel = values[DimLevel];
                var dimTimeout = values[DimTimeout];
                var individualOffTimeout = values[OffTimeout];

                // Levels must lie between 0 and 100, and the dim level may not exceed the turn-on
                // level; for example, a turn-on level of 80 with a dim level of 90 throws.
                if (turnOnLevel < 0 || turnOnLevel > 100)
                {
                    throw new ArgumentException("Invalid turn ON level");
                }
                if (dimLevel < 0 || dimLevel > 100 || dimLevel > turnOnLevel)
                {
                    throw new ArgumentException("Invalid dim level");
                }
                // The dim timeout is always required and must lie between 15 and 1800 inclusive.
                if (dimTimeout < 15 || dimTimeout > 1800)
                {
                    throw new ArgumentException("Invalid dim timeout");
                }
                // An off timeout of 0 is allowed as a special value; any other value must lie
                // between 15 and 1800. GetSettingsFromValues reads 0 as individual behavior being
                // off.
                if (individualOffTimeout != 0 && (individualOffTimeout < 15 || individualOffTimeout > 1800))
                {
                    throw new ArgumentException("Invalid OFF timeout");
                }
            }

            /// <summary>
            /// Builds the list in index order and then validates it, so an invalid combination
            /// throws ArgumentException instead of being returned.
            /// </summary>
            public static List<int> GetValuesFromSettings(TurnOnMode turnOnMode, int turnOnLevel, int dimLevel, int dimTimeout, int offTimeout)
            {
                var values = new List<int> {
                    (int) turnOnMode, turnOnLevel, dimLevel, dimTimeout, offTimeout
                };

                ValidateValues(values);

                return values;
            }

            public static Dictionary<DeviceProperty, int> GetSettingsFromValues(List<int> values)
            {
                ValidateValues(values);

                var dimLevel = values[DimLevel];
                var individualOffTimeout = values[OffTimeout];
                // The off level is derived from the off timeout: with dim level 30 and off timeout
                // 0, the off level becomes 30; with off timeout 600, it is 0.
                var individualBehaviorIsOff = individualOffTimeout == 0;
                var dimTimeout = values[DimTimeout];

                // OccupancyTimeoutEnabled receives the off timeout itself, so that property holds
                // either 0 or a timeout in seconds range rather than a 0/1 flag.
                return new Dictionary<DeviceProperty, int> {
                    {DeviceProperty.IndividualOccupancySense, values[OnBy]},
                    {DeviceProperty.IndividualOccpancyOnLevel, values[TurnOnLevel]},
                    {DeviceProperty.OccupancyDimmingLevel, dimLevel},
                    {DeviceProperty.OccupancyTimeoutDuration, dimTimeout},
                    {DeviceProperty.OccupancyTimeoutEnabled, individualOffTimeout},
                    {DeviceProperty.IndividualOccpancyOffLevel, individualBehaviorIsOff ? dimLevel : 0},
                };
            }

            public static List<int> GetValuesFromSettingsValue(Dictionary<DeviceProperty, int> settingsValue)
            {
                // Reads five properties and skips IndividualOccpancyOffLevel, because that value
                // is derived. A missing key throws KeyNotFoundException, and stored values that
                // fail validation throw ArgumentException.
                return GetValuesFromSettings((TurnOnMode) settingsValue[DeviceProperty.IndividualOccupancySense],
                    settingsValue[DeviceProperty.IndividualOccpancyOnLevel],
                    settingsValue[DeviceProperty.OccupancyDimmingLevel],
                    settingsValue[DeviceProperty.OccupancyTimeoutDuration],
                    settingsValue[DeviceProperty.OccupancyTimeoutEnabled]);
            }
        }

        public static class Individual
        {
            /// <summary>
            /// The first five positions match Tracker; PIR sensitivity is added at index 5, giving
            /// six entries.
            /// </summary>
            public const int OnBy = 0;

            public const int TurnOnLevel = 1;
            public const int DimLevel = 2;
            public const int DimTimeout = 3;
            public const int OffTimeout = 4;
            public const int OccupancyPirSensitivity = 5;

            public static void CheckValuesLength(int length)
            {
                if (length != 6)
                {
                    throw new ArgumentException("Invalid list of individual occupancy setting values");
                }
            }

            /// <summary>
            /// Runs the same checks as Tracker and additionally requires a defined PIRSensitivity
            /// value at index 5.
            /// </summary>
            private static void ValidateValues(List<int> values)
            {
                CheckValuesLength(values.Count);

                if (!(Enum.IsDefined(typeof(TurnOnMode), values[OnBy])))
                {
                    throw new ArgumentException("Invalid Turn ON mode value");
                }

                var turnOnLevel = values[TurnOnLevel];
                var dimLevel = values[DimLevel];
                var dimTimeout = values[DimTimeout];
                var individualOffTimeout = values[OffTimeout];

                if (turnOnLevel < 0 || turnOnLevel > 100)
                {
                    throw new ArgumentException("Invalid turn ON level");
                }
                if (dimLevel < 0 || dimLevel > 100 || dimLevel > turnOnLevel)
                {
                    throw new ArgumentException("Invalid dim level");
                }
                if (dimTimeout < 15 || dimTimeout > 1800)
                {
                    throw new ArgumentException("Invalid dim timeout");
                }
                if (individualOffTimeout != 0 && (individualOffTimeout < 15 || individualOffTimeout > 1800))
                {
                    throw new ArgumentException("Invalid OFF timeout");
                }
                if (!(Enum.IsDefined(typeof(PIRSensitivity), values[OccupancyPirSensitivity])))
                {
                    throw new ArgumentException("Invalid PIRSensitivity value");
                }
            }

            public static List<int> GetValuesFromSettings(TurnOnMode turnOnMode, int turnOnLevel, int dimLevel, int dimTimeout, int offTimeout, PIRSensitivity occupancyPirSensitivity)
            {
                var values = new List<int> {
                    (int) turnOnMode, turnOnLevel, dimLevel, dimTimeout, offTimeout, (int)occupancyPirSensitivity
                };

                ValidateValues(values);

                return values;
            }

            public static Dictionary<DeviceProperty, int> GetSettingsFromValues(List<int> values)
            {
                ValidateValues(values);

                var dimLevel = values[DimLevel];
                var individualOffTimeout = values[OffTimeout];
                var individualBehaviorIsOff = individualOffTimeout == 0;
                var dimTimeout = values[DimTimeout];

                // The dim timeout is written to both OccupancyTimeoutDuration and
                // MicrophonicsTimeDelay, so for individual devices the microphonics delay always
                // equals the dim timeout and shares its 15 to 1800 range.
                return new Dictionary<DeviceProperty, int> {
                    {DeviceProperty.IndividualOccupancySense, values[OnBy]},
                    {DeviceProperty.IndividualOccpancyOnLevel, values[TurnOnLevel]},
                    {DeviceProperty.OccupancyDimmingLevel, dimLevel},
                    {DeviceProperty.OccupancyTimeoutDuration, dimTimeout},
                    {DeviceProperty.MicrophonicsTimeDelay, dimTimeout},
                    {DeviceProperty.OccupancyTimeoutEnabled, individualOffTimeout},
                    {DeviceProperty.OccupancyPirSensitivity, values[OccupancyPirSensitivity]},
                    {DeviceProperty.IndividualOccpancyOffLevel, individualBehaviorIsOff ? dimLevel : 0},
                };
            }

            /// <summary>
            /// MicrophonicsTimeDelay is not read back, because GetSettingsFromValues recomputes it
            /// from the dim timeout; the six values still round-trip.
            /// </summary>
            public static List<int> GetValuesFromSettingsValue(Dictionary<DeviceProperty, int> settingsValue)
            {
                return GetValuesFromSettings((TurnOnMode) settingsValue[DeviceProperty.IndividualOccupancySense],
                    settingsValue[DeviceProperty.IndividualOccpancyOnLevel],
                    settingsValue[DeviceProperty.OccupancyDimmingLevel], 
                    settingsValue[DeviceProperty.OccupancyTimeoutDuration], 
                    settingsValue[DeviceProperty.OccupancyTimeoutEnabled],
                    (PIRSensitivity)settingsValue[DeviceProperty.OccupancyPirSensitivity]);
            }
        }
    }
}
