using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors.TriggerEffect
{
    public static class PresetSceneTransform
    {
        /// <summary>
        /// Creates preset scene tokens for each device, based on preset scene behaviors.
        /// </summary>
        /// <param name="behaviors">Behaviors with which to drive preset scene token creation</param>
        /// <returns>Dictionary of preset scene token definitions, keyed off device key</returns>
        public static Dictionary<string, List<PresetSceneToken>> GetPresetSceneTokens(this List<Behavior> behaviors)
        {
            var presetSceneTokensToCompile = new Dictionary<string, List<PresetSceneToken>>();
            var levels = new Dictionary<string, List<(byte, bool)>>();

            // A preset-scene behavior that is not a ControllerAndOutputBehavior becomes null here
            // and would throw in the loop below.
            List<ControllerAndOutputBehavior> presetSceneBehaviors = behaviors
                .Where(beh => beh.Type == BehaviorType.PresetScene)
                .Select(beh => beh as ControllerAndOutputBehavior)
                .ToList();

            // group zones and behavior values into preset scene behaviors
            foreach (ControllerAndOutputBehavior behavior in presetSceneBehaviors)
            {
                foreach (var zone in behavior.OutputZones)
                {
                    zone.DevicePoles.Keys.ToList().ForEach(devKey =>
                    {
                        if (!levels.ContainsKey(devKey))
                        {
                            levels[devKey] = new List<(byte, bool)>();
                        }
                        // Value 0 is the level and value 1 marks on when equal to 1.
                        var value = zone.BehaviorValues[0];
                        // -2 maps to 0 and -1 to 100; other values are cast to byte as they stand,
                        // so 300 would wrap to 44.
                        value = value == -2 ? 0 : value == -1 ? 100 : value; // return last/prev to off
                        levels[devKey].Add(((byte)value, zone.BehaviorValues[1] == 1));
                    });
                }
            }

            // for each device, get them in order by level then on/off
            foreach (var kv in levels)
            {
                var devKey = kv.Key;
                // Sorting by level then on-flag makes token order stable regardless of behavior
                // order; duplicate pairs are kept.
                var lvl = kv.Value.OrderBy(s => s.Item1).ThenBy(s => s.Item2).ToList();
                presetSceneTokensToCompile[devKey] = new List<PresetSceneToken>();
                foreach (var (setting, i) in lvl.Select((setting, i) => (setting, i)))
                {
                    byte tokIdx = Convert.ToByte(i);
                    // Indices run 0 to 15, so at most 16 tokens per device; extra levels, the
                    // highest after sorting, are dropped.
                    if (tokIdx == 16)
                    {
                        // dont try to compile more than 16 - we cant have that many preset scene tokens
                        break;
                    }
                    var (level, isOn) = setting;
                    // The third argument is the negated on flag, so an entry marked on passes
                    // false.
                    presetSceneTokensToCompile[devKey]
                                .Add(PresetSceneToken.BasicTokenFromValues(tokIdx, level, !isOn)); // instantly turn on or off
                }
            }
            return presetSceneTokensToCompile;
        }
    }
}
