/*
 * Converts preset-scene behaviors into scene files for each device, keyed by device id string,
 * with one SceneFileInfo per pole. Each zone's dim values apply to every pole of every device
 * listed for that zone. The first atom for a device and pole creates a permanent, separately
 * stored scene file. Later atoms are merged into that file, sorted by channel and regrouped by
 * GetPresetLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    public static class PresetSceneTransform
    {
        private static readonly ILog Log = LogProvider.GetLogger(typeof(PresetSceneTransform).FullName);

        /// <summary>
        /// Devices referenced by a zone but absent from devices are logged and skipped, so they get
        /// no entry in the result.
        /// </summary>
        public static Dictionary<string, List<SceneFileInfo>> TransformSceneBehavior(List<Behavior> behaviors,
            List<ZoneDevice> devices)
        {
            var output = new Dictionary<string, List<SceneFileInfo>>();
            // Only behaviors whose Type is PresetScene are processed; all others are ignored.
            var behaviorList = behaviors.Where(b => b.Type == BehaviorType.PresetScene).Select(b => b as IndividuallyControlledBehavior);
            foreach (var behavior in behaviorList)
            {
                foreach (var zone in behavior.IndividuallyControlledZones)
                {
                    // A zone needs exactly 16 values, one per relay; a zone with any other count
                    // is logged and dropped whole.
                    if (zone.BehaviorValues.Count != 16)
                    {
                        Log.Error($"Preset Scene has {zone.BehaviorValues.Count} values, expecting {16}.");
                        continue;
                    }

                    foreach (var devicePole in zone.DevicePoles)
                    {
                        var deviceIdString = devicePole.Key;
                        var deviceId = new DeviceId(deviceIdString);
                        var device = devices.FirstOrDefault(d => d.DeviceId == deviceId);
                        if (device == null)
                        {
                            Log.Error($"Preset Scene references device {deviceIdString}, which is not in the device list.");
                            continue;
                        }
                        foreach (var pole in devicePole.Value)
                        {
                            // The index is carried with each value because position, not value,
                            // decides the relay: index 0 is relay 1 and index 15 is relay 16.
                            foreach (var dp in zone.BehaviorValues.Select((value, index) => new {value, index}))
                            {
                                var dimValue = dp.value;
                                var relay = dp.index + 1;
                                // A value of -1 leaves that relay out of the scene without
                                // logging; other values outside 0 to 100 are logged and skipped.
                                if (dimValue == -1)
                                    continue;
                                if (dimValue < 0 || dimValue > 100)
                                {
                                    Log.Error($"Preset Scene has invalid dim value of {dimValue}.");
                                    continue;
                                }
                                
                                var localAtom = new LocalPresetAtom(relay, dimValue);
                                var line = SceneLine.FromLocalPresetAtoms(deviceId,
                                    new List<LocalPresetAtom>
                                    {
                                        localAtom
                                    });
                                // The scene is named after the pole, so pole 3 yields "Scene 3"
                                // and becomes ButtonId 3 in SceneFileInfo.
                                var sceneName = $"Scene {pole}";
                                var sceneFile = new SceneFile(
                                    SceneFileHeader.FromValues(device.SceneFileVersion, sceneName,
                                        SceneType.StoredSeparate,
                                        SceneExpirationTime.PermanentScene),
                                    new List<SceneLine>
                                    {
                                        line
                                    });
                                var fileInfo = new SceneFileInfo(pole, sceneFile, true);
                                // The fileInfo built above is only stored when no scene exists yet
                                // for this device and pole; otherwise just its atom is kept.
                                if (output.ContainsKey(deviceIdString))
                                {
                                    var existingSceneButton = output[deviceIdString].FirstOrDefault(sb => sb.ButtonId == pole);
                                    if (existingSceneButton == null)
                                    {
                                        output[deviceIdString].Add(fileInfo);
                                    }
                                    else
                                    {
                                        // Merging flattens all existing lines back to atoms, adds
                                        // the new one and sorts by channel, so the rebuilt lines
                                        // stay in channel order whatever order the values arrived
                                        // in.
                                        var localAtoms = existingSceneButton.SceneFile.Lines.SelectMany(l => l.GetLocalPresetAtoms()).ToList();
                                        localAtoms.Add(localAtom);
                                        var orderedAtoms = localAtoms.OrderBy(a => a.ChannelNumber).ToList();
                                        var lines = GetPresetLines(orderedAtoms, deviceId);
                                        existingSceneButton.SceneFile.Lines = lines;
                                    }
                                }
                                else
                                {
                                    output[deviceIdString] = new List<SceneFileInfo>{fileInfo};
                                }
                            }
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Packs sorted atoms into scene lines, putting at most nine atoms on each line.
        /// </summary>
        private static List<SceneLine> GetPresetLines(List<LocalPresetAtom> atoms, DeviceId deviceId)
        {
            var linesToReturn = new List<SceneLine>();
            if (atoms.Count <= 9)
            {
                linesToReturn.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms));
            }
            else
            {
                //split into 2 lines
                linesToReturn.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(9, atoms.Count - 9)));
                // With 12 atoms the first line holds atoms 9 to 11 and the second holds atoms 0 to
                // 8; more than 18 atoms would still give only two lines.
                linesToReturn.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(0, 9)));
            }

            return linesToReturn;
        }
    }
}
