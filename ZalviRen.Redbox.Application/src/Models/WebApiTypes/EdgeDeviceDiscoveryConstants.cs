/*
 * Holds numeric tuning values (two RSSI endpoint pairs, two norms and four weights) that are read
 * from JSON and validated per field. Every property has a built-in default. That default is used
 * when the JSON omits the field or when its value is outside the range allowed for its name. If
 * parsing fails, the whole object falls back to defaults. Two linear slopes are derived from the
 * RSSI pairs, and ToString and IsEqualTo let callers log and compare instances field by field.
 */
using System;
using System.Reflection;

using ZalviRen.Utils.Logging;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.WebApiTypes
{
    public class EdgeDeviceDiscoveryConstants
    {
        private static readonly ILog Log = LogProvider.For<EdgeDeviceDiscoveryConstants>();

        /// <summary>
        /// Defaults: clear-RSSI points (-110, 0) and (-93, 1), round-trip points (-110, 0) and
        /// (-79, 1), norms 6 and 800, and four weights of 25 that sum to 100.
        /// </summary>
        [JsonProperty("clearRssiX1")] public int ClearRssiX1 { get; set; } = -110;

        [JsonProperty("clearRssiX2")] public int ClearRssiX2 { get; set; } = -93;

        [JsonProperty("clearRssiY1")] public int ClearRssiY1 { get; set; }

        [JsonProperty("clearRssiY2")] public int ClearRssiY2 { get; set; } = 1;

        [JsonProperty("roundTripRssiX1")] public int RoundTripRssiX1 { get; set; } = -110;

        [JsonProperty("roundTripRssiX2")] public int RoundTripRssiX2 { get; set; } = -79;

        [JsonProperty("roundTripRssiY1")] public int RoundTripRssiY1 { get; set; }

        [JsonProperty("roundTripRssiY2")] public int RoundTripRssiY2 { get; set; } = 1;

        [JsonProperty("adapterNorm")] public int AdapterNorm { get; set; } = 6;

        [JsonProperty("endDevicesNorm")] public int EndDevicesNorm { get; set; } = 800;

        [JsonProperty("clearRssiWeight")] public int ClearRssiWeight { get; set; } = 25;

        [JsonProperty("roundTripRssiWeight")] public int RoundTripRssiWeight { get; set; } = 25;

        [JsonProperty("adaptersWeight")] public int AdaptersWeight { get; set; } = 25;

        [JsonProperty("endDevicesWeight")] public int EndDevicesWeight { get; set; } = 25;

        /// <summary>
        /// Slope of the line through (ClearRssiX1, ClearRssiY1) and (ClearRssiX2, ClearRssiY2).
        /// With the defaults it is (1 - 0) / (-93 - -110) = 1/17 ≈ 0.0588. The cast makes the
        /// division floating point, so equal X values give infinity or NaN instead of an exception.
        /// </summary>
        public double ClearRssiScalar()
        {
            return (ClearRssiY2 - ClearRssiY1) / (double)(ClearRssiX2 - ClearRssiX1);
        }

        /// <summary>
        /// The same slope for the round-trip pair; the defaults give 1 / (-79 - -110) = 1/31 ≈
        /// 0.0323.
        /// </summary>
        public double RoundTripRssiScalar()
        {
            return (RoundTripRssiY2 - RoundTripRssiY1) / (double)(RoundTripRssiX2 - RoundTripRssiX1);
        }

        public override string ToString()
        {
            return $"[EdgeDeviceDiscoveryConstants: ClearRssiX1={ClearRssiX1}, ClearRssiX2={ClearRssiX2}, " +
                   $"ClearRssiY1={ClearRssiY1}, ClearRssiY2={ClearRssiY2}, " +
                   $"RoundTripRssiX1={RoundTripRssiX1}, RoundTripRssiX2={RoundTripRssiX2}, " +
                   $"RoundTripRssiY1={RoundTripRssiY1}, RoundTripRssiY2={RoundTripRssiY2}, " +
                   $"AdapterNorm={AdapterNorm}, EndDevicesNorm={EndDevicesNorm}, " +
                   $"ClearRssiWeight={ClearRssiWeight}, RoundTripRssiWeight={RoundTripRssiWeight}, " +
                   $"AdaptersWeight={AdaptersWeight}, EndDevicesWeight={EndDevicesWeight}]";
        }

        /// <summary>
        /// Deserializes the string, then resets each out-of-range int property to its default,
        /// choosing the range by name. Names ending in Weight must be 0 to 100, names ending in
        /// Norm 0 to 5000, and other names containing Rssi -128 to 127. The order of checks
        /// matters: ClearRssiWeight ends in Weight, so it gets the 0 to 100 range and not the RSSI
        /// range. For example, clearRssiX1 = -200 resets to -110, while clearRssiX2 = -90 is kept.
        /// Fields missing from the JSON keep their initializer values.
        /// </summary>
        public static EdgeDeviceDiscoveryConstants ApplyAutoChannelParameters(string jsonString)
        {
            EdgeDeviceDiscoveryConstants result;

            try
            {
                // A fresh instance supplies the per-property defaults used for the resets.
                var defaults = new EdgeDeviceDiscoveryConstants();
                result = JsonConvert.DeserializeObject<EdgeDeviceDiscoveryConstants>(jsonString);

                var properties = typeof(EdgeDeviceDiscoveryConstants).GetRuntimeProperties();
                var comparison = StringComparison.CurrentCulture;

                foreach (var propertyInfo in properties)
                {
                    if (propertyInfo.PropertyType == typeof(int))
                    {
                        var name = propertyInfo.Name;
                        var resultProperty = (int) propertyInfo.GetValue(result);
                        var defaultsProperty = (int) propertyInfo.GetValue(defaults);
                        if (name.EndsWith("Weight", comparison))
                        {
                            if (resultProperty < 0 || resultProperty > 100)
                            {
                                propertyInfo.SetValue(result, defaultsProperty);
                            }
                        }
                        else if (name.EndsWith("Norm", comparison))
                        {
                            if (resultProperty < 0 || resultProperty > 5000)
                            {
                                propertyInfo.SetValue(result, defaultsProperty);
                            }
                        }
                        else if (name.Contains("Rssi"))
                        {
                            if (resultProperty < -128 || resultProperty > 127)
                            {
                                propertyInfo.SetValue(result, defaultsProperty);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception lands here, including null or invalid JSON, and a JSON null
                // literal whose null result makes the reflection reads throw. All fields then come
                // back as defaults.
                result = new EdgeDeviceDiscoveryConstants();
            }

            Log.Info($"{result}");

            return result;
        }

        /// <summary>
        /// Compares all fourteen int properties one by one; testObj must not be null.
        /// </summary>
        public bool IsEqualTo(EdgeDeviceDiscoveryConstants testObj)
        {
            return ClearRssiX1 == testObj.ClearRssiX1 &&
                   ClearRssiX2 == testObj.ClearRssiX2 &&
                   ClearRssiY1 == testObj.ClearRssiY1 &&
                   ClearRssiY2 == testObj.ClearRssiY2 &&
                   RoundTripRssiX1 == testObj.RoundTripRssiX1 &&
                   RoundTripRssiX2 == testObj.RoundTripRssiX2 &&
                   RoundTripRssiY1 == testObj.RoundTripRssiY1 &&
                   RoundTripRssiY2 == testObj.RoundTripRssiY2 &&
                   AdapterNorm == testObj.AdapterNorm &&
                   EndDevicesNorm == testObj.EndDevicesNorm &&
                   AdaptersWeight == testObj.AdaptersWeight &&
                   ClearRssiWeight == testObj.ClearRssiWeight &&
                   EndDevicesWeight == testObj.EndDevicesWeight &&
                   RoundTripRssiWeight == testObj.RoundTripRssiWeight;
        }
    }
}
