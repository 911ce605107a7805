/*
 * Defines three position layouts for occupancy setting values: broadcaster with three values,
 * tracker with six and individual with nine. Each nested class pairs its index constants with a
 * CheckValuesLength that accepts only its exact count. Its GetValuesFromSettings casts the
 * settings to int in position order. The tracker and individual builders reject levels outside
 * 0–100, and can write NeverTurnOff in place of the off timeout.
 */
#region

using System;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Settings;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class OccupancyDefinition
    {
        #region Definitions

        /// <summary>
        /// Stored at the off-timeout position instead of a TimeDelayNLight value when neverTurnOff
        /// is true.
        /// </summary>
        public const int NeverTurnOff = -1;

        public static class Broadcaster
        {
            public const int DimTimeout = 0;
            public const int Microphonics = 1;
            public const int OccupancyPirSensitivity = 2;


            /// <summary>
            /// A broadcaster list must hold exactly three values.
            /// </summary>
            public static void CheckValuesLength(int length)
            {
                if (length != 3)
                {
                    throw new ArgumentException("Invalid list of occupancy broadcaster setting values");
                }
            }

            /// <summary>
            /// The list order must match the constants: timeDelay goes to DimTimeout (0),
            /// microphonics to 1 and PIR sensitivity to 2.
            /// </summary>
            public static List<int> GetValuesFromSettings(TimeDelayNLight timeDelay,
                MicrophonicsOptions microphonics, OccupancyPirSensitivity occupancyPirSensitivity)
            {
                return new List<int>
                {
                    (int) timeDelay,
                    (int) microphonics,
                    (int) occupancyPirSensitivity
                };
            }

            /// <summary>
            /// The preset broadcaster: vacancy after 7.5 minutes, with the PIR sensitivity left as
            /// the device has it.
            /// </summary>
            public static List<int> GetValuesFromSettings(MicrophonicsOptions _microphonics = MicrophonicsOptions.Default)
            {
                // The enum is qualified with Behaviors because inside Broadcaster the simple name
                // OccupancyPirSensitivity resolves to the int constant above.
                return GetValuesFromSettings(TimeDelayNLight.SevenMinThirtySec, _microphonics, Behaviors.OccupancyPirSensitivity.NotSupported);
            }
        }

        public static class Tracker
        {
            public const int ActivationMethod = 0;
            public const int OccupiedLevel = 1;
            public const int DimLevel = 2;
            public const int OffTimeout = 3;
            public const int MaintainDimOpenOffice = 4;
            public const int FadeOffTime = 5;

            /// <summary>
            /// A tracker list must hold exactly six values.
            /// </summary>
            public static void CheckValuesLength(int length)
            {
                if (length != 6)
                {
                    throw new ArgumentException("Invalid list of occupancy tracker setting values");
                }
            }

            /// <summary>
            /// Left out, the values are the presets' tracker: on by occupancy to 100, no dim level,
            /// off 2.5 minutes after vacancy, device defaults for open office and fade.
            /// </summary>
            public static List<int> GetValuesFromSettings(OccupancyVacancyOnBy activationMethod = OccupancyVacancyOnBy.Occupancy, int occupiedLevel = 100,
                int dimLevel = 0, TimeDelayNLight offTimeout = TimeDelayNLight.TwoMinThirtySec, MaintainDimLevel maintainDimOpenOffice = MaintainDimLevel.Default, FadeTime fadeOffTime = FadeTime.Default,
                bool neverTurnOff = false)
            {
                // The bounds are inclusive, so 0 and 100 pass while -1 and 101 throw.
                if (occupiedLevel < 0 || occupiedLevel > 100)
                {
                    throw new ArgumentException("Invalid occupied level");
                }

                if (dimLevel < 0 || dimLevel > 100)
                {
                    throw new ArgumentException("Invalid dim level");
                }

                // With neverTurnOff true, position 3 is -1 whatever offTimeout is passed.
                return new List<int>
                {
                    (int) activationMethod,
                    occupiedLevel,
                    dimLevel,
                    neverTurnOff ? NeverTurnOff : (int) offTimeout,
                    (int) maintainDimOpenOffice,
                    (int) fadeOffTime
                };
            }
        }

        /// <summary>
        /// Nine positions that combine the broadcaster fields (dim timeout, microphonics, PIR
        /// sensitivity) with the tracker fields.
        /// </summary>
        public static class Individual
        {
            public const int ActivationMethod = 0;
            public const int OccupiedLevel = 1;
            public const int DimLevel = 2;
            public const int DimTimeout = 3;
            public const int OffTimeout = 4;
            public const int Microphonics = 5;
            public const int OccupancyPirSensitivity = 6;
            public const int MaintainDimOpenOffice = 7;
            public const int FadeOffTime = 8;

            /// <summary>
            /// An individual list must hold exactly nine values.
            /// </summary>
            public static void CheckValuesLength(int length)
            {
                if (length != 9)
                {
                    throw new ArgumentException("Invalid list of individual occupancy setting values");
                }
            }

            /// <summary>
            /// Only neverTurnOff has a default. timeDelay fills DimTimeout at position 3 and
            /// offTimeout fills position 4.
            /// </summary>
            public static List<int> GetValuesFromSettings(OccupancyVacancyOnBy activationMethod, int occupiedLevel,
                int dimLevel, TimeDelayNLight timeDelay, TimeDelayNLight offTimeout, Microphonics microphonics,
                OccupancyPirSensitivity occupancyPirSensitivity, MaintainDimLevel maintainDimOpenOffice,
                FadeTime fadeOffTime, bool neverTurnOff = false)
            {
                // Same inclusive 0–100 checks as the tracker builder.
                if (occupiedLevel < 0 || occupiedLevel > 100)
                {
                    throw new ArgumentException("Invalid occupied level");
                }

                if (dimLevel < 0 || dimLevel > 100)
                {
                    throw new ArgumentException("Invalid dim level");
                }

                // Position order follows the constants above; a -1 at position 4 means the zone
                // never turns off.
                return new List<int>
                {
                    (int) activationMethod,
                    occupiedLevel,
                    dimLevel,
                    (int) timeDelay,
                    neverTurnOff ? NeverTurnOff : (int) offTimeout,
                    (int) microphonics,
                    (int) occupancyPirSensitivity,
                    (int) maintainDimOpenOffice,
                    (int) fadeOffTime
                };
            }
        }

        #endregion
    }
}
