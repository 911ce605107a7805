/*
 * Handles UI requests for scene presets on scene-selector and graphic wallpod devices behind one
 * access point. Each public method opens a connection through Ble.WithConnectionToNConfig with the
 * current pin code and answers the UI through App.Respond events. GetPresets reads scene files and
 * zone devices, rebuilds behavior groups, and turns each local scene's preset atoms into
 * per-channel DevicePoles through GetSceneInfo. Save takes the edited SceneDevice list back, then
 * writes, deletes or skips each scene, and reports progress with "model:id:scene" strings in
 * failed and successful lists. Test and play methods write dim settings or trigger a stored scene,
 * and button mode is switched by rewriting DefaultSettingsPayload.
 */
namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    using global::ZalviRen.BluetoothLE.Zone;
    using global::ZalviRen.BluetoothLE.Zone.Comm;
    using global::ZalviRen.nLight.Ids;
    using global::ZalviRen.nLight.SensorNet.Comm;
    using global::ZalviRen.nLight.SensorNet.Packets;
    using global::ZalviRen.nLight.SensorNet.Packets.Settings;
    using global::ZalviRen.nLight.SensorNet.Scenes;
    using global::ZalviRen.nLight.SensorNet.Settings;
    using global::ZalviRen.Redbox.Application.Behaviors.NConfig;
    using global::ZalviRen.Redbox.Application.Helpers;
    using global::ZalviRen.Utils.Logging;
    using global::ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
    using global::ZalviRen.Utils.Threading;
    using global::Conditions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using static Conditions.Condition;

    /// <summary>
    /// Provides runtime capabilities and methods for nConfig Presets controller.
    /// </summary>
    /// <seealso cref="BaseController" />
    /// <inheritdoc />
    public class PresetsController : BaseController
    {
        /// <summary>
        /// The log
        /// </summary>
        private static readonly ILog Log = LogProvider.For<PresetsController>();

        /// <summary>
        /// Presetses the controller.
        /// </summary>
        /// <param name="app">The application.</param>
        /// <inheritdoc />
        public PresetsController(App app) : base(app)
        {
        }

        /// <summary>
        /// Gets the available devices concurrent.
        /// </summary>
        /// <param name="accessPointId">The access point identifier.</param>
        public async Task GetDevices(Guid accessPointId)
        {
            // The first delegate runs with the connected client; the second is for the cancelled
            // case and here only returns a no-op task, so on cancellation the UI gets no
            // deviceListLoaded event.
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
            {
                // Keeps supported, online devices that are scene selectors or graphic wallpods,
                // keyed by DeviceId; ToDictionary throws if two of them share a DeviceId.
                var deviceList = (await client.GetZoneDevicesAsync().ConfigureAwait(false)).Where(device => device.IsSupported && device.IsOnline && (device.IsSceneSelector || device.IsGraphicWallpod)).ToDictionary(
                                        x => x.DeviceId,
                                        x => x.ModelName);
                // The UI receives a map from device id to model name, the same shape GetPresets
                // sends as presetCommWrapper.
                App.Respond("deviceListLoaded", deviceList);
            }, taskCancelled => TaskTools.NoOp(), requireUpdate: false, showSummary: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the presets concurrent.
        /// </summary>
        /// <param name="accessPointId">The access point identifier.</param>
        public async Task GetPresets(Guid accessPointId)
        {
            // The spinner is shown before connecting; the read-failure catch, the normal end of
            // the callback and the cancel delegate each send showSpinner false again.
            App.Respond("presets:updateShowSpinner", new
            {
                showSpinner = true,
                selectedAccessPointId = accessPointId
            });

            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
            {
                // Starts as an empty map and is replaced by the read result when ReadDeviceScenes
                // succeeds.
                var sceneCollection = new Dictionary<DeviceId, List<SceneFileInfo>>();
                try
                {
                    // Any exception from the scene read is caught below: the spinner is hidden, an
                    // error alert is raised for the overview tab, and the callback returns without
                    // sending sceneControlsLoaded.
                    sceneCollection = await client.ReadDeviceScenes();
                }
                catch (Exception)
                {
                    App.Respond("presets:updateShowSpinner", new
                    {
                        showSpinner = false,
                        selectedAccessPointId = client.AccessPointId
                    });
                    App.Respond("alert", new
                    {
                        type = "error",
                        message = "The scene read failed",
                        tabName = "overview"
                    });
                    return;
                }

                // Zone devices are requested with alwaysFetchFromDevice set, and NConfigBehaviors
                // is rebuilt from this list before Behaviours is read.
                var zoneArray = await client.GetZoneDevicesAsync(alwaysFetchFromDevice: true)
                    .ConfigureAwait(false);
                // Behaviours is rebuilt from this zone's read, so each access point shows its own.
                NConfigBehaviors.GetBehaviors(zoneArray);
                // The index of each group in this list becomes the channel number minus one in
                // GetSceneInfo, so group 0 is channel 1.
                var behaviorGroups = NConfigBehaviors.Behaviours;
                var sceneDeviceList = new List<SceneDevice>();
                // Same filter as GetDevices, but over client.ZoneDevices; this Where query is lazy
                // and is evaluated again by each enumeration below.
                var presetDevices = client.ZoneDevices.Where(device => device.IsSupported && device.IsOnline && (device.IsSceneSelector || device.IsGraphicWallpod));
                var presetCommWrapper = presetDevices
                                        .ToDictionary(
                                        x => x.DeviceId,
                                        x => x.ModelName);
                if (presetDevices != null)
                {
                    foreach (var presetDevice in presetDevices)
                    {
                        var presetDeviceInfo = new SceneDevice(presetDevice.DeviceId, presetDevice.ModelName);

                        // Every preset device needs an entry in sceneCollection; the dictionary
                        // indexer throws for a missing key, and this lookup is outside the try
                        // above.
                        foreach (var scene in sceneCollection[presetDevice.DeviceId])
                        {
                            // Atoms are only gathered for Local scenes; other scene types pass an
                            // empty list, so GetSceneInfo marks no channel as selected but still
                            // lists channels with tracking devices.
                            var presetAtoms = new List<LocalPresetAtom>();

                            if (scene.SceneFile.SceneType == SceneType.Local)
                            {
                                // Lines are read last to first. Save writes atoms 9 and up into
                                // the first line and atoms 0 to 8 into the second, so for 12 atoms
                                // this loop yields atoms 0 to 8 and then 9 to 11, restoring the
                                // written order.
                                for (var j = scene.SceneFile.Lines.Count - 1; j >= 0; j--)
                                {
                                    var presetAtomList = scene.SceneFile.Lines[j].GetLocalPresetAtoms();

                                    for (var k = 0; k < presetAtomList.Count; k++)
                                    {
                                        presetAtoms.Add(presetAtomList[k]);
                                    }
                                }
                            }

                            // The scene id is the number of scenes already added for this device,
                            // so the first scene gets 0 and the second 1; Save compares these ids
                            // position by position when copying scenes.
                            var presetSceneInfo = GetSceneInfo(client.ZoneDevices.ToList(), presetAtoms, presetDeviceInfo.Scenes.Count(), behaviorGroups);
                            presetSceneInfo.ButtonID = scene.ButtonId;
                            presetSceneInfo.IsConfigured = scene.IsConfigured;
                            // isDupConfigured keeps the configured flag as read from the device;
                            // Save uses it to decide whether a changed scene with selected
                            // channels is written, or an unselected one is deleted.
                            presetSceneInfo.isDupConfigured = scene.IsConfigured;
                            presetSceneInfo.CurrentType = scene.SceneFile.SceneType;
                            // Graphic wallpods with a header show the label stored in the scene
                            // file; all other scenes are named from the button id, for example
                            // button 3 gives "Scene 3".
                            if (presetDevice.IsGraphicWallpod && scene.SceneFile.Header != null)
                            {
                                presetSceneInfo.SceneName = scene.SceneFile.Header.GetSceneLabel();
                            }
                            else
                            {
                                presetSceneInfo.SceneName = $"Scene {scene.ButtonId}";
                            }

                            presetDeviceInfo.Scenes.Add(presetSceneInfo);
                        }
                        sceneDeviceList.Add(presetDeviceInfo);
                    }
                }

                App.Respond("presets:updateShowSpinner", new
                {
                    showSpinner = false,
                    selectedAccessPointId = client.AccessPointId
                });

                // Sends the built per-device scene lists together with the id-to-model map of the
                // same preset devices.
                App.Respond("sceneControlsLoaded", new
                {
                    sceneDeviceList,
                    presetCommWrapper
                });
            }, taskCancelled =>
            {
                // On cancellation the spinner is hidden and a general error is sent instead of
                // scene data.
                App.Respond("presets:updateShowSpinner", new
                {
                    showSpinner = false,
                    selectedAccessPointId = accessPointId
                });

                App.RespondWithError("Failed to retrieve device information");
                return TaskTools.NoOp();
            }, requireUpdate: false, showSummary: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the scene information.
        /// </summary>
        /// <param name="zoneDevices">The zone devices.</param>
        /// <param name="presetAtoms">The preset atoms.</param>
        /// <returns>Scene.</returns>
        private Scenes GetSceneInfo(List<ZoneDevice> zoneDevices, List<LocalPresetAtom> presetAtoms, int sceneId, List<BehaviorGroup> behaviorGroups)
        {
            // Builds one Scenes entry by walking every behavior group as channel groupNumber + 1.
            // A channel is marked selected with its dim level when an atom matches it, and gets a
            // Device for each pole whose tracking channels include it. Only channels with at least
            // one device are kept, so a stored preset for a channel with no tracking device is
            // dropped.
            var scene = new Scenes(sceneId);
            var totalCount = 0;

            for (var groupNumber = 0; groupNumber < behaviorGroups.Count; groupNumber++)
            {
                // Reset per group so the count below covers only this channel's matching poles.
                totalCount = 0;
                var channelInformation = new DevicePoles(groupNumber + 1);

                // Find out if there is a preset for this group... if so make sure to select preset...
                var selectedChannelLocalPreset = presetAtoms.FirstOrDefault(atom => ((atom.ChannelNumber - 1) == groupNumber));
                // Atom channel numbers are 1-based: an atom with ChannelNumber 3 matches
                // groupNumber 2. If several atoms share a channel, only the first one found sets
                // the dim level.
                if (selectedChannelLocalPreset != null)
                {
                    channelInformation.IsSelected = true;
                    channelInformation.DimmingValue = selectedChannelLocalPreset.DimLevel;
                }

                foreach (var poleItem in behaviorGroups[groupNumber].Poles)
                {
                    // poleItem.Key is matched against zone device ids, and poleItem.Value.Count is
                    // what is added to the channel's pole count.
                    var nLightDevice = zoneDevices.FirstOrDefault(dev => dev.DeviceId == poleItem.Key);
                    // nLightDevice is null when a pole key has no matching zone device, and that
                    // pole is then skipped.
                    if (nLightDevice != null && nLightDevice.HasOutput && nLightDevice.IsDimmable && !nLightDevice.HasPhotocell)
                    {
                        // Any exception while reading this pole's settings is swallowed, which
                        // skips the rest of this pole; devices already added to the channel stay
                        // there.
                        try
                        {
                            // Tracking enable comes from the active settings, while the channel
                            // list is looked up in the master settings for the same pole number.
                            foreach (var trackingEnable in nLightDevice.ActiveSettingsPayload.GetValues().Where(v => v.Type == SettingType.GroupTrackingEnable))
                            {
                                if (trackingEnable != null && trackingEnable.GetValueBool())
                                {
                                    SettingValue trackingChannels = nLightDevice.MasterSettingsPayload.GetValues().Find(v => v.Type == SettingType.GroupTrackingChannels && v.PoleNumber == trackingEnable.PoleNumber);
                                    if (trackingChannels != null && !string.IsNullOrEmpty(trackingChannels.GetValueString()))
                                    {
                                        // The tracking string is parsed into channel numbers; a
                                        // device joins this channel only when one of them equals
                                        // groupNumber + 1.
                                        foreach (var group in NConfigBehaviors.ParseChannels(trackingChannels.GetValueString()))
                                        {
                                            if (group == (groupNumber + 1))
                                            {
                                                // The Device record is created with an empty Guid
                                                // and the current UTC time, then filled with the
                                                // pole's device id and model name.
                                                var device = new Device(Guid.Empty, DateTime.UtcNow, 0);
                                                channelInformation.ChannelNumber = groupNumber + 1;
                                                device.DeviceID = poleItem.Key;
                                                if (nLightDevice != null)
                                                {
                                                    device.DeviceModelName = nLightDevice.ModelName;
                                                    // Multi-pole devices get the pole number appended,
                                                    // so pole 2 of a model shows as the model name
                                                    // followed by " P2".
                                                    if (nLightDevice.PoleCount > 1)
                                                    {
                                                        device.DeviceModelName = device.DeviceModelName + " P" + trackingEnable.PoleNumber;
                                                    }

                                                    device.IsIdentitySupport = nLightDevice.HasOutput && (!nLightDevice.HasPhotocell || !nLightDevice.IsDimmable);
                                                }

                                                // totalCount is reset for each group, so each
                                                // channel's PolesCount holds only its own poles.
                                                totalCount += poleItem.Value.Count;

                                                channelInformation.Devices.Add(device);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Channels without a matching device are not added to the scene, even if a preset
                // selected them.
                if (channelInformation.Devices.Count > 0)
                {
                    channelInformation.PolesCount = totalCount;
                    scene.DevicePoles.Add(channelInformation);
                }
            }

            return scene;
        }

        /// <summary>
        /// Concurrent methods to save the applied scenes on all scene selectors
        /// </summary>
        /// <param name="accessPointId">The access point identifier.</param>
        /// <param name="sceneDeviceList">The scene device list.</param>
        /// <returns></returns>
        public async Task Save(Guid accessPointId, List<SceneDevice> sceneDeviceList, List<string> previouslySuccessfulDevices)
        {
            // Each scene that is written or skipped advances progress, and the UI receives the
            // running failed and successful lists after each step.
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
            {
                // The zone list is fetched again, and only scene selectors and graphic wallpods
                // are used to match the incoming SceneDevice ids.
                var devices = await client.GetZoneDevicesAsync(alwaysFetchFromDevice: true).ConfigureAwait(false);
                var sceneDevices = devices.Where(dev => dev.IsSceneSelector || dev.IsGraphicWallpod);
                var failedDevices = new List<string>();
                var successfulDevices = new List<string>();
                int currentProgress = 0;
                // The total comes from GetTotalProgressCount; NotifyProgress requires it to be
                // greater than zero.
                int totalPossibleProgress = GetTotalProgressCount(sceneDeviceList);

                //  Get the zoneDevices for all prop copy devices...
                foreach (var sceneDevice in sceneDeviceList)
                {
                    var device = sceneDevices.FirstOrDefault(dev => dev.DeviceId == sceneDevice.DeviceID);

                    // For a copied device, each scene at position i whose SceneID equals the
                    // source's scene at i is replaced by the source's Scenes object and marked
                    // changed. Both lists then hold the same object, so the flag is also set on
                    // the source entry.
                    if (sceneDevice.IsCopied)
                    {
                        var sceneList = sceneDeviceList.FirstOrDefault(sceneItem => sceneItem.DeviceID == sceneDevice.SourceDeviceID).Scenes;

                        for (var i = 0; i < sceneDevice.Scenes.Count; i++)
                        {
                            if (sceneList.Count() > i && sceneDevice.Scenes.Count() > i && sceneList[i].SceneID == sceneDevice.Scenes[i].SceneID)
                            {
                                sceneDevice.Scenes[i] = sceneList[i];
                                sceneDevice.Scenes[i].IsSceneChanged = true;
                            }
                        }
                    }

                    // Only devices the UI marked as copied or checked are written; all others are
                    // passed over without progress updates.
                    if (sceneDevice.IsCopied || sceneDevice.IsChecked)
                    {
                        foreach (Scenes scene in sceneDevice.Scenes)
                        {
                            // A scene is written when it changed and is configured, or when it was
                            // configured on the device and still has a selected channel. Other
                            // scenes fall to the delete-or-skip branch.
                            if ((scene.IsConfigured && scene.IsSceneChanged) || (scene.isDupConfigured && scene.IsSceneChanged && scene.DevicePoles.Exists(p => p.IsSelected)))
                            {
                                var sceneLines = new List<SceneLine>();
                                var atoms = new List<LocalPresetAtom>();
                                bool buttonMode;

                                //  Collect the preset atoms of the selected channels....
                                for (var i = 0; i < scene.DevicePoles.Count; i++)
                                {
                                    // Only selected channels produce atoms, each carrying its
                                    // channel number and dimming value.
                                    if (scene.DevicePoles[i].IsSelected)
                                    {
                                        var individualLocalScene = new LocalPresetAtom(scene.DevicePoles[i].ChannelNumber, scene.DevicePoles[i].DimmingValue);
                                        atoms.Add(individualLocalScene);
                                    }
                                }

                                // For scene selectors this may already write the button action to
                                // Scene on the device; false means the button is not in scene mode
                                // and could not be switched.
                                buttonMode = await IsSceneMode(client, device, scene.ButtonID, accessPointId);

                                // A scene selector whose button is not in scene mode is added to
                                // the failed list once per device id, counted toward progress and
                                // skipped.
                                if ((device.IsSceneSelector && !buttonMode && atoms.Count == 0) || (device.IsSceneSelector && !buttonMode))
                                {
                                    if (!buttonMode && !ListContainsDevice(failedDevices, device.DeviceId))
                                    {
                                        failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                    }
                                    currentProgress++;
                                    NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                                    continue;
                                }
                                else if ((device.IsGraphicWallpod && !scene.IsConfigured && atoms.Count == 0) || (scene.IsConfigured && scene.CurrentType != SceneType.Local && atoms.Count == 0))
                                {
                                    currentProgress++;
                                    NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                                    continue;
                                }
                                else
                                {
                                    // The lines are wrapped in a Local scene file that never
                                    // expires, using the device's scene file version and the
                                    // scene's name.
                                    sceneLines = GetPresetLines(atoms, device.DeviceId);
                                    SceneFile currentScene = new SceneFile(
                                    SceneFileHeader.FromValues(
                                        device.SceneFileVersion,
                                        scene.SceneName,
                                        SceneType.Local,
                                        SceneExpirationTime.Never),
                                    sceneLines);

                                    bool status = false;
                                    // Devices already in previouslySuccessfulDevices are not
                                    // written again, and progress is not advanced for them, so the
                                    // bar may only reach 100 percent at the final notification.
                                    if (!ListContainsDevice(previouslySuccessfulDevices, device.DeviceId))
                                    {
                                        //Discovery failed to update the settings on the device in an earlier cycle. Try it out
                                        // Saving Phase - updates the concerned devices with desired settings
                                        try
                                        {
                                            if (device.IsGraphicWallpod)
                                            {
                                                // Graphic wallpods take the whole scene file; scene
                                                // selectors take the lines, the button mode and a
                                                // CRC16 of the file.
                                                status = await client.WriteGFXSceneAsync(device.DeviceId, scene.ButtonID, currentScene);
                                            }
                                            else
                                            {
                                                status = await client.WritenPODMSceneAsync(device.DeviceId, scene.ButtonID, buttonMode,
                                               currentScene.Lines, currentScene.GetCrc16(false));
                                            }
                                        }
                                        catch (NoPacketResponseReceivedException)
                                        {
                                            // A missing response adds a failed entry directly;
                                            // status is still false, but the check below then
                                            // finds the id and does not add it a second time.
                                            failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                        }

                                        // Each list holds a device id at most once, but the same
                                        // device can appear in both lists when one scene fails and
                                        // another succeeds.
                                        if (!status && !ListContainsDevice(failedDevices, device.DeviceId))
                                        {
                                            failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                        }
                                        else if (status && !ListContainsDevice(successfulDevices, device.DeviceId))
                                        {
                                            successfulDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                        }

                                        currentProgress++;
                                        NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                                    }
                                }
                            }
                            else
                            {
                                // A scene that was configured on the device but now has no
                                // selected channel has its scene file deleted.
                                if (scene.isDupConfigured)
                                {
                                    if (!scene.DevicePoles.Exists(p => p.IsSelected))
                                    {
                                        // For scene selectors the button action is then set to
                                        // Off, and that write result replaces the delete result in
                                        // status.
                                        var status = await client.DeleteSceneFile(device.DeviceId, scene.ButtonID, device.IsGraphicWallpod);
                                        if (device.IsSceneSelector)
                                        {
                                            status = await WriteButtonMode(client, device, scene.ButtonID, accessPointId, ButtonAction.Off);
                                        }

                                        if (!status && !ListContainsDevice(failedDevices, device.DeviceId))
                                        {
                                            failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                        }
                                        else if (status && !ListContainsDevice(successfulDevices, device.DeviceId))
                                        {
                                            successfulDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
                                        }

                                        // The delete path reports the lists without advancing
                                        // currentProgress.
                                        NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                                        continue;
                                    }
                                }

                                // Unchanged scenes only refresh the lists and do not advance the
                                // count.
                                if (currentProgress != totalPossibleProgress)
                                {
                                    NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                                }
                            }
                        }

                        // Once all scene values are configured on a G-Series device, send the refresh command
                        if (device.IsGraphicWallpod)
                        {
                            // Runs once per graphic wallpod after all its scenes, including when
                            // every scene was skipped.
                            await client.RefershGFXDisplay(device.DeviceId);
                        }
                    }
                }

                // Complete the progress bar
                NotifyProgress(accessPointId, totalPossibleProgress, totalPossibleProgress, failedDevices, successfulDevices);
            }, taskCancelled =>
            {
                // On cancellation only an error message is sent; no final progress event follows.
                App.RespondWithError("Scene save failed");
                return TaskTools.NoOp();
            }, requireUpdate: false, showSummary: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Saved entries have the form "model:id:scene", and only the id part between the first
        /// and second colon is compared.
        /// </summary>
        private bool ListContainsDevice(List<string> deviceList, DeviceId deviceID)
        {
            // An entry such as "ModelA:0012AB:Scene 1" splits into three parts, and Skip(1) picks
            // "0012AB" for comparison. A model name that contains a colon would move the id to a
            // later part.
            char strColon = ':';
            // The id part must equal the device id exactly.
            return deviceList.Any(id => id.Split((strColon)).Skip(1).FirstOrDefault() == deviceID.ToString());
        }

        /// <summary>
        /// Joins model, id and scene name with colons; ListContainsDevice reads only the second
        /// field back.
        /// </summary>
        private string FormattedDeviceString(string deviceModel, string deviceID, string sceneName)
        {
            string strColon = ":";
            return $"{deviceModel}{strColon}{deviceID}{strColon}{sceneName}";
        }

        /// <summary>
        /// Gets the preset lines.
        /// </summary>
        /// <param name="atoms">The atoms.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns></returns>
        private List<SceneLine> GetPresetLines(List<LocalPresetAtom> atoms, DeviceId deviceId)
        {
            var sceneLines = new List<SceneLine>();

            // Up to 9 atoms fit in one line. With 12 atoms the first line holds atoms 9 to 11 and
            // the second holds atoms 0 to 8, an order that GetPresets undoes by reading lines last
            // to first.
            if (atoms.Count <= 9)
            {
                sceneLines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms));
            }
            else
            {
                sceneLines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(9, atoms.Count - 9)));
                sceneLines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(0, 9)));
            }

            return sceneLines;
        }

        /// <summary>
        /// Gets the total progress count.
        /// </summary>
        /// <param name="sceneDeviceList">The scene device list.</param>
        /// <returns>System.Int32.</returns>
        private int GetTotalProgressCount(List<SceneDevice> sceneDeviceList)
        {
            // Must match how many steps Save counts for checked and copied devices.
            int count = 0;
            foreach (var item in sceneDeviceList)
            {
                if (item.IsCopied)
                {
                    // A copied device counts the smaller of its own and its source's scene counts,
                    // since Save marks those positions changed; for a source with 4 scenes and a
                    // copy with 6, this adds 4. Find throws if the source device is not in the
                    // list.
                    int copiedDev = sceneDeviceList.Find(dev => dev.DeviceID == item.SourceDeviceID).Scenes.Count;
                    if (copiedDev > item.Scenes.Count)
                        count += item.Scenes.Count;
                    else
                        count += copiedDev;
                }
                else
                {
                    // Other devices count only scenes flagged as changed.
                    int sceneCount = item.Scenes.Count(scene => scene.IsSceneChanged);
                    count += sceneCount;
                }
            }
            return count;
        }

        /// <summary>
        /// Determines whether [is scene mode] [the specified device].
        /// </summary>
        /// <param name="client">NIOBT Client Object.</param>
        /// <param name="device">ZoneDevice.</param>
        /// <param name="buttonId">Button Id of Device.</param>
        /// <param name="accessPointId">The access point identifier.</param>
        /// <returns>True or False.</returns>
        private async Task<bool> IsSceneMode(NioBtClient client, ZoneDevice device, int buttonId, Guid accessPointId)
        {
            // Only scene selectors can report scene mode; every other device gets false.
            if (device.IsSceneSelector)
            {
                // Entries are picked by their Encoding matching the ButtonAction or ButtonRole
                // values, and the first one whose pole number equals the button id decides the
                // result.
                var defaultSettings = device.DefaultSettingsPayload.GetValues().FindAll(sv => (int)sv.Encoding == ((int)SettingType.ButtonAction) || (int)sv.Encoding == (int)SettingType.ButtonRole);

                foreach (var buttonItem in defaultSettings)
                {
                    // If the button action is Scene, we can't make any more changes, so we move to the next device...
                    if (buttonItem.GetValueInt32() == (int)ButtonAction.Scene && buttonItem.PoleNumber == buttonId)
                    {
                        return true;
                    }
                    else if (buttonItem.PoleNumber == buttonId)
                    {
                        // If the button action is not Scene, we need to change it to Scene...
                        return await WriteButtonMode(client, device, buttonId, accessPointId, ButtonAction.Scene);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites the button's action in the device's default settings and writes them; the
        /// in-memory payload is replaced before the write, so it keeps the new action even if the
        /// write fails.
        /// </summary>
        private async Task<bool> WriteButtonMode(NioBtClient client, ZoneDevice device, int buttonId, Guid accessPointId, ButtonAction action)
        {
            // The plan holds only the ButtonAction key, set to the requested action.
            SettingsPlan behaviorPlan = GetSceneMode(action);
            device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, behaviorPlan, buttonId);
            try
            {
                await client.WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true).ConfigureAwait(false);
                return true;
            }
            catch (NoPacketResponseReceivedException)
            {
                // If writing the settings to the device fails with exception, treat the exception so that the application does not crash in field.
                return false;
            }
        }

        private static SettingsPlan GetSceneMode(ButtonAction action)
        {
            return new SettingsPlan
            {
                [SettingType.ButtonAction] = (int)action
            };
        }

        /// <summary>
        /// Concurrent handler to Test one device.
        /// </summary>
        /// <param name="devicePoles">The device poles.</param>
        /// <param name="dimmingValue">The dimming value.</param>
        public async Task TestScene(DevicePoles devicePoles, int dimmingValue, Guid accessPointId)
        {
            // Runs the single channel through the same path as the all-channel test.
            var newDevicePoles = new List<DevicePoles>() { devicePoles };
            await TestAllScenes(newDevicePoles, dimmingValue, accessPointId);
        }

        /// <summary>
        /// Concurrent to Test all Devices.
        /// </summary>
        /// <param name="devicePoles">The device poles.</param>
        /// <param name="dimmingValue">The dimming value.</param>
        public async Task TestAllScenes(List<DevicePoles> devicePoles, int dimmingValue, Guid accessPointId)
        {
            // The dim plan is built once and applied to every dimmable device in every given
            // channel.
            var behaviorPlan = SettingsHelper.GetdimSettings(dimmingValue);
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
            {
                var devicesList = await client.GetZoneDevicesAsync(alwaysFetchFromDevice: true)
                .ConfigureAwait(false);

                foreach (var channelData in devicePoles)
                {
                    foreach (var Zdevice in channelData.Devices)
                    {
                        // Devices are matched against a fresh zone read by the ids stored in each
                        // channel's Device records.
                        var device = devicesList.FirstOrDefault(dvc => dvc.DeviceId == Zdevice.DeviceID);
                        if (device.IsDimmable)
                        {
                            // A button id of -1 makes GetDefaultSettings replace every value whose
                            // type is in the plan, not just one button's entries.
                            device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, behaviorPlan, -1);

                            //  If there is a master payload, update it too...
                            try
                            {
                                // When a master payload exists it is updated and written before
                                // the default settings.
                                if (device.MasterSettingsPayload != null)
                                {
                                    device.MasterSettingsPayload = SettingsHelper.GetMasterSettings(device.MasterSettingsPayload, behaviorPlan);
                                    await client.WriteMasterSettingAsync(device.DeviceId, device.MasterSettingsPayload).ConfigureAwait(false);
                                }

                                await client.WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true).ConfigureAwait(false);
                            }
                            catch (NoPacketResponseReceivedException)
                            {
                                // If writing the settings to the device fails with exception, treat the exception so that the application does not crash in field.
                                App.RespondWithError("Test failed for the device " + device.ModelName + "-" + device.DeviceId.ToString());
                                // A missing response reports an error and breaks out of this
                                // channel's device loop only, so the remaining channels are still
                                // tested.
                                break;
                            }
                        }
                    }
                }
            }, taskCancelled => TaskTools.NoOp(), requireUpdate: false, showSummary: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the default settings.
        /// </summary>
        /// <param name="originalPayload">The original payload.</param>
        /// <param name="newValues">The new values.</param>
        /// <param name="buttonId"></param>
        /// <returns>SettingsPayload.</returns>
        private static SettingsPayload GetDefaultSettings(
            SettingsPayload originalPayload, SettingsPlan newValues, int buttonId)
        {
            // With a positive button id, only ButtonAction and ButtonRole entries for that pole
            // are replaced, using the plan value for their type. Otherwise every entry whose type
            // is in the plan is replaced.
            var values = originalPayload.GetValues();

            for (var i = 0; i < values.Count; i++)
            {
                var value = values[i];
                if (buttonId > 0)
                {
                    if (((int)value.Encoding == ((int)SettingType.ButtonAction) || (int)value.Encoding == (int)SettingType.ButtonRole)
                        && value.PoleNumber == buttonId)
                    {
                        values[i] = (SettingValue)value.ReplicateWithNewValue(newValues[value.Type]);
                    }
                }
                else
                {
                    if (newValues.ContainsKey(value.Type))
                    {
                        values[i] = (SettingValue)value.ReplicateWithNewValue(newValues[value.Type]);
                    }
                }
            }

            // The rebuilt payload keeps the original namespace and setting format key.
            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, values);
        }

        /// <summary>
        /// Concurrent method for plays all scenes and sends the response to UI..
        /// </summary>
        /// <param name="buttonId">The button identifier.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="accessPointId">The access point identifier.</param>
        public async Task PlayScenes(int buttonId, string deviceId, Guid accessPointId, bool isPlay)
        {
            // The device id string from the UI is turned into a DeviceId and matched against the
            // zone list.
            DeviceId zoneDeviceId = new DeviceId(deviceId);
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
            {
                ZoneDevice zoneDevice = (await client.GetZoneDevicesAsync().ConfigureAwait(false)).FirstOrDefault(dev => dev.DeviceId == zoneDeviceId);
                bool playStatus = false;

                if (zoneDevice.IsSceneSelector)
                {
                    // UI button numbers are 1-based, so button 1 is sent as 0; devices that are
                    // not scene selectors take the graphic wallpod play call.
                    playStatus = await client.PlaynPODMScene(buttonId - 1, zoneDeviceId, isPlay);
                }
                else
                {
                    playStatus = await client.PlayGFXScene(buttonId - 1, zoneDeviceId, isPlay);
                }

                var serverResponse = new
                {
                    selectedAccessPointId = accessPointId,
                    playStatus = playStatus,
                };

                // This event is sent after both success and failure, and playStatus carries the
                // result.
                App.Respond("Play scene failed", serverResponse);
            }, taskCancelled => TaskTools.NoOp(), requireUpdate: false, showSummary: false).ConfigureAwait(false);
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices)
        {
            // The short form always reports discoveryFailed as false.
            NotifyProgress(accessPointId, currentProgress, totalProgressPossible, failedDevices, successfulDevices, false);
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
        {
            // The check throws when the total is zero, for example when Save gets no changed or
            // copied scenes.
            Requires(totalProgressPossible, nameof(totalProgressPossible)).IsGreaterThan(0);

            bool dwnldPopupStatus = currentProgress == totalProgressPossible;
            // Integer division rounds down: 3 of 8 steps gives 300 / 8 = 37 percent, and
            // dwnldPopupStatus is true only when the count equals the total.
            int curProgress = currentProgress * 100 / totalProgressPossible;
            App.Respond("presets:progressSaving", new
            {
                accessPointId,
                dwnldPopupStatus,
                curProgress,
                discoveryFailed,
                failedDevices,
                successfulDevices
            });
        }
    }
}
