/*
 * Maps daylight dual-zone offsets to the integer keys stored in a tracker zone's values. The
 * tracker layout has one position, and GetValuesFromSettings turns an offset into a one-item list
 * holding its key.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class DaylightDefinition
    {
        #region Definitions

        /// <summary>
        /// Each offset appears once, so looking up a key by its value is unambiguous. Offsets step
        /// by 10 from -100 to 100 and by 20 beyond that, so only listed values are accepted.
        /// </summary>
        public static readonly Dictionary<int, int> DualZoneOffsetValuesReference = new Dictionary<int, int>
        {
            {27, -200},
            {28, -180},
            {29, -160},
            {30, -140},
            {31, -120},
            {01, -100},
            {02, -90},
            {03, -80},
            {04, -70},
            {05, -60},
            {06, -50},
            {07, -40},
            {08, -30},
            {09, -20},
            {10, -10},
            {11, 0},
            {12, 10},
            {13, 20},
            {14, 30},
            {15, 40},
            {16, 50},
            {17, 60},
            {18, 70},
            {19, 80},
            {20, 90},
            {21, 100},
            {22, 120},
            {23, 140},
            {24, 160},
            {25, 180},
            {26, 200}
        };

        public static class Tracker
        {
            public const int DualZoneOffset = 0;

            /// <summary>
            /// A daylight tracker list must hold exactly one value.
            /// </summary>
            public static void CheckValuesLength(int length)
            {
                if (length != 1)
                {
                    throw new ArgumentException("Invalid list of daylight tracker setting values");
                }
            }

            /// <summary>
            /// Offsets absent from the table throw, for example 5 or 250. Otherwise the list holds
            /// the key: -200 gives [27] and 0 gives [11].
            /// </summary>
            public static List<int> GetValuesFromSettings(int offset)
            {
                if (!DualZoneOffsetValuesReference.Values.Contains(offset))
                {
                    throw new ArgumentException("Invalid offset value");
                }

                return new List<int>
                {
                    DualZoneOffsetValuesReference.First(kvp => kvp.Value == offset).Key
                };
            }
        }

        #endregion
    }
}
