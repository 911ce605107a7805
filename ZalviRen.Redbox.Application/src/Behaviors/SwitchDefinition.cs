/*
 * Holds the position and builder for a switch tracker's single value, the SwitchDimmingAdjustments
 * setting cast to int. CheckValuesLength rejects any count other than one.
 * ControllerAndOutputBehavior reads position 0 as dimmingAdjustment for SwitchControl.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace ZalviRen.Redbox.Application.Behaviors
{
    // SWITCH VALUES:
    // tracker behavior values: dimming adjustment
    // tracker behavior values serialized format: "[0]"

    public static class SwitchDefinition
    {
        #region Definitions

        public static class Tracker
        {
            public const int DimmingAdjustment = 0;

            public static void CheckValuesLength(int length)
            {
                if (length != 1)
                {
                    throw new ArgumentException("Invalid list of switch tracker setting values");
                }
            }

            public static List<int> GetValuesFromSettings(SwitchDimmingAdjustments dimmingAdjustments)
            {
                return new List<int>
                {
                    (int) dimmingAdjustments
                };
            }
        }

        #endregion
    }
}
