using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.TriggerEffect;

namespace ZalviRen.Redbox.Application.Behaviors.TriggerEffect
{
	/// <summary>
	/// Builds per-device trigger/effect overlays: baseline associations kept from each device, then
	/// associations derived from behaviors.
	/// </summary>
	public static class TriggerEffectTransform
	{
		public static Dictionary<string, TriggerEffectsOverlay> GenerateTriggerEffectOverlays(
			this List<Behavior> behaviors,
			Dictionary<string, Device> devices,
			NetworkAddress reservedAddressStart)
		{
			// Keeps output devices whose effects firmware is supported, plus switches whose
			// triggers firmware is supported; && binds tighter than ||, so each side is tested on
			// its own.
			var devicesWithLiteralOutput = (from dev in devices
			                                select new { key = dev.Key, dev.Value }).Where(d => d.Value.HasLiteralOutput && !d.Value.HasUnsupportedEffectsVersion || d.Value.IsSwitch && !d.Value.HasUnsupportedTriggersVersion).ToDictionary(d => d.key, d => d.Value);
			// Baselines are built first so the behavior passes below can index every eligible
			// output device's overlay by key.
			var triggerEffectsOverlaysAndBaselines = devicesWithLiteralOutput.GetBaselines(reservedAddressStart);
			behaviors.AugmentOverlays(triggerEffectsOverlaysAndBaselines, devicesWithLiteralOutput);
			return triggerEffectsOverlaysAndBaselines;
		}

		/// <summary>
		/// Generates trigger effect/associations that indicate the trigger(from one device to another )
		/// is active while trigger effect/associations that indicate it's source device is inactive
		/// The resulting <see cref="TriggerEffectsOverlay"/> has to be converted to a <see cref="TriggerEffectsPayload"/> to get the actual bytes to be sent to device(s).
		/// </summary>
		public static Dictionary<string, TriggerEffectsOverlay> GetBaselines(
			this Dictionary<string, Device> devices,
			NetworkAddress reservedAddressStart)
		{
			var triggerEffectOverlays = new Dictionary<string, TriggerEffectsOverlay>();
			foreach (var kvp in devices)
			{
				var dev2 = kvp.Value;
				if (!dev2.HasLiteralOutput)
				{
					continue;
				}
				// Non-device associations are always carried over unchanged into the baseline.
				var targetTrigger = dev2;
				var associations = targetTrigger.TriggerEffectAssociationCollection.Where(ta => ta.Type != TriggerType.Device).ToList();
				var reservedDeviceIdStart = reservedAddressStart.ToDeviceId();
				// Device-type associations are kept only when their source id is at or above the
				// reserved start; other device associations are dropped and get rebuilt from
				// behaviors.
				var reservedDevicesAssociations = targetTrigger.TriggerEffectAssociationCollection.Where(ta => ta.Type == TriggerType.Device).ToList().Select(ta => ta as DeviceTriggerEffectAssociation).ToList().Where(da => 0 <= da.Source.CompareTo(reservedDeviceIdStart)).ToList();
				associations.AddRange(reservedDevicesAssociations);
				var overlay = new TriggerEffectsOverlay();
				foreach (var association in associations)
				{
					overlay.AddOrReplaceAssociation(association);
				}
				// Throws on a duplicate key, so the device dictionary keys must be unique, which a
				// Dictionary guarantees.
				triggerEffectOverlays.Add(kvp.Key, overlay);
			}
			return triggerEffectOverlays;
		}

		/// <summary>
		/// Augment trigger effect overlays with additional behavior triggers (trigger the device some behavior will apply to) by looking into behavior
		/// </summary>
		/// <param name="behaviors">List of behaviors</param>
		/// <param name="triggerEffectsOverlays">Triggers overlays</param>
		/// <param name="devices">list devices</param>
		private static void AugmentOverlays(
			this List<Behavior> behaviors,
			Dictionary<string, TriggerEffectsOverlay> triggerEffectsOverlays,
			Dictionary<string, Device> devices)
		{
			// Tokens are fetched once and shared across all preset scene behaviors; the phase 2
			// pass removes used tokens from this same map.
			var deviceTriggerEffectTokens = PresetSceneTransform.GetPresetSceneTokens(behaviors);
			//process only devices with literal output
			var allAreWcm2 = devices.Values.Where(dev => dev.HasLiteralOutput).All(dev => dev.SupportsScenePhase2);
			//phase1 scene selector will always map to phase 2 finite effect end trigger when dealing with unknown firmware versions
			if (!allAreWcm2)
			{
				// Phase 1 selectors are added only when at least one output device lacks phase 2
				// scene support; in that case phase 2 preset scene behaviors are skipped entirely.
				AugmentOverlayWithPhase1PresetSceneSelectors(triggerEffectsOverlays, devices);
			}
			foreach (var behavior in behaviors)
			{
				var behaviorType = behavior.Type;
				//Only controller+output behaviors are supported so far.
				if (behavior is ControllerAndOutputBehavior betBase)
				{
					if (behaviorType == BehaviorType.SwitchControl)
					{
						betBase.AugmentOverlaysWithSwitchControlEffects(devices, triggerEffectsOverlays);
					}
					else if (behaviorType == BehaviorType.PresetScene && allAreWcm2)
					{
						//Wcm2 devices that can do phase 2 preset scene got phase 1 scene selector that maps to phase 2 preset scene effects
						betBase.AugmentOverlaysWithPhase2PresetSceneEffects(devices, triggerEffectsOverlays, deviceTriggerEffectTokens);
					}
					else if (behaviorType == BehaviorType.ProfileScene)
					{
						// Any profile scene behavior aborts the whole overlay generation, not just
						// that behavior.
						throw new NotImplementedException("Profiles are not implemented yet");
					}
				}
			}
		}

