/*
 * Converts switch tracker settings between a one-entry integer list and the ButtonInputAdaptation
 * device property. GetValuesFromSettings wraps a DimmingAdjustment without checking it.
 * GetSettingsFromValues requires exactly one entry holding a defined DimmingAdjustment value and
 * throws ArgumentException otherwise. GetValuesFromSettingsValue reads the property back and
 * throws KeyNotFoundException if it is absent.
 */
using System;
using System.Collections.Generic;
using ZalviRen.WRC.Core;

namespace ZalviRen.Redbox.Application.Behaviors.WRC
{
    public static class SwitchDefinition
    {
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

            private static void ValidateValues(List<int> values)
            {
                CheckValuesLength(values.Count);

                // Inside typeof and in parameter types, DimmingAdjustment names the enum type;
                // used as a list index, it names the constant 0.
                if (!(Enum.IsDefined(typeof(DimmingAdjustment), values[DimmingAdjustment])))
                {
                    throw new ArgumentException("Invalid Dimming adjustment value");
                }
            }

            public static List<int> GetValuesFromSettings(DimmingAdjustment dimmingAdjustment)
            {
                return new List<int> {
                    (int) dimmingAdjustment
                };
            }

            public static Dictionary<DeviceProperty, int> GetSettingsFromValues(List<int> values)
            {
                ValidateValues(values);

                return new Dictionary<DeviceProperty, int> {
                    {DeviceProperty.ButtonInputAdaptation, values[DimmingAdjustment]}
                };
            }

            public static List<int> GetValuesFromSettingsValue(Dictionary<DeviceProperty, int> settingsValue)
            {
                return GetValuesFromSettings((DimmingAdjustment) settingsValue[DeviceProperty.ButtonInputAdaptation]);
            }
        }
    }
}
