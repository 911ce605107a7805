/*
 * Compares two sets of setting values, given as raw payload bytes, parsed payloads or value
 * collections, by matching entries on FieldWithPole. The byte and payload overloads reduce to the
 * collection version, which pairs each first-side value with its second-side match or null, adds
 * unmatched second-side values with null on the first side, and keeps only pairings flagged as
 * different.
 */
using System.Collections.Generic;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public static partial class SettingHelper
    {
        /// <summary>
        /// Creates a Diff list containing setting values and a pairing of what they were and are now
        /// </summary>
        public static List<SettingValuePairing> DiffSettingsPayloads(DataFieldNamespace @namespace, byte[] payloadBytes1, byte[] payloadBytes2)
        {
            // Both byte arrays are parsed with the same namespace, so their fields are comparable.
            SettingsPayload payload1 = new SettingsPayload(@namespace, payloadBytes1);
            SettingsPayload payload2 = new SettingsPayload(@namespace, payloadBytes2);
            return DiffSettingsPayloads(payload1, payload2);
        }

        public static List<SettingValuePairing> DiffSettingsPayloads(SettingsPayload payload1, SettingsPayload payload2)
        {
            var list1 = payload1.GetValues();
            var list2 = payload2.GetValues();
            return DiffSettingCollections(list1, list2);
        }

        /// <summary>
        /// Creates a Diff list containing setting values and a pairing of what they were and are now
        /// </summary>
        public static List<SettingValuePairing> DiffSettingCollections(
            IEnumerable<SettingValue> values1,
            IEnumerable<SettingValue> values2)
        {
            var returnList = new List<SettingValuePairing>();

            var passedIn1 = values1.ToStrictDictionary(v => v.FieldWithPole);
            var passedIn2 = values2.ToStrictDictionary(v => v.FieldWithPole);

            // similar fields
            foreach (var value in passedIn1.Values)
            {
                SettingValue passedInOther;
                // When no match exists, TryGetValue leaves passedInOther null, giving a (value,
                // null) pairing for a field only the first side has.
                if (passedIn2.TryGetValue(value.FieldWithPole, out passedInOther))
                {
                    // Removing matched entries leaves passedIn2 holding only fields absent from
                    // the first collection.
                    passedIn2.Remove(value.FieldWithPole);
                }

                returnList.Add(new SettingValuePairing(value, passedInOther));
            }

            foreach (var value in passedIn2.Values)
            {
                returnList.Add(new SettingValuePairing(null, value));
            }

            return returnList.FindAll(v => v.ValuesAreDifferent);
        }
    }
}