		/// <summary>
		/// Augments trigger effect overlays with switch control effects.
		/// </summary>
		/// <param name="behavior">the <see cref="ControllerAndOutputBehavior"/> being processed.</param>
		/// <param name="devices">A mapping of device IDs to their corresponding <see cref="Device"/> objects.</param>
		/// <param name="triggerEffectsOverlays">A mapping of device IDs to their corresponding <see cref="TriggerEffectsOverlay"/> objects.</param>
		private static void AugmentOverlaysWithSwitchControlEffects(
			this ControllerAndOutputBehavior behavior,
			Dictionary<string, Device> devices,
			Dictionary<string, TriggerEffectsOverlay> triggerEffectsOverlays)
		{
			//only single controller zone is supported for switch control anyway
			if (behavior.ControllerZones.Count != 1 || behavior.ControllerZones[0].DevicePoles.Count <= 0)
			{
				// Behaviors with no controller zone, several zones, or an empty zone are ignored
				// silently.
				return;
			}
			foreach (var pole in behavior.ControllerZones[0].DevicePoles)
			{
				var devId = pole.Key;
				var poleNumbers = pole.Value;
				//only process devices where at least one pole is included in the behavior
				if (!devices.ContainsKey(devId))
				{
					// Controller devices not in the filtered map, for example due to unsupported
					// firmware, contribute no associations.
					continue;
				}
				var deviceId = devices[devId].NetworkAddress.ToDeviceId();
				foreach (int poleNumber in poleNumbers)
				{
					foreach (var outputZone in behavior.OutputZones)
					{
						foreach (var association in outputZone.DevicePoles)
						{
							var trgDeviceId = association.Key;
							var trgPoleNumbers = association.Value;
							if (!triggerEffectsOverlays.ContainsKey(trgDeviceId))
							{
								continue;
							}
							foreach (int trgPoleNumber in trgPoleNumbers)
							{
								var trgEffect = Effect.FromValues(EffectType.SwitchControlEnableDisable2);
								var trgPayload = EffectsPayload.FromValues(new List<Effect> { trgEffect });
								// One association per controller pole and output pole pair; e.g. 2
								// controller poles times 3 output poles gives 6 associations on
								// that output device.
								var trgAssociation = DeviceTriggerEffectAssociation.FromValues(deviceId, poleNumber, trgPoleNumber, trgPayload);
								//finally, add it to overlays
								triggerEffectsOverlays[trgDeviceId].AddOrReplaceAssociation(trgAssociation);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Augments trigger effect overlays with preset scene effects.
		/// </summary>
		public static void AugmentOverlaysWithPhase2PresetSceneEffects(
			this ControllerAndOutputBehavior behavior,
			Dictionary<string, Device> devices,
			Dictionary<string, TriggerEffectsOverlay> triggerEffectsOverlays,
			Dictionary<string, List<PresetSceneToken>> deviceTokens)
		{
			//only single controller zone is supported for switch control anyway
			if (behavior.ControllerZones.Count != 1 || behavior.ControllerZones[0].DevicePoles.Count <= 0)
			{
				return;
			}
			var controllerZone = behavior.ControllerZones[0];
			// Lazy query; it is re-evaluated on each use below, which is fine because devices is
			// not changed.
			var includedDevPoles = controllerZone.DevicePoles.Where(devPole => devices.ContainsKey(devPole.Key));
			//Only devices with poles included in behavior is eligible
			//if none of these devices is eligible, skipp the behavior
			if (!includedDevPoles.Any())
			{
				return;
			}
			foreach (var outputZone in behavior.OutputZones)
			{
				foreach (var pole in outputZone.DevicePoles)
				{
					string trgDeviceCloudId = pole.Key;
					List<int> trgPoleNumbers = pole.Value;
					//if we don't have any tokens for this, just skip this output zone
					//it will only have the end trigger
					if (!deviceTokens.ContainsKey(trgDeviceCloudId))
					{
						continue;
					}
					var trgTokens = deviceTokens[trgDeviceCloudId];
					var setpoints = outputZone.BehaviorValues;
					// BehaviorValues must hold at least two entries: index 0 is the setpoint,
					// index 1 the wall pod save disabled flag.
					int setpoint = setpoints[0];
					switch (setpoint)
					{
						//zone is OFF of ON scene selector
						case -2:
							setpoint = 0;
							break;

						//zone is FULL ON
						case -1:
							setpoint = 100;
							break;

						default:
							break;
					}

					//Find the token that has the right setpoint and matches the wallpod button disabled state
					var foundPresetSceneToken = trgTokens.FirstOrDefault(tkn =>
					{
						var isSetpointEqual = tkn.Pole1Setpoint == setpoint;
						var isWallPodSaveDisabledEqual = tkn.IsWallPodSaveDisabled == (setpoints[1] == 1);//0-not disabled/1-disabled
						return isSetpointEqual && isWallPodSaveDisabledEqual;
					});
					//Check if some token was found
					if (foundPresetSceneToken != null)
					{
						foreach (var trgPoleNumber in trgPoleNumbers)
						{
							foreach (var devPole in includedDevPoles)
							{
								var srcDeviceCloudId = devPole.Key;
								var srcPoleNumbers = devPole.Value;
								var deviceId = devices[srcDeviceCloudId].NetworkAddress.ToDeviceId();
								foreach (int srcPoleNumber in srcPoleNumbers)
								{
									var trgEffect = Effect.FromValues(EffectType.PresetSceneDeviceControlled, new List<EffectConfigValue>
									{
										new EffectConfigValue(EffectConfiguration.ParameterMapRecallValue, foundPresetSceneToken.PresetNumber),
									});
									var trgPayload = EffectsPayload.FromValues(new List<Effect> { trgEffect });
									var trgAssociation = DeviceTriggerEffectAssociation.FromValues(deviceId, srcPoleNumber, trgPoleNumber, trgPayload);
									//finally, add it to overlays
									triggerEffectsOverlays[trgDeviceCloudId].AddOrReplaceAssociation(trgAssociation);
								}
							}
						}
						//Remove the token that was used
						//This will enable currently application to not add more then one effect per zone
						//i.e. BACNet paint custom LED colors.
						//If we allow multiple per zone... there will be a lot more finite effect and wep.
						//Solution is to make multiple zones per behavior.
						deviceTokens[trgDeviceCloudId].Remove(foundPresetSceneToken);
					}
				}
			}
		}

		/// <summary>
		/// Augments the trigger effects overlays with phase 1 preset scene selectors.
		/// </summary>
		private static void AugmentOverlayWithPhase1PresetSceneSelectors(
			this Dictionary<string, TriggerEffectsOverlay> triggerEffectsOverlays,
			Dictionary<string, Device> devices)
		{
			// Lazy query; filtered again by both Any and the foreach.
			var allPresetSelectors = devices.Where(d => d.Value.IsSceneSelector).Select(d => d.Value);
			//only add selectors if we have some
			if (!allPresetSelectors.Any())
			{
				return;
			}

			//go through all however many preset scene selectors we have
			//and all the triggers in the list of devices that have their overlays calculated
			var allTargetDevices = (from d in devices.Values
			                        where !d.HasUnsupportedEffectsVersion && d.HasLiteralOutput
			                        select d.CloudId).ToList();
			foreach (var devPreset in allPresetSelectors)
			{
				var allSceneButtonIndices = devPreset.SceneButtonIndices;
				//we know the preset scene only has one trigger - index 0 - so we'll use it
				//in each loop iteration
				var deviceId = devPreset.NetworkAddress.ToDeviceId();
				foreach (int sceneButtonIndex in allSceneButtonIndices)
				{
					foreach (var trgDeviceCloudId in allTargetDevices)
					{
						var trgEffect =
							Effect.FromValues(EffectType.PresetSceneActive); //preset scene trigger does not have any parameters
						var trgPayload = EffectsPayload.FromValues(new List<Effect> { trgEffect });
						// Every scene button index of every selector is paired with target trigger
						// 0 on every eligible output device.
						var trgAssociation = DeviceTriggerEffectAssociation.FromValues(deviceId, sceneButtonIndex, 0, trgPayload);
						//finally, add it to overlays
						triggerEffectsOverlays[trgDeviceCloudId].AddOrReplaceAssociation(trgAssociation);
					}
				}
			}
		}
	}
}
