/*
 * Rebuilds controller-to-output behaviors from the trigger-effect associations stored on devices.
 * ReconstructTriggerEffectOverlays gathers each device's associations into an overlay keyed by
 * cloud id. ReconstructBehaviors walks those overlays together with the per-device settings
 * overlays and resolves each association's source switch. It then dispatches on the first effect's
 * type to wall-pod, preset-scene or token-scene builders, which all add to or extend one shared
 * behavior list. Version-two scene links are held back per output device, grouped by preset token
 * and then merged into the existing scenes, and finally behaviors of one type that drive identical
 * output zones are folded together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Application.Behaviors.TriggerEffect
{
	/// <summary>
	/// The private builders change the behavior list passed to them in place and return nothing.
	/// </summary>
	public static class TriggerEffectReconstruction
	{
		#region Trigger Effects Overlays

		/// <summary>
		/// Results are keyed by CloudId, so when two devices share an id the later device's fresh
		/// overlay replaces the earlier one. A device with no associations still gets an empty
		/// overlay.
		/// </summary>
		public static Dictionary<string, TriggerEffectsOverlay> ReconstructTriggerEffectOverlays(this List<Device> devices)
		{
			Dictionary<string, TriggerEffectsOverlay> overlayDictionary =  new Dictionary<string, TriggerEffectsOverlay>();
			foreach (Device device in devices)
			{
				string deviceId = device.CloudId;
				overlayDictionary[deviceId] = new TriggerEffectsOverlay();
				foreach (TriggerEffectAssociation association in device.TriggerEffectAssociationCollection)
				{
					overlayDictionary[deviceId].AddOrReplaceAssociation(association);
				}
			}

			return (overlayDictionary);
		}

		#endregion

		#region Behaviors

		public static List<ControllerAndOutputBehavior> ReconstructBehaviors(this Dictionary<string, TriggerEffectsOverlay> triggerEffectsOverlays, Dictionary<string, SettingsOverlay> settingsOverlays, List<Device> devices)
		{
			// True only when the list mixes at least one phase-1-only device with at least one
			// phase-2 device, and then every ScenePressedV2 link below is ignored. Example:
			// {phase1 only, phase1+phase2} gives true; {phase2, phase2} gives false.
			bool supportsPhase1AndPhase2Sensors = devices.Any(d => d.SupportsScenePhase1 && !d.SupportsScenePhase2) &&
			                                      devices.Any(d => d.SupportsScenePhase2);
			
			List<ControllerAndOutputBehavior> behaviors = new List<ControllerAndOutputBehavior>();
			foreach(KeyValuePair<string, TriggerEffectsOverlay> triggerEffectsOverlayKvp in triggerEffectsOverlays)
			{
				// Overlays whose key matches no device's cloud id are skipped, and the first
				// device with a matching id is used.
				Device device = devices.FirstOrDefault(d => d.CloudId == triggerEffectsOverlayKvp.Key);
				if(device == null)
				{
					continue;
				}
				string deviceId = device.CloudId;

				List<DeviceTriggerEffectAssociation> deviceAssociations = triggerEffectsOverlayKvp.Value.GetAllDeviceAssociations();
				// A settings overlay is required even for scene links, which never read it, so a
				// device without one yields no behaviors.
				if(deviceAssociations.Count <= 0 || !settingsOverlays.ContainsKey(deviceId))
				{
					continue;
				}

				List<(DeviceTriggerEffectAssociation, string)> associationsWithSelectorIds = new List<(DeviceTriggerEffectAssociation, string)>();
				SettingsOverlay settingsOverlay = settingsOverlays[deviceId];
				foreach(DeviceTriggerEffectAssociation association in deviceAssociations)
				{
					DeviceId switchId = association.Source;
					// The association source is resolved to a switch by network address. Links
					// from unknown addresses or non-switch devices are dropped, as are links with
					// no effects.
					Device switchDevice = devices.FirstOrDefault(d => d.NetworkAddress == switchId.ToNetworkAddress() && d.IsSwitch);
                    if (switchDevice == null || association.Effects.Length <= 0) continue;
					string controlId = switchDevice.CloudId; 
					int controlIndex = association.TriggerControlIndex;

                    int outputIndex = association.OutputPoleIndex;
					// Only the first effect of a link is considered.
					Effect effect = association.Effects.GetValues().FirstOrDefault();
					if(effect == null)
					{
						continue;
					}

					// Effect types other than these three produce no behavior.
					switch (effect.Type)
					{
						case EffectType.CombinedWallPod:
							ReconstructCombinedWallPodEffect(behaviors, controlId, device, settingsOverlay, controlIndex, outputIndex);
							break;

						case EffectType.ScenePressed:
							ReconstructScenePressedEffect(behaviors, controlId, deviceId, controlIndex, outputIndex);
							break;

						case EffectType.ScenePressedV2:
							List<EffectConfigValue> configs = effect.GetConfig();
							// V2 links are deferred only when there is exactly one config value,
							// which is later read as the preset number, and the output device
							// supports phase 2.
							if (!supportsPhase1AndPhase2Sensors && configs.Count == 1 && device.SupportsScenePhase2)
							{
								associationsWithSelectorIds.Add((association, controlId));
							}

							break;
					}
				}

				// Deferred V2 links are handled together once per output device, so links to the
				// same token share one behavior.
				if (associationsWithSelectorIds.Any())
				{
					ReconstructScenePressedV2Effect(behaviors, device, associationsWithSelectorIds);
				}
			}

			// Runs after every device has been processed, so merging sees behaviors from all
			// devices.
			CombineWhenPossible(behaviors);
			return behaviors;
		}

		/// <summary>
		/// Adds the output pole to a behavior for this controller pole, creating a SwitchControl
		/// behavior if needed. This happens only when the output's settings at the click slot allow
		/// it.
		/// </summary>
		private static void ReconstructCombinedWallPodEffect(this List<ControllerAndOutputBehavior> behaviors, string controlId, Device device, SettingsOverlay settingsOverlay, int controlIndex, int outputIndex)
		{
			string outputId = device.CloudId;
			int click = outputIndex + 1;  // device result enums offset by 1; 0 is disabled, 1 is screen 1, 2 is button1, device sends enums back assuming 0 is disabled, 1 is button 1 yeah it's odd, 

			// Example: outputIndex 0 gives click 1, and the link counts only if WallPodMode[1]
			// reads 2 and OccupancyDayNightModeControlEnabled[1] reads 1. A missing setting or
			// slot also skips it.
			bool hasPodEnabled = settingsOverlay.ContainsKey(SettingEncoding.WallPodMode) && settingsOverlay[SettingEncoding.WallPodMode].ContainsKey(click) && settingsOverlay[SettingEncoding.WallPodMode][click].GetValueAsInt() == 2;
			bool hasOccupancyLightControlled = settingsOverlay.ContainsKey(SettingEncoding.OccupancyDayNightModeControlEnabled) && settingsOverlay[SettingEncoding.OccupancyDayNightModeControlEnabled].ContainsKey(click) && settingsOverlay[SettingEncoding.OccupancyDayNightModeControlEnabled][click].GetValueAsInt() == 1;
			if (!hasPodEnabled || !hasOccupancyLightControlled)
			{
				return;
			}

			// Switch-off logic is checked across all slots, not just click. Any slot equal to 1
			// gives 0; otherwise a dimmable output gives 1 and any other output gives -1. The
			// result becomes the output zone's behavior value.
			int switchSettingValue = settingsOverlay.ContainsKey(SettingEncoding.WallpodSwitchOffLogic) && settingsOverlay[SettingEncoding.WallpodSwitchOffLogic].Values.Any(rsv => rsv.GetValueAsInt() == 1) ? 0 : device.IsDimmable ? 1 : -1;
			// Matches a behavior of any type whose controller zones already hold this controller
			// pole, so several outputs driven by one button gather under one behavior.
			ControllerAndOutputBehavior behavior = behaviors.FirstOrDefault(b => b.ControllerZones.Exists(z => z.DevicePoles.ContainsKey(controlId) && z.DevicePoles[controlId].Contains(controlIndex)));
			if(behavior == null)
			{
				behavior = new ControllerAndOutputBehavior(BehaviorType.SwitchControl);
				behavior.ControllerZones.Add(new Zone(new Dictionary<string, List<int>>{{controlId, new List<int>{controlIndex}}}));
				behaviors.Add(behavior);
			}

			// Output zones are split by the switch value, so outputs with different off logic land
			// in separate zones of the same behavior.
			Zone outputZone = behavior.OutputZones.FirstOrDefault(z => z.BehaviorValues.Contains(switchSettingValue));
			if(outputZone == null)
			{
				outputZone = new Zone(new Dictionary<string, List<int>>(), new List<int>{switchSettingValue});
				behavior.OutputZones.Add(outputZone);
			}

			// Pole lists here are kept free of repeats and sorted ascending.
			if(outputZone.DevicePoles.ContainsKey(outputId))
			{
				if(!outputZone.DevicePoles[outputId].Contains(outputIndex))
				{
					outputZone.DevicePoles[outputId].Add(outputIndex);
				}
				outputZone.DevicePoles[outputId].Sort();
			}
			else
			{
				outputZone.DevicePoles.Add(outputId, new List<int>{outputIndex});
			}
		}

		private static void ReconstructScenePressedEffect(this List<ControllerAndOutputBehavior> behaviors, string controlId, string outputDeviceId, int controlIndex, int outputIndex)
		{
			// Fixed levels by control index: 0 gives 100, 1 gives 66, 2 gives 33, 3 gives 0. The
			// second value is always 0. A link from any other index has no level and gives no
			// behaviour, so the other links are still reconstructed.
			Dictionary<int, List<int>> behaviorValues = new Dictionary<int, List<int>>
			{
				[0] = new List<int>{100, 0},
				[1] = new List<int>{66, 0},
				[2] = new List<int>{33, 0},
				[3] = new List<int>{0, 0}
			};
			if(!behaviorValues.ContainsKey(controlIndex))
			{
				return;
			}

			// Matches any existing preset scene using the same control index on any controller.
			// The match then gains this controller pole and this output pole.
			List<ControllerAndOutputBehavior> existingBehaviors = behaviors.Where(b => b.Type == BehaviorType.PresetScene).Where(b => b.ControllerZones[0].DevicePoles.Any(dp => dp.Value.Contains(controlIndex))).ToList();
			if(existingBehaviors.Any())
			{
				// Only the first matching scene is extended. Its first output zone keeps its
				// existing behavior values, and poles are appended without sorting.
				existingBehaviors[0].ControllerZones[0].DevicePoles.AddDevicePole(controlId, controlIndex);
				existingBehaviors[0].OutputZones[0].DevicePoles.AddDevicePole(outputDeviceId, outputIndex);
			}
			else
			{
				ControllerAndOutputBehavior behavior = new ControllerAndOutputBehavior(BehaviorType.PresetScene);
				behavior.ControllerZones.Add(new Zone(new Dictionary<string, List<int>>{{controlId, new List<int>{controlIndex}}}));
				behavior.OutputZones.Add(new Zone(new Dictionary<string, List<int>>{{outputDeviceId, new List<int>{outputIndex}}}, behaviorValues[controlIndex]));

				behaviors.Add(behavior);
			}
		}

		/// <summary>
		/// Groups one output device's deferred V2 links by the preset number in their single config
		/// value. It builds one PresetScene per number that matches a token on the device and then
		/// hands them to AddSceneBehaviors. Links whose number matches no token are skipped.
		/// </summary>
		private static void ReconstructScenePressedV2Effect(this List<ControllerAndOutputBehavior> behaviors, Device outputDevice, List<(DeviceTriggerEffectAssociation, string)> associationsWithSelectorIds)
		{
			Dictionary<int, ControllerAndOutputBehavior> behaviorByToken = new Dictionary<int, ControllerAndOutputBehavior>();
			foreach ((DeviceTriggerEffectAssociation association, string controlId) in associationsWithSelectorIds)
			{
				int controlIndex = association.TriggerControlIndex;
				int outputIndex = association.OutputPoleIndex;
				
				Effect effect = association.Effects.GetValues().First();
				int tokenIndex = effect.GetConfig().First().GetValueInt32();
				var token = outputDevice.PresetSceneTokens.FirstOrDefault(pst => pst.PresetNumber == tokenIndex);
				if (token != null)
				{
					if(!behaviorByToken.ContainsKey(tokenIndex))
					{
						ControllerAndOutputBehavior behavior = new ControllerAndOutputBehavior(BehaviorType.PresetScene);
						behavior.ControllerZones.Add(new Zone(new Dictionary<string, List<int>>{{controlId, new List<int>{controlIndex}}}));
						behaviorByToken[tokenIndex] = behavior;
					}

					var behaviorAndOutputZone = behaviorByToken[tokenIndex];
					// For the link that created the behavior this adds nothing; for every later
					// link on the same token it adds that link's controller pole.
					AddDevicePole(behaviorAndOutputZone.ControllerZones[0].DevicePoles, controlId, controlIndex);

					// Pole1Setpoint is used for every output pole. A non-dimmable output maps
					// setpoint 0 to -2 and any other setpoint to -1. Example: non-dimmable,
					// setpoint 0, wall-pod save disabled gives [-2, 1]; dimmable, setpoint 75,
					// saving allowed gives [75, 0].
					int tokenSetpointToUse = token.Pole1Setpoint;
					if (!outputDevice.IsDimmable)
					{
						tokenSetpointToUse = tokenSetpointToUse == 0 ? -2 : -1;
					}
						
					int wallPodDisabledSetting = token.IsWallPodSaveDisabled ? 1 : 0;
					// Output poles with identical value pairs share one zone, and different pairs
					// make separate zones within the token's behavior.
					behaviorAndOutputZone.OutputZones.AddOutputZone(new List<int>{tokenSetpointToUse, wallPodDisabledSetting}, outputDevice.CloudId, outputIndex);
				}
			}

			behaviors.AddSceneBehaviors(behaviorByToken.Values.ToList());
		}

		/// <summary>
		/// Finds the zone whose behavior values match element by element and in order, or creates
		/// one holding just this pole.
		/// </summary>
		private static void AddOutputZone(this List<Zone> behaviorOutputZones, List<int> behaviorsValuesToMatch, string deviceId, int poleIndex)
		{
			var outputZone = behaviorOutputZones.FirstOrDefault(oz => oz.BehaviorValues.SequenceEqual(behaviorsValuesToMatch));
			if (outputZone == null)
			{
				behaviorOutputZones.Add(new Zone(new Dictionary<string, List<int>>{{deviceId, new List<int>{poleIndex}}}, behaviorsValuesToMatch));
			}
			else
			{
				AddDevicePole(outputZone.DevicePoles, deviceId, poleIndex);
			}
		}

		/// <summary>
		/// Adds the pole at most once per device; unlike the wall-pod path it does not sort the
		/// list.
		/// </summary>
		private static void AddDevicePole(this Dictionary<string, List<int>> devicePoles, string deviceId, int pole)
		{
			if (devicePoles.Keys.Contains(deviceId))
			{
				if (!devicePoles[deviceId].Contains(pole))
				{
					devicePoles[deviceId].Add(pole);
				}
			}
			else
			{
				devicePoles[deviceId] = new List<int> { pole };
			}
		}
		
		
		/// <summary>
		/// The scene snapshot is taken before the loop, so scenes added here are never matched
		/// against one another.
		/// </summary>
		private static void AddSceneBehaviors(this List<ControllerAndOutputBehavior> behaviors, List<ControllerAndOutputBehavior> behaviorsToAdd)
		{
			List<ControllerAndOutputBehavior> sceneBehaviors = behaviors.Where(b => b.Type == BehaviorType.PresetScene).ToList();
			foreach (var behaviorToAdd in behaviorsToAdd)
			{
				// The match uses Zone equality on the first controller zone only.
				var existingBehavior = sceneBehaviors.FirstOrDefault(b => b.ControllerZones[0].Equals(behaviorToAdd.ControllerZones[0]));
				if (existingBehavior == null)
				{
					bool addNewBehavior = false;
					// With no equal scene, the new scene is skipped if any of its controller poles
					// already belongs to an existing scene. addNewBehavior is set on the first
					// overlap, and the scene is added only while it stays false. Example: an
					// existing scene holds switch A pole 2; a new scene on A poles 2 and 3 is not
					// added, while one on A pole 4 is.
					foreach (var controllerId in behaviorToAdd.ControllerZones[0].DevicePoles.Keys)
					{
						List<int> poles = sceneBehaviors.Where(b => b.ControllerZones[0].DevicePoles.Keys.Contains(controllerId))
							.Select(b => b.ControllerZones[0].DevicePoles[controllerId]).SelectMany(p => p).ToList();
						
						if (poles.Any() && behaviorToAdd.ControllerZones[0].DevicePoles[controllerId].Intersect(poles).Any())
						{
							addNewBehavior = true;
							break;
						}
					}

					if (!addNewBehavior)
					{
						behaviors.Add(behaviorToAdd);
					}
				}
				else
				{
					// Only the first output zone's first device is carried over, and each of its
					// poles goes into a zone with that zone's values.
					string outputDeviceId = behaviorToAdd.OutputZones[0].DevicePoles.Keys.FirstOrDefault();
					if (outputDeviceId != null)
					{
						foreach (int pole in behaviorToAdd.OutputZones[0].DevicePoles[outputDeviceId])
						{
							existingBehavior.OutputZones.AddOutputZone(behaviorToAdd.OutputZones[0].BehaviorValues, outputDeviceId, pole);
						}
					}
				}
			}
		}
		
		/*
		 * We can combine outputs when a switch or sensor is trying to drive different output poles on the same fixture.
		 * Eg if the switch was up or down, then we can toggle just pole 1, or toggle just pole 2, or toggle all poles.  So
		 * there would be 3 behaviors in the list, each having the same device/switch pole FROM data, but different TO
		 * data, and we want to combine the TO poles information. THis is simply a matter of adding the unique poles found
		 * in the behaviors at the targetIndex to the poles for each output behavior at sourceIndexes in the behaviors list.
		 * 
		 * Because we don't want to combine behaviors which should be different, for example, toggle fixture and
		 * toggle and track fixture could both have the same source/FROM key, and the fixture being driven is the same
		 * so the poles to drive will match exactly.  The only differentiator is the behavior setting value.  OTOH,
		 * breaking those behaviors apart is easily done, just a matter of removing the cloud ids out of the cool list
		 * in the output zone for the behavior with setting vaue 1.
		 */
		private static void CombineWhenPossible(this List<ControllerAndOutputBehavior> behaviors)
		{
			// Each behavior in turn becomes the target for every other same-type behavior with
			// identical output zones. A source's output zones are cleared once it has been merged,
			// so when the loop reaches it, it matches nothing. Example: if behaviors 0 and 2 share
			// a type and outputs, at i=0 behavior 2's controllers join 0 and 2 is emptied, then it
			// is removed at the end.
			for(int i = 0; i < behaviors.Count; i++)
			{
				ControllerAndOutputBehavior behavior = behaviors[i];
				List<int> sourceIndexes = behaviors.Select((value, index) => (value, index)).Where(indexed => indexed.index != i && indexed.value.Type == behavior.Type && IsIdenticalTo(behavior.OutputZones, indexed.value.OutputZones)).Select(b => b.index).ToList();
				CombineUsingIndexes(behaviors, sourceIndexes, i);
			}

			// Removes every behavior left with no output zones, which covers each merged source.
			behaviors.RemoveAll(b => b.OutputZones.Count == 0);
		}
		
		/// <summary>
		/// True only for two non-empty lists of equal length holding the same zones under Zone
		/// equality. Intersect yields distinct items, so repeats fail: [A, A] against [A, B]
		/// intersects to 1 item, not 2.
		/// </summary>
		private static bool IsIdenticalTo(this List<Zone> zones, List<Zone> others)
		{
			if(zones.Count == 0)
			{
				return false;
			}

			if(zones.Count != others.Count)
			{
				return false;
			}

			if(zones.Intersect(others).Count() != zones.Count)
			{
				return false;
			}

			if(others.Intersect(zones).Count() != zones.Count)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies each source's controller zones into the target, merging into a target controller
		/// zone whose behavior values match in order or else adding a new one. Indexes out of range
		/// are ignored.
		/// </summary>
		private static void CombineUsingIndexes(this List<ControllerAndOutputBehavior> behaviors, List<int> sourceIndexes, int targetIndex)
		{
			if(sourceIndexes.Count == 0)
			{
				return;
			}

			if(targetIndex < 0 || targetIndex >= behaviors.Count)
			{
				return;
			}

			ControllerAndOutputBehavior target = behaviors[targetIndex];
			foreach(int sourceIndex in sourceIndexes)
			{
				if(sourceIndex < 0 || sourceIndex >= behaviors.Count)
				{
					continue;
				}

				ControllerAndOutputBehavior source = behaviors[sourceIndex];
				foreach(Zone controllerZone in source.ControllerZones)
				{
					List<int> settingValues = controllerZone.BehaviorValues;
					Zone targetOutputZone = target.ControllerZones.FirstOrDefault(cz => cz.BehaviorValues.SequenceEqual(settingValues));
					if(targetOutputZone == null)
					{
						targetOutputZone = new Zone(new List<string>(), settingValues);
						target.ControllerZones.Add(targetOutputZone);
					}
					foreach(KeyValuePair<string, List<int>> kvp in controllerZone.DevicePoles)
					{
						string cloudId = kvp.Key;
						List<int> poles = kvp.Value;
						// An existing pole list gains only missing poles and is re-sorted, while a
						// device new to the zone takes the source's pole list as it is.
						if(targetOutputZone.DevicePoles.ContainsKey(cloudId))
						{
							foreach(int p in poles)
							{
								if(!targetOutputZone.DevicePoles[cloudId].Contains(p))
								{
									targetOutputZone.DevicePoles[cloudId].Add(p);
								}
							}
							targetOutputZone.DevicePoles[cloudId].Sort();
						}
						else
						{
							targetOutputZone.DevicePoles.Add(cloudId, poles);
						}
					}
				}
				// Clearing marks the source for removal by CombineWhenPossible and stops it from
				// matching any later target.
				source.OutputZones.Clear();
			}
		}
		
		#endregion
	}
}
