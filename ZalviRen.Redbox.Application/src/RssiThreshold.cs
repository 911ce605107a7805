/*
 * Builds ping rules from optional JSON: an allowed-failure count and a list of integer pairs.
 * Parse starts from defaults and overrides only what the JSON supplies and parses. Bad input falls
 * back to defaults instead of throwing. Each result is logged.
 */
using Microsoft.AppCenter.Analytics;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application
{
    public class RssiThreshold
    {
        private static readonly ILog Log = LogProvider.For<RssiThreshold>();

        /// <summary>
        /// Fallback pairs. Instances that use the defaults share this list by reference, not a
        /// copy.
        /// </summary>
        public static List<Tuple<int, int>> DefaultPingRequirements = new List<Tuple<int, int>>
        {
            Tuple.Create(0, 0),
            Tuple.Create(1, -60),
            Tuple.Create(2, -70),
            Tuple.Create(3, -80),
            Tuple.Create(3, -82),
            Tuple.Create(4, -85),
            Tuple.Create(4, -87),
            Tuple.Create(5, -88),
            Tuple.Create(6, -89)
        };

        public List<Tuple<int, int>> PingRequirements { get; private set; }
        /// <summary>
        /// Stays 1 unless the JSON holds a convertible allowedFailures value.
        /// </summary>
        public int AllowedFailures { get; private set; } = 1;
        
        // Prevent default constructor usage
        private RssiThreshold()
        {
            PingRequirements = DefaultPingRequirements;
        }

        /// <summary>
        /// Example: {"pingRequirements":[[1,-60],[2,-70]]} gives AllowedFailures 1 and pairs [0,0],
        /// [1,-60], [2,-70].
        /// </summary>
        public static RssiThreshold Parse(string jsonStr)
        {
            var result = new RssiThreshold();

            // Null or empty input returns the defaults. It is logged here because this return
            // skips the finally block below.
            if (string.IsNullOrEmpty(jsonStr))
            {
                Log.Info(result.ToString() ?? "");
                return result;
            }

            try
            {
                var jo = JObject.Parse(jsonStr);

                // allowedFailures exist
                if (jo["allowedFailures"] != null)
                {
                    // Only ArgumentException is caught here. Any other exception reaches the outer
                    // catch, which returns the result as built so far.
                    try { result.AllowedFailures = jo["allowedFailures"].ToObject<int>(); }
                    catch (ArgumentException ex)
                    {
                        AppAnalytics.TrackException(ex, "Missing 'allowedFailures' key");
                    }
                }

                // pingRequirements exist
                if (jo["pingRequirements"] != null)
                {
                    try
                    {
                        var pingRequirements = jo["pingRequirements"].ToObject<int[][]>();
                        // An empty array keeps the default pairs.
                        if (pingRequirements.Length > 0)
                        {
                            // A custom list always begins with the (0, 0) pair before the JSON
                            // pairs.
                            result.PingRequirements = new List<Tuple<int, int>> {Tuple.Create(0, 0)};
                            foreach (var pr in pingRequirements)
                            {
                                // Invalid item from the array
                                if (pr.Length != 2)
                                {
                                    // One pair of the wrong length discards the whole custom list,
                                    // including pairs already added. For example, [[1,-60],[2]]
                                    // yields the defaults.
                                    result.PingRequirements = DefaultPingRequirements;
                                    break;
                                }

                                result.PingRequirements.Add(Tuple.Create(pr[0], pr[1]));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppAnalytics.TrackException(ex, "Failed to parse 'pingRequirements'");
                        result.PingRequirements = DefaultPingRequirements;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Bad JSON");
                return result;
            }
            finally
            {
                // Logs the final state on both the normal and the bad-JSON returns.
                Log.Info(result.ToString() ?? "");
            }
        }

        public override string ToString()
        {
            // Default output reads "Allowed failed pings: 1, Requirements: [0, 0], [1, -60], ...".
            return $"Allowed failed pings: {AllowedFailures}, Requirements: {string.Join(", ", PingRequirements.Select(t => $"[{t.Item1}, {t.Item2}]"))}";
        }
    }
}
