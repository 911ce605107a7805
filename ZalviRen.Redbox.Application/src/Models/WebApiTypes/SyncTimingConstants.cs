/*
 * Parses the sync timeout and period from JSON, falling back to a 1600 ms timeout and a 20 second
 * period when the input cannot be parsed or deserializes to null.
 */
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.WebApiTypes
{
    public class SyncTimingConstants
    {
        private static readonly ILog Log = LogProvider.For<SyncTimingConstants>();

        [JsonProperty("timeout")] public int SyncTimeoutMs { get; set; } = 1600;

        [JsonProperty("frequency")] public int SyncPeriodSec { get; set; } = 20;

        /// <summary>
        /// Derived from the seconds value, so the default 20 becomes 20000.
        /// </summary>
        public int SyncPeriodMs => SyncPeriodSec * 1000; 

        /// <summary>
        /// No range check is applied, so any integer in the JSON is kept. A bad string is tracked
        /// to AppAnalytics and yields defaults, as does a JSON null literal.
        /// </summary>
        public static SyncTimingConstants Parse(string jsonString)
        {
            SyncTimingConstants result;
            try
            {
                result = JsonConvert.DeserializeObject<SyncTimingConstants>(jsonString);
            }
            catch (System.Exception logEx)
            {
                AppAnalytics.TrackException(logEx, "Bad JSON");
                result = new SyncTimingConstants();
            }

            if (result == null)
            {
                result = new SyncTimingConstants();
            }

            Log.Info($"{result}");

            return result;
        }

        public override string ToString()
        {
            return $"[SyncTimingConstants: SyncTimeoutMs = {SyncTimeoutMs}, SyncPeriodSec = {SyncPeriodSec}, SyncPeriodMs = {SyncPeriodMs}]";
        }

        public bool IsEqualTo(SyncTimingConstants testObj)
        {
            return SyncPeriodSec == testObj.SyncPeriodSec &&
                   SyncTimeoutMs == testObj.SyncTimeoutMs &&
                   SyncPeriodMs == testObj.SyncPeriodMs;
        }
    }
}
