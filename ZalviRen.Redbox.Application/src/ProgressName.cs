/*
 * Holds the string keys of progress tiles and builds dictionaries that map each key to itself, one
 * set for saving behaviors and one for group tasks.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application
{
    public class ProgressName
    {
        public const string ThirdPartySettingsChanges = "thirdPartySettingsChanges";
        public const string GroupRecovery = "groupRecovery";
        public const string SaveBehaviors = "saveBehaviors";
        public const string SaveBatteryPoweredSettings = "saveBatteryPoweredSettings";
        public const string UploadToEdgeDevice = "uploadToEdgeDevice";
        public const string WriteGroupTable = "writeGroupTable";
        public const string GroupDataRead = "groupDataRead";
        public const string GroupProgression = "groupProgression";
        public const string DeviceProgression = "deviceProgression";
        public const string DataProcessing = "dataProcessing";

        /// <summary>
        /// A key repeated in the list is simply assigned again instead of throwing, so duplicates
        /// collapse into one entry, and a null list throws when the loop starts.
        /// </summary>
        public static Dictionary<string, string> BuildDictionaryForKeys(List<string> keys)
        {
            var dict = new Dictionary<string, string>();

            foreach (var key in keys)
            {
                dict[key] = key;
            }

            return dict;
        }

        /// <summary>
        /// Display string on ProgressScreen tiles
        /// </summary>
        /// <returns>Dictionary where both key and value are a progress tile title</returns>
        public static Dictionary<string, string> BehaviorValuesDictionary
        {
            get
            {
                // Each read builds a new dictionary of these six keys, so changes to a returned
                // dictionary never reach later reads.
                return BuildDictionaryForKeys(new List<string> { ThirdPartySettingsChanges, GroupRecovery, SaveBehaviors, SaveBatteryPoweredSettings, UploadToEdgeDevice, WriteGroupTable });
            }
        }

        public static Dictionary<string, string> GroupTaskKeysDictionary
        {
            get
            {
                // Same pattern with the four group-task keys, rebuilt on every read.
                return BuildDictionaryForKeys(new List<string> { GroupDataRead, GroupProgression, DeviceProgression, DataProcessing });
            }
        }
    }
}
