/*
 * Holds the positions and builder for a preset scene tracker's two values: the setpoint at 0 and
 * the wall pod save state, cast to int, at 1. The setpoint is not range-checked, and
 * CheckValuesLength rejects any count but two.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    public static class PresetSceneDefinition
    {
        #region Definitions

        public static class Tracker
        {
            public const int Setpoint = 0;
            public const int WallPodSaveEnabled = 1;

            public static void CheckValuesLength(int length)
            {
                if (length != 2)
                {
                    throw new ArgumentException("Invalid list of preset scene tracker setting values");
                }
            }

            public static List<int> GetValuesFromSettings(int setpoint, PresetSceneTokenOptionState wallPodSave)
            {
                return new List<int>
                {
                    setpoint,
                    (int) wallPodSave
                };
            }
        }

        #endregion
    }
}
