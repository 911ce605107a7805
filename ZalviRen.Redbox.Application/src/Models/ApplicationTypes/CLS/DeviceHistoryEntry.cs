/*
 * Reads and updates a test history stored in a JSON details document as a "history" array of
 * "number;type;result;epoch" strings. TryParseDeviceHistory deserializes the document dynamically
 * and turns each string into an entry through TryParse. TryAddEntry and PurgeOldEntries both start
 * from that parse, change the list, and write it back into the same dynamic object, so other
 * properties in the document survive. They then reserialize it, and on failure they hand back the
 * input text. RemoveDuplicates depends on ToString and TryParse reading and writing the same
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.CLS
{
    public class DeviceHistoryEntry
    {
        /// <summary>
        /// Used by TryAddEntry to drop a repeat of the latest unnumbered entry that arrives within
        /// an hour of it.
        /// </summary>
        private const int HourInSeconds = 3600;

        [JsonProperty("number")]
        public int Number { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("result")]
        public int Result { get; set; }

        [JsonProperty("epochTime")]
        public long EpochTime { get; set; }

        /// <summary>
        /// Plain casts with no range check, so a number with no matching enum member still comes
        /// through as that number.
        /// </summary>
        [JsonIgnore]
        public ClsTestType TestType => (ClsTestType) Type;

        [JsonIgnore]
        public ClsTestResult TestResult => (ClsTestResult) Result;

        /// <summary>
        /// The enums are stored as ints so that the JSON properties serialize as numbers.
        /// </summary>
        public DeviceHistoryEntry(int testNumber, ClsTestType type, ClsTestResult result, long epoch)
        {
            Number = testNumber;
            Type = (int) type;
            Result = (int) result;
            EpochTime = epoch;
        }

        public override string ToString()
        {
            // This is the exact format TryParse reads back; Number 5 and EpochTime 7200 give a
            // string that starts with "5;" and ends with ";7200".
            return $"{Number.ToString()};{Type.ToString()};{Result.ToString()};{EpochTime.ToString()}";
        }

        public static bool TryParse(string csvString, out DeviceHistoryEntry entry)
        {
            var success = false;
            entry = null;

            if (!string.IsNullOrWhiteSpace(csvString))
            {
                // RemoveEmptyEntries lets "1;;2;3;4" split into four parts, so that string is
                // accepted.
                var split = csvString.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);

                if (split.Length == 4)
                {
                    // Digits only, so signs and spaces are rejected and negative values never
                    // parse; values too large still fail in the TryParse calls below.
                    var validNumbers = split.All(comp => comp.All(Char.IsDigit));

                    int testNumber, type, result;
                    long timeStamp;

                    if (validNumbers
                        && int.TryParse(split[0], out testNumber)
                        && int.TryParse(split[1], out type)
                        && int.TryParse(split[2], out result)
                        && long.TryParse(split[3], out timeStamp))
                    {
                        // The type must equal the value of a defined ClsTestType member.
                        var validTypes = new List<int>((int[]) Enum.GetValues(typeof(ClsTestType)));
                        var testValid = validTypes.Contains(type);
                        // The result is valid if it is 0xFF or uses only the bits in 0xE0; 0xA0
                        // passes, while 0x10 fails because 0x10 & ~0xE0 is 0x10.
                        var resultValid = result == 0xFF || (result & ~0xE0) == 0;

                        if (testValid && resultValid)
                        {
                            entry = new DeviceHistoryEntry(testNumber, (ClsTestType) type, (ClsTestResult) result, timeStamp);
                            success = true;
                        }
                        else
                        {
                            // Warnings are logged only for numeric but unknown values; format
                            // failures return false without logging.
                            if (!testValid)
                            {
                                Log.Warn($"Entry {csvString} has an unknown type {type}");
                            }

                            if (!resultValid)
                            {
                                Log.Warn($"Entry {csvString} has an unknown result {result}");
                            }
                        }
                    }
                }

            }

            return success;
        }

        public static bool TryParseDeviceHistory(string details, out List<DeviceHistoryEntry> entries,
            out dynamic dynamicDetails)
        {
            var success = false;
            entries = new List<DeviceHistoryEntry>();
            dynamicDetails = null;
            if (!string.IsNullOrWhiteSpace(details))
            {
                try
                {
                    dynamicDetails = JsonConvert.DeserializeObject<dynamic>(details);
                    // A missing or non-array history gives false but leaves dynamicDetails set,
                    // and callers then replace history with a fresh list.
                    if ((dynamicDetails.history != null) &&
                        (dynamicDetails.history is JArray))
                    {
                        foreach (var deviceHistory in
                            (dynamicDetails.history as JArray).Select(entry => entry.ToString()))
                        {
                            DeviceHistoryEntry historyEntry;

                            // Strings that fail to parse are skipped, not treated as a failure, so
                            // callers that write the list back drop them from the document.
                            if (TryParse(deviceHistory, out historyEntry))
                            {
                                entries.Add(historyEntry);
                            }
                        }

                        // Ascending number, then newest first within a number; numbers 2 and 1
                        // with times 10 and 20 for number 1 give (1,20), (1,10), (2,…).
                        entries = entries.OrderBy(e => e.Number).ThenByDescending(e => e.EpochTime).ToList();
                        success = true;
                    }
                }
                catch (JsonException e)
                {
                    Log.Warn($"Json error while parsing device details: {e}");
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to parse device details: {e}");
                }
            }

            return success;
        }

        public static bool TryAddEntry(string details, DeviceHistoryEntry entry, out string updatedDetails)
        {
            var success = false;
            // Written by the local AddEntry below; it is returned only if serialization succeeds.
            var updateDetails = string.Empty;

            if (string.IsNullOrWhiteSpace(details))
            {
                // Blank input becomes an empty object, so the result is a document that holds only
                // history.
                details = "{}";
            }

            List<DeviceHistoryEntry> entries;
            dynamic dynamicDetails;
            var entryReadable =
                TryParseDeviceHistory(details, out entries, out dynamicDetails);

            // Null here means deserialization threw, so nothing is added and the original text is
            // returned with false.
            if (dynamicDetails != null)
            {
                // Closes over entries, dynamicDetails, updateDetails and success, so its effects
                // reach the values returned below; ties in number keep the order RemoveDuplicates
                // returns.
                void AddEntry()
                {
                    entries.Add(entry);
                    entries = RemoveDuplicates(entries);
                    dynamicDetails.history = JToken.FromObject(entries.OrderBy(e => e.Number)
                        .Select(e => e.ToString()));
                    try
                    {
                        updateDetails =
                            JsonConvert.SerializeObject(dynamicDetails);

                        success = true;
                    }
                    catch (JsonException e)
                    {
                        Log.Warn($"Json error while serializing device details: {e}");
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Failed to serialize device details: {e}");
                    }
                }

                if (!entryReadable)
                {
                    entries = new List<DeviceHistoryEntry>();
                }

                // This holds the highest existing number, not the next one; -1 for an empty list
                // lets an entry numbered 0 be added first.
                var nextTestNumber =
                    (entries.Count == 0) ? -1 : entries.Select(e => e.Number).Max();
                // Only strictly larger numbers are appended; with existing 1, 2 and 4, entry 5 is
                // added, while entry 3 is dropped and false is returned.
                if (entry.Number > nextTestNumber)
                {
                    AddEntry();
                }
                else if (entry.Number == 0)
                {
                    // Number 0 is accepted only while every stored entry is also 0, which is a log
                    // of unnumbered tests.
                    if (entries.All(e => e.Number == 0))
                    {
                        var mostRecent = entries.OrderByDescending(e => e.EpochTime).FirstOrDefault();
                        // An entry with the same type, result and time as any stored one is
                        // skipped.
                        if (!entries.Exists(e =>
                            (e.Type == entry.Type) && (e.Result == entry.Result) && (e.EpochTime == entry.EpochTime)))
                        {
                            // With the latest entry at 1000 and the same type and result, a new
                            // one at 4600 is dropped and one at 4601 is added.
                            if ((mostRecent == null) || (entry.Type != mostRecent.Type) ||
                                (entry.Result != mostRecent.Result) ||
                                (entry.EpochTime > mostRecent.EpochTime + HourInSeconds))

                                AddEntry();

                        }
                    }
                }
            }

            // On any failure this is the input, or "{}" if the input was blank.
            updatedDetails = success ? updateDetails : details;

            return success;
        }


        /// <summary>
        /// Keeps 60 months by default; unreadable history strings are also dropped when the
        /// document is rewritten.
        /// </summary>
        public static bool PurgeOldEntries(DateTimeOffset currentOffset, string details, out string updatedDetails, int monthsToKeep = 60)
        {
            var success =false;
            if (string.IsNullOrWhiteSpace(details))
            {
                details = "{}";
            }
            updatedDetails = details;

            List<DeviceHistoryEntry> entries;
            dynamic dynamicDetails;

            var readable = TryParseDeviceHistory(details, out entries, out dynamicDetails);
            if (dynamicDetails != null)
            {
                if (!readable)
                {
                    entries = new List<DeviceHistoryEntry>();
                }
                
                var oldestTimeSeconds = currentOffset.AddMonths(-monthsToKeep).ToUnixTimeSeconds();
                // Rounding down moves the cutoff earlier, so a cutoff of 7300 becomes 7200 and
                // entries from 7200 to 7299 are kept.
                oldestTimeSeconds -= (oldestTimeSeconds % (60 * 60)); //round down to the hour
                entries.RemoveAll(e => e.EpochTime < oldestTimeSeconds);

                // Not re-sorted, so history keeps the order from TryParseDeviceHistory: number
                // ascending, then newest first.
                dynamicDetails.history = JToken.FromObject(entries.Select(e => e.ToString()));
                try
                {
                    updatedDetails =
                        JsonConvert.SerializeObject(dynamicDetails);
                    success = true;
                }
                catch (JsonException e)
                {
                    Log.Warn($"Json error while serializing purged device details: {e}");
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to serialize purged device details: {e}");
                }
            }

            return success;
        }

        /// <summary>
        /// Equality is by string form, and the result follows HashSet order rather than input
        /// order. Each survivor is a new object parsed again through TryParse, so an entry built
        /// with an unknown type or result is dropped.
        /// </summary>
        public static List<DeviceHistoryEntry> RemoveDuplicates(List<DeviceHistoryEntry> entries)
        {
            var entriesAsString = new HashSet<string>();
            entries.ForEach(e => entriesAsString.Add(e.ToString()));

            var out_entries = new List<DeviceHistoryEntry>();
            foreach (var str in entriesAsString)
            {
                DeviceHistoryEntry entry;
                if (TryParse(str,out entry))
                {
                    out_entries.Add(entry);
                }
            }

            return out_entries.ToList();
        }

        private static readonly ILog Log = LogProvider.For<DeviceHistoryEntry>();
    }
}
