/*
 * Supplies daylight settings for broadcaster and individual devices; each GetSettings call returns
 * a new, empty DeviceProperty-to-int map, so callers receive no daylight properties to write.
 */
using System.Collections.Generic;
using ZalviRen.WRC.Core;

namespace ZalviRen.Redbox.Application.Behaviors.WRC
{
    public static class DaylightDefinition
    {
        public static class Broadcaster
        {
            public static Dictionary<DeviceProperty, int> GetSettings()
            {
                return new Dictionary<DeviceProperty, int> { };
            }
        }

        public static class Individual
        {
            public static Dictionary<DeviceProperty, int> GetSettings()
            {
                return new Dictionary<DeviceProperty, int> { };
            }
        }
    }
}
