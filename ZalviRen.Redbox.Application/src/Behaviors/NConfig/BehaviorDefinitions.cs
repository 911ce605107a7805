/*
 * Builds and checks fixed-length integer lists for occupancy broadcaster, occupancy tracker and
 * daylight tracker settings. The index constants in each nested class give each setting's position
 * in its list. Each nested class pairs a length check, which throws ArgumentException on a wrong
 * count, with a builder that packs typed settings in that same index order. Daylighting translates
 * a signed dual-zone offset into its stored code through a reverse lookup in its reference table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public class BehaviorDefinitions
    {
        public const int MaxChannels = 16;

        public static class Occupancy
        {
            public static class Broadcaster
            {
                /// <summary>
                /// Positions in the two-element list built by GetValuesFromSettings below, so they
                /// must match that list's order.
                /// </summary>
                public const int DimTimeout = 0;
                public const int Microphonics = 1;

                /// <summary>
                /// Any count other than exactly two is rejected, matching the two index constants
                /// above.
                /// </summary>
                public static void CheckValuesLength(int length)
                {
                    if (length != 2)
                    {
                        throw new ArgumentException("Invalid list of occupancy broadcaster setting values");
                    }
                }

                /// <summary>
                /// Each enum is cast to its underlying integer and placed at index DimTimeout, then
                /// Microphonics.
                /// </summary>
                public static List<int> GetValuesFromSettings(TimeDelayNLight timeDelay, MicrophonicsOptions microphonics)
                {
                    return new List<int>
                    {
                        (int)timeDelay,
                        (int)microphonics
                    };
                }
            }

            public static class Tracker
            {
                /// <summary>
                /// Positions in the three-element list built by this class's GetValuesFromSettings.
                /// </summary>
                public const int ActivationMethod = 0;
                public const int OccupiedLevel = 1;
                public const int OffTimeout = 2;
                public const int PreviousDimLevel = 0;

                public static void CheckValuesLength(int length)
                {
                    if (length != 3)
                    {
                        throw new ArgumentException("Invalid list of occupancy tracker setting values");
                    }
                }

                /// <summary>
                /// The occupiedLevel value is stored as given, while the two enums become integers
                /// at indices 0 and 2.
                /// </summary>
                public static List<int> GetValuesFromSettings(OccupancyVacancyOnBy activationMethod,
                                                              int occupiedLevel,
                                                              TimeDelayNLight offTimeout)
                {
                    return new List<int>
                    {
                        (int)activationMethod,
                        occupiedLevel,
                        (int)offTimeout
                    };
                }
            }
        }

        public static class Daylighting
        {
            /// <summary>
            /// Maps each stored code to a signed offset in steps of 10 from -100 to 100 and steps
            /// of 20 beyond that, with codes 27 to 31 holding the negative extremes; for example,
            /// code 1 is -100 and code 26 is 200.
            /// </summary>
            public static readonly Dictionary<int, int> DualZoneOffsetValuesReference = new Dictionary<int, int>
            {
                { 27, -200 },
                { 28, -180 },
                { 29, -160 },
                { 30, -140 },
                { 31, -120 },
                { 1, -100 },
                { 2, -90 },
                { 3, -80 },
                { 4, -70 },
                { 5, -60 },
                { 6, -50 },
                { 7, -40 },
                { 8, -30 },
                { 9, -20 },
                { 10, -10 },
                { 11, 0 },
                { 12, 10 },
                { 13, 20 },
                { 14, 30 },
                { 15, 40 },
                { 16, 50 },
                { 17, 60 },
                { 18, 70 },
                { 19, 80 },
                { 20, 90 },
                { 21, 100 },
                { 22, 120 },
                { 23, 140 },
                { 24, 160 },
                { 25, 180 },
                { 26, 200 }
            };

            public static class Tracker
            {
                public const int DualZoneOffset = 0;

                public static void CheckValuesLength(int length)
                {
                    // The daylight tracker list has one slot, at index DualZoneOffset.
                    if (length != 1)
                    {
                        throw new ArgumentException("Invalid list of daylight tracker setting values");
                    }
                }

                public static List<int> GetValuesFromSettings(int offset)
                {
                    // An offset missing from the table, such as 15 or 250, is rejected here, so
                    // the First call below always finds a match.
                    if (!DualZoneOffsetValuesReference.Values.Contains(offset))
                    {
                        throw new ArgumentException("Invalid offset value");
                    }

                    // The lookup runs in reverse: offset -200 yields code 27 and offset 0 yields
                    // code 11. All table values are distinct, so exactly one key matches.
                    return new List<int>
                    {
                        DualZoneOffsetValuesReference.First(kvp => kvp.Value == offset).Key
                    };
                }
            }
        }
    }
}
