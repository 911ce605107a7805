using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.OnRamp.Application.BehaviorProgramming;
using ZalviRen.OnRamp.Application.Helpers;
using ZalviRen.OnRamp.Application.Interfaces;
using Conditions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.OnRamp.Application.Controllers
{
	public class PresetsController : IController
	{
		private App App { get; set; }

		public PresetsController(App app)
		{
			this.App = app;
		}


		public async Task GetDevices(Guid accessPointId)
		{
			var client = await App.GetAccessPointClientAsync(accessPointId);
			// Only online, supported scene selectors and graphic wall stations can hold presets.
			var deviceCollection = client.ZoneDevices.Where(device => device.IsSupported && device.IsOnline && (device.IsSceneSelector || device.IsGraphicWallpod)).ToDictionary(x => x.DeviceId, x => x.ModelName);
			App.Respond("deviceListLoaded", deviceCollection);
		}


		public async Task GetPresets(Guid accessPointId)
		{
			// The spinner is turned off on every exit path below, so the UI never stays busy.
			App.Respond("presets:updateShowSpinner", new { show = true, accessPointId });

			var client = await App.GetAccessPointClientAsync(accessPointId);
			Dictionary<string, List<SceneFileInfo>> SceneCollection = new Dictionary<string, List<SceneFileInfo>>();

			try
			{
				SceneCollection = await client.ReadDeviceScenes();
			}
			catch (Exception)
			{
				// failed to read scenes, exit
				var alert = new { type = "error", message = "The scene read failed", details = "overview" };
				App.Respond("presets:updateShowSpinner", new { show = false, accessPointId = client.AccessPointId });
				App.Respond("alert", alert);
				return;
			}



			ZoneDevice[] devicesInZone;
			try
			{
				// ConfigureAwait(false) means the code after this await may run off the caller's
				// context.
				devicesInZone = await client.GetZoneDevicesAsync().ConfigureAwait(false);
			}
			catch (NoPacketResponseReceivedException)
			{
				App.Respond("presets:updateShowSpinner", new { show = false, accessPointId = client.AccessPointId });
				App.RespondWithError("Failed to retrieve device information");
				return;
			}

			// The behavior groups are rebuilt from this zone's devices, so each access point shows its own.
			Behaviors.GetBehaviors(devicesInZone);
			var behaviorGroups = Behaviors.Behaviours;
			var devicesList = new List<SceneDevice>();

			var deviceCollection = client.ZoneDevices.Where(device => device.IsSupported && device.IsOnline && (device.IsSceneSelector || device.IsGraphicWallpod));
			var devicesNames = deviceCollection.ToDictionary(x => x.DeviceId, x => x.ModelName);
			if (deviceCollection != null)
			{
				foreach (var device in deviceCollection)
				{
					var sceneDevice = new SceneDevice(device.DeviceId.ToString(), device.ModelName);

					// Every listed device is expected to have an entry in the scene map read
					// above. A missing key throws here.
					foreach (var SceneObject in SceneCollection[device.DeviceId.ToString()])
					{
						var presetAtoms = new List<LocalPresetAtom>();

						if (SceneObject.SceneFile.SceneType == SceneType.preset)
						{
							// Lines are walked from last to first so atoms come out in the order
							// they were split when written (see GetPresetLines).
							for (int i = SceneObject.SceneFile.Lines.Count - 1; i >= 0; i--)
							{
								var presetLine = SceneObject.SceneFile.Lines[i].GetLocalPresetAtoms();
								for (int j = 0; j < presetLine.Count; j++)
								{
									presetAtoms.Add(presetLine[j]);
								}
							}
						}

						// The scene id is the device's running scene count, so scenes are numbered
						// 0, 1, 2 in read order.
						Scenes sceneInfo = GetSceneInfo(client.ZoneDevices.ToList(), presetAtoms, sceneDevice.Scenes.Count(), behaviorGroups);

						sceneInfo.ButtonID = SceneObject.ButtonId;
						sceneInfo.IsConfigured = SceneObject.IsConfigured;
						// At load the duplicate flag mirrors IsConfigured. Save uses it to decide
						// whether a button that now has no selected poles must be cleared on the
						// device.
						sceneInfo.isDupConfigured = SceneObject.IsConfigured;
						sceneInfo.CurrentType = SceneObject.SceneFile.SceneType;

						// Only graphic wall stations carry a label in the file header. Scene
						// selectors get a generated name from the button id.
						if (device.IsGraphicWallpod && SceneObject.SceneFile.Header != null)
							sceneInfo.SceneName = SceneObject.SceneFile.Header.GetSceneLabel();
						else
							sceneInfo.SceneName = string.Format("Scene {0}", SceneObject.ButtonId);

						sceneDevice.Scenes.Add(sceneInfo);
					}
					devicesList.Add(sceneDevice);
				}
			}

			App.Respond("presets:updateShowSpinner", new { show = false, accessPointId = client.AccessPointId });
			App.Respond("sceneControlsLoaded", new { sceneDeviceCollection = devicesList, deviceNames = devicesNames });
			App.FireLogData("sceneControlsLoaded", JsonConvert.SerializeObject(devicesList, Formatting.Indented));
		}

		/// <summary>
		/// This method creates scenes structure for UI to render
		/// </summary>
		/// <param name="zoneDevices"></param>
		/// <param name="presetAtoms"></param>
		/// <param name="sceneId"></param>
		/// <param name="behaviorGroups"></param>
		/// <returns></returns>
		private Scenes GetSceneInfo(List<ZoneDevice> zoneDevices, List<LocalPresetAtom> presetAtoms, int sceneId, List<BehaviorGroup> behaviorGroups)
		{
			Scenes scene = new Scenes(sceneId);

			int device_count = 0;
			// we store all device POLES not DEVICES but here DEVICES as PLOES are not assosicated with scene
			for (int groupNumber = 0; groupNumber < behaviorGroups.Count; groupNumber++)
			{
				device_count = 0;
				// DevicePoles are numbered from 1 to match the channel numbers written into preset
				// atoms.
				var devicePoles = new DevicePoles(groupNumber + 1);

				// Atom channel numbers start at 1 and group indexes start at 0, so channel 1
				// matches group 0.
				var atom = presetAtoms.FirstOrDefault((LocalPresetAtom _atom) => { return _atom.ChannelNumber - 1 == groupNumber; });

				if (atom != null)
				{
					devicePoles.IsSelected = true;
					devicePoles.DimmingValue = atom.DimLevel;
				}

				foreach (var poleItem in behaviorGroups[groupNumber].Poles)
				{
					ZoneDevice zoneDevice = zoneDevices.FirstOrDefault((ZoneDevice dev) =>
					{
						return dev.DeviceId.ToString() == poleItem.Key;
					});
					if (zoneDevice != null && (zoneDevice.HasOutput) && (zoneDevice.IsDimmable)
						&& (!zoneDevice.HasPhotocell))
					{
						try
						{
							// A pole is listed under this group only when tracking is enabled for
							// it and its local control channel list includes this group's channel.
							foreach (SettingValue trackingEnable in zoneDevice.ActiveSettingsPayload.GetValues().Where((SettingValue v) => { return v.Type == SettingType.TrackingEnable; }))
							{
								if (trackingEnable != null && trackingEnable.GetValueBool())
								{
									var trackingChannel = zoneDevice.MasterSettingsPayload.GetValues()
										.Find((SettingValue v) => { return v.Type == SettingType.LocalControlChannel && v.PoleNumber == trackingEnable.PoleNumber; });

									if (trackingChannel != null && !string.IsNullOrEmpty(trackingChannel.GetValueString()))
									{
										var channels = Behaviors.ParseChannels(trackingChannel.GetValueString());
										foreach (int channel in channels)
										{
											if (channel == groupNumber + 1)
											{
												var device = new Device();
												devicePoles.ChannelNumber = (groupNumber + 1);
												device.DeviceID = poleItem.Key;
												if (zoneDevice != null)
												{
													device.DeviceModelName = zoneDevice.ModelName;
													if (zoneDevice.PoleCount > 1)
														device.DeviceModelName += " P" + trackingEnable.PoleNumber;
													device.IsIdentitySupport = zoneDevice.HasOutput && (!zoneDevice.HasPhotocell || !zoneDevice.IsDimmable);
												}
												device_count += poleItem.Value.Count;
												devicePoles.Devices.Add(device);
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
				// Groups that no device tracks are left out of the scene.
				if (devicePoles.Devices.Count > 0)
				{
					devicePoles.PolesCount = device_count;
					scene.DevicePoles.Add(devicePoles);
				}
			}

			return scene;
		}

		public async Task Save(Guid accessPointId, List<SceneDevice> sceneDeviceList, List<string> previouslySuccessfulDevices)
		{
			var client = await App.GetAccessPointClientAsync(accessPointId);
			var allDevices = await client.GetZoneDevicesAsync();
			var sceneDevices = allDevices.Where(dev => dev.IsSceneSelector || dev.IsGraphicWallpod);
			var failedDevices = new List<string>();
			var successfulDevices = new List<string>();

			int currentProgress = 0;
			// The total has to match the number of currentProgress increments below, or completed
			// is never reported before the final call.
			int totalPossibleProgress = GetTotalProgressCount(sceneDeviceList);
			try
			{
				foreach (var sceneDevice in sceneDeviceList)
				{
					var device = sceneDevices.FirstOrDefault((ZoneDevice dev) => {return dev.DeviceId.ToString() == sceneDevice.DeviceID; });

					// handle sc85-15011 here. changes to automatically fill buttons to create max scene count
					// first verify this is a duplicated device and proceed
					if (sceneDevice.IsCopied)
					{
						// find the original device to use as guide	
						var originalScenes = sceneDeviceList.FirstOrDefault((sceneItem) => { return sceneItem.DeviceID == sceneDevice.SourceDeviceID; }).Scenes;
						for (int i = 0; i < sceneDevice.Scenes.Count; i++)
						{
							if (originalScenes.Count() > i && sceneDevice.Scenes.Count > i && originalScenes[i].SceneID == sceneDevice.Scenes[i].SceneID)
							{
								// found a match, replace duplicated device with original
								// reset scene to get default scenes for this device
								sceneDevice.Scenes[i] = originalScenes[i];
								//mark as changed
								sceneDevice.Scenes[i].IsSceneChanged = true;
							}
						}
					}

					if (sceneDevice.IsCopied || sceneDevice.IsChecked)
					{
						foreach (var scene in sceneDevice.Scenes)
						{
							// A scene is written when it was configured and changed, or when it
							// was marked duplicated, changed and has at least one selected pole.
							if ((scene.IsConfigured && scene.IsSceneChanged) ||
								(scene.isDupConfigured && scene.IsSceneChanged && scene.DevicePoles.Exists((DevicePoles p) => { return p.IsSelected; }))) //if device was configured or user has changed the scene
							{
								var sceneLines = new List<SceneLine>();
								var atoms = new List<LocalPresetAtom>();

								for (int i = 0; i < scene.DevicePoles.Count; i++)
								{
									if (scene.DevicePoles[i].IsSelected)
									{
										var atom = new LocalPresetAtom(scene.DevicePoles[i].ChannelNumber, scene.DevicePoles[i].DimmingValue);
										atoms.Add(atom);
									}
								}

								// For scene selectors this call may itself rewrite the button into
								// scene mode before the file is written.
								bool isPresetScene = await IsSceneMode(device, scene.ButtonID, accessPointId);

								// A scene selector button that is not, and could not be put, in
								// scene mode is counted as failed and skipped.
								if (device.IsSceneSelector && (!isPresetScene && (atoms.Count == 0)) ||
									(device.IsSceneSelector && !isPresetScene))
								{
									if (!isPresetScene && !ListContainsDevice(failedDevices, device.DeviceId.ToString()))
									{
										failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
									}

									currentProgress++;

									NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
								}
								else if ((device.IsGraphicWallpod && !scene.IsConfigured && atoms.Count == 0) ||
								    (scene.IsConfigured && scene.CurrentType != SceneType.preset && atoms.Count == 0))
								{
									currentProgress++;
									NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
								}
								else
								{
									sceneLines = GetPresetLines(atoms, device.DeviceId);
									var file = new SceneFile(
									    SceneFileHeader.FromValues(device.SceneFileVersion, scene.SceneName, SceneType.preset, SceneExpirationTime.NoExpiration),
									    sceneLines);

									bool status = false;

									//update scene file only when not previously successful
									if (!ListContainsDevice(previouslySuccessfulDevices, device.DeviceId.ToString()))
									{
										try
										{
											if (device.IsGraphicWallpod)
												status = await client.WriteGFXSceneAsync(device.DeviceId, scene.ButtonID, file);
											else
												// A scene selector only receives the lines, and its CRC covers them alone.
												status = await client.WritenPODMSceneAsync(device.DeviceId, scene.ButtonID, isPresetScene, file.Lines, file.GetCrc16(false));
										}
										catch (NoPacketResponseReceivedException)
										{
											failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
										}

										// One entry per device is kept in each result list, even
										// when several of its scenes are written.
										if (!status && !ListContainsDevice(failedDevices, device.DeviceId.ToString()))
										{
											failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
										}
										else if (status && !ListContainsDevice(successfulDevices, device.DeviceId.ToString()))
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
								//if scene buttons have been used
								if (scene.isDupConfigured)
								{
									// A button that had a scene but now has no selected poles gets
									// its scene file deleted.
									if (!scene.DevicePoles.Exists((DevicePoles p) => { return p.IsSelected; }))
									{
										bool deleteStatus = await client.DeleteSceneFile(device.DeviceId, scene.ButtonID, device.IsGraphicWallpod);
										// also need to take the device out of scene mode if it is a pODM
										if (device.IsSceneSelector)
										{
											// On a scene selector the button-mode write result
											// replaces the delete result.
											deleteStatus = await WriteButtonMode(device, scene.ButtonID, accessPointId, ButtonAction.None);
										}

										if (!deleteStatus && !ListContainsDevice(failedDevices, device.DeviceId.ToString()))
										{
											failedDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
										}
										else if (deleteStatus && !ListContainsDevice(successfulDevices, device.DeviceId.ToString()))
										{
											successfulDevices.Add(FormattedDeviceString(device.ModelName, device.DeviceId.ToString(), scene.SceneName));
										}

										NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
										continue;
									}
								}

								if (currentProgress != totalPossibleProgress)
								{
									NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
								}

							}
						}
						// After all of its scenes are handled, a graphic station's display is
						// refreshed so new labels and scenes appear.
						if (device.IsGraphicWallpod)
							await client.RefershGFXDisplay(device.DeviceId);
					}
				}
			}
			catch (Exception)
			{
				App.RespondWithError("Scene save failed");
			}

			// This final report always sends current equal to total, so the UI sees completed even
			// after a caught failure or skipped scenes. With no scene to save it counts one step.
			var finalProgress = Math.Max(totalPossibleProgress, 1);
			NotifyProgress(accessPointId, finalProgress, finalProgress, failedDevices, successfulDevices);
		}

		/// <summary>
		/// Method to check if list contains device
		/// </summary>
		/// <param name="deviceList"></param>
		/// <param name="deviceID"></param>
		/// <returns></returns>
		private bool ListContainsDevice(List<string> deviceList, string deviceID)
		{
			char strColon = ':';
			// Entries are stored as "model:id:scene" by FormattedDeviceString, and the text
			// between the first and second colons is compared.
			return deviceList.Any(id => id.Split(strColon).ElementAtOrDefault(1) == deviceID);
		}


		/// <summary>
		/// This method formats the device string into usable data format
		/// </summary>
		/// <param name="deviceModel"></param>
		/// <param name="deviceID"></param>
		/// <param name="sceneName"></param>
		/// <returns></returns>
		private string FormattedDeviceString(string deviceModel, string deviceID, string sceneName)
		{
			string strColon = ":";
			return $"{deviceModel}{strColon}{deviceID}{strColon}{sceneName}";
		}

		/// <summary>
		/// Getting presetatoms to write as PRESETLINES
		/// We cannot write more than 9 preset atoms in a scene line. if there are more than 9 atoms break it into two lines.
		/// </summary>
		/// <param name="atoms"></param>
		/// <param name="deviceId"></param>
		/// <returns></returns>
		private List<SceneLine> GetPresetLines(List<LocalPresetAtom> atoms, DeviceId deviceId)
		{
			var lines = new List<SceneLine>();

			if (atoms.Count <= 9)
			{
				// Nine atoms or fewer fit in a single scene line, so the whole list is written as
				// one line.
				lines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms));
			}
			else
			{
				// With more than nine atoms, the overflow goes in the first line and the first
				// nine atoms in the second. For example, 12 atoms give a first line with atoms 9
				// to 11 and a second line with atoms 0 to 8. GetPresets reads lines last to first,
				// which puts the atoms back in their original order.
				lines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(9, atoms.Count - 9)));
				lines.Add(SceneLine.FromLocalPresetAtoms(deviceId, atoms.GetRange(0, 9)));
			}

			return lines;
		}

		/// <summary>
		/// Get the total progress counter for app activity ring control
		/// </summary>
		/// <param name="sceneDeviceList"></param>
		/// <returns></returns>
		private int GetTotalProgressCount(List<SceneDevice> sceneDeviceList)
		{
			int totalProgressPossible = 0;
			foreach (var item in sceneDeviceList)
			{
				if (item.IsCopied)
				{
					int origSceneCount = sceneDeviceList.Find((SceneDevice dev) => { return dev.DeviceID == item.SourceDeviceID; }).Scenes.Count;
					// A copied device can only advance for as many scenes as both it and its
					// source have, so the smaller count is used. For example, a source with 4
					// scenes and a copy with 6 gives 4.
					if (origSceneCount > item.Scenes.Count)
					{
						totalProgressPossible += item.Scenes.Count;
					}
					else
					{
						totalProgressPossible += origSceneCount;
					}
				}
				else
				{
					// Devices that are not copies only advance for scenes the user changed.
					int sceneCount = item.Scenes.Count(scene => scene.IsSceneChanged);
					totalProgressPossible += sceneCount;
				}
			}
			return totalProgressPossible;
		}

		/// <summary>
		/// Method to change button mode
		/// </summary>
		/// <param name="device"></param>
		/// <param name="buttonId"></param>
		/// <param name="accessPointId"></param>
		/// <returns></returns>
		private async Task<bool> IsSceneMode(ZoneDevice device, int buttonId, Guid accessPointId)
		{
			if (device.IsSceneSelector)
			{
				//List of settings for when button is pressed (e.g ON, Scene1, etc) 
				var buttonSettings = device.DefaultSettingsPayload.GetValues().FindAll((SettingValue sv) => { return sv.Encoding == SettingEncoding.SinglePress || sv.Encoding == SettingEncoding.DoublePress; });

				foreach (SettingValue sv in buttonSettings)
				{
					//Check if device is in scene mode, poles count is reflected at this point change to buttoncount
					if (sv.GetValueInt32() == (int)ButtonAction.Scene && sv.PoleNumber == buttonId)
					{
						return true;
					}
					else if (sv.PoleNumber == buttonId)
					{
						// The first press setting for this button that is not in scene mode is
						// rewritten to scene mode, and the result of that write is returned.
						return await WriteButtonMode(device, buttonId, accessPointId, ButtonAction.Scene);
					}
				}
			}

			// Graphic stations and buttons without a matching press setting report false.
			return false;
		}

		/// <summary>
		/// Method to change device mode
		/// </summary>
		/// <param name="accessPointId"></param>
		/// <param name="device"></param>
		/// <param name="action"></param>
		/// <returns></returns>
		private async Task<bool> WriteButtonMode(ZoneDevice device, int buttonId, Guid accessPointId, ButtonAction action)
		{
			BehaviorsController.SettingsPlan newSetting = GetSceneMode(action);
			// The device's cached default settings are replaced before the write, so the cache
			// holds the new mode even if the write fails.
			device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, newSetting, buttonId);

			try
			{
				// The third argument is passed as true on every default-settings write in this
				// class.
				await (await App.GetAccessPointClientAsync(accessPointId)).WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true);
				return true;
			}
			catch (NoPacketResponseReceivedException)
			{
				return false;
			}
		}

		/// <summary>
		/// Method to update ButtonAction on SettingType.ButtonAction to scene
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		private static BehaviorsController.SettingsPlan GetSceneMode(ButtonAction action)
		{
			var sceneModePlan = new BehaviorsController.SettingsPlan();
			sceneModePlan[SettingType.ButtonAction] = (int)action;
			return sceneModePlan;
		}

		public async Task TestScene(DevicePoles devicePoles, int dimmingValue, Guid accessPointId)
		{
			List<DevicePoles> DevicePolesList = new List<DevicePoles>();
			DevicePolesList.Add(devicePoles);
			await TestAllScenes(DevicePolesList, dimmingValue, accessPointId);
		}

		public async Task TestAllScenes(List<DevicePoles> devicePoles, int dimmingValue, Guid accessPointId)
		{

			BehaviorsController.SettingsPlan behaviorPlan = SettingsHelper.GetdimSettings(dimmingValue);

			var client = await App.GetAccessPointClientAsync(accessPointId);
			ZoneDevice[] devicesList = await client.GetZoneDevicesAsync();

			foreach (var group in devicePoles)
			{
				foreach (var Zdevice in group.Devices)
				{
					ZoneDevice device = devicesList.FirstOrDefault((ZoneDevice dvc) => { return dvc.DeviceId.ToString() == Zdevice.DeviceID; });
					// Only dimmable devices get the test dim level. Others in the group are left
					// as they are.
					if (device.IsDimmable)
					{
						device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, behaviorPlan);

						try
						{
							if (device.MasterSettingsPayload != null)
							{
								// The master settings are written before the default settings, and
								// only when the device has them.
								device.MasterSettingsPayload = SettingsHelper.GetMasterSettings(device.MasterSettingsPayload, behaviorPlan);
								await client.WriteMasterSettingAsync(device.DeviceId, device.MasterSettingsPayload);
							}
							await client.WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true);
						}
						catch (NoPacketResponseReceivedException)
						{
							App.RespondWithError("Test failed for the device " + device.ModelName + "-" + device.DeviceId);
							// A device that does not respond stops testing for the rest of this
							// group. Later groups are still tried.
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// This will update all values in payload that are new
		/// </summary>
		/// <param name="originalPayload"></param>
		/// <param name="newValues"></param>
		/// <returns></returns>
		private static SettingsPayload GetDefaultSettings(SettingsPayload originalPayload, BehaviorsController.SettingsPlan newValues, int buttonId = 0)
		{
			var settings = originalPayload.GetValues();

			for (int refInt = 0; refInt < settings.Count; refInt++)
			{
				SettingValue v = settings[refInt];
				// the additionanl button Id's are for testing..   ButtonId e.g 1 or 2 is passed when we play a scene and 0 when using plan.
				//Save the new settings on the payload
				if (buttonId > 0)
				{
					//Only save settings for poles on scene and with type of SingleAction or DoubleAction
					if ((v.Encoding == SettingEncoding.SinglePress || v.Encoding == SettingEncoding.DoublePress) && v.PoleNumber == buttonId)
						settings[refInt] = (SettingValue)SettingsHelper.ReplicateWithNewValue(v, newValues[v.Type]);
				}
				else if (newValues.ContainsKey(v.Type))
				{
					settings[refInt] = (SettingValue)SettingsHelper.ReplicateWithNewValue(v, newValues[v.Type]);
				}
			}

			//New payload with his new settings
			return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, settings);
		}

		public async Task PlayScenes(int buttonId, string deviceId, Guid accessPointId, bool isPlay)
		{
			var client = await App.GetAccessPointClientAsync(accessPointId);
			var device = client.ZoneDevices.FirstOrDefault((ZoneDevice dev) => { return dev.DeviceId.ToString() == deviceId; });

			var status = false;
			// The UI's button ids start at 1, but the play calls take a zero-based index.
			if (device.IsSceneSelector)
				status = await client.PlaynPODMScene(buttonId - 1, deviceId, isPlay);
			else
				status = await client.PlayGFXScene(buttonId - 1, deviceId, isPlay);


			var Data = new { accessPointId = accessPointId, sceneStatus = status };
			// The play result is always sent under this event name, with the status telling
			// success from failure.
			App.Respond("Play scene failed", Data);
		}

		#region Notification hookups
		/// <summary>
		/// Notify progress for current process with percentage
		/// </summary>
		/// <param name="currentProgress"></param>
		/// <param name="totalProgressPossible"></param>
		private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices)
		{
			NotifyProgress(accessPointId, currentProgress, totalProgressPossible, failedDevices, successfulDevices, false);
		}

		/// <summary>
		/// Notify progress for current process with percentage
		/// </summary>
		/// <param name="accessPointId"></param>
		/// <param name="currentProgress"></param>
		/// <param name="totalProgressPossible"></param>
		/// <param name="failedDevices"></param>
		/// <param name="successfulDevices"></param>
		/// <param name="discoveryFailed"></param>
		private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
		{
			// A total of zero would divide by zero below, so it is rejected up front.
			Condition.Requires(totalProgressPossible, "totalProgressPossible").IsGreaterThan(0);

			bool completed = currentProgress == totalProgressPossible;
			// Integer percentage. For example, 2 of 3 steps done gives 66.
			int progress = (currentProgress * 100) / totalProgressPossible;

			var args = new { accessPointId = accessPointId, completed = completed, progress = progress, discoveryFailed = discoveryFailed, failedDevices = failedDevices, successfulDevices = successfulDevices };

			App.Respond("presets:progressSaving", args);
		}

		#endregion
	}
}
