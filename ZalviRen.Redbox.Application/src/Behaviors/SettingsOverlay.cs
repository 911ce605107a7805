/*
 * Holds the setting values to apply to a device, keyed by setting encoding and then by pole
 * number. Enable* and SetIndividualPhotosensorControl write raw values into this map through
 * SetPoleValue. GetChangedValuesFor compares the map against a device payload, returns the values
 * that differ, and keeps the merged payload. The query methods read the same map back: whether
 * tracking or broadcasting is on, which channel each pole uses, which poles are individually
 * controlled, and per-pole lists of behavior integers. Many readers index this[...] directly, so a
 * missing encoding or pole throws KeyNotFoundException.
 */
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors
{
	/// <summary>
	/// Outer key is the setting encoding, inner key is the pole number, and the value is that
	/// pole's raw setting.
	/// </summary>
	public class SettingsOverlay : Dictionary<SettingEncoding, Dictionary<int, RawSettingValue>>
	{
		/// <summary>
		/// The master payload as requested by this overlay, set by the last GetChangedValuesFor call
		/// on a master-namespace payload.
		/// </summary>
		public SettingsPayload MasterSettingsPayload { get; private set; }

		/// <summary>
		/// The default payload as requested by this overlay, set by the last GetChangedValuesFor call
		/// on a standard (default) settings payload.
		/// </summary>
		public SettingsPayload DefaultSettingsPayload { get; private set; }

		/// <summary>
		/// Returns the overlay values that differ from the payload's values of the same encoding and
		/// pole; encodings or poles the payload does not hold are left out. The payload with the
		/// overlay applied is kept as MasterSettingsPayload or DefaultSettingsPayload by its namespace.
		/// </summary>
		public IEnumerable<SettingValue> GetChangedValuesFor(SettingsPayload payload)
		{
			var changedValues = new List<SettingValue>();
			var values = payload.GetValues();
			for (int i = 0; i < values.Count; i++)
			{
				var value = values[i];
				// A value is replaced only when the overlay holds both its encoding and its pole
				// and the raw values differ. For example, overlay X/pole 0 = 5 against payload X/0
				// = 3 and Y/0 = 1 returns one value (X, 0, 5). The merged payload then holds X = 5
				// and Y = 1.
				if (TryGetValue(value.Encoding, out var poles)
					&& poles.TryGetValue(value.PoleNumber, out var overlayValue)
					&& !overlayValue.Equals(value.RawSettingValue))
				{
					// The same new entry goes into the list used to build the merged payload and
					// into the returned changes.
					values[i] = new SimpleSettingValue(value.Encoding, value.PoleNumber, overlayValue);
					changedValues.Add(values[i]);
				}
			}

			var requested = SettingsPayload.FromValues(payload.Namespace, payload.SettingFormatKey, values);
			// Any namespace other than MasterSettings is stored as the default payload.
			if (payload.Namespace == DataFieldNamespace.MasterSettings)
			{
				MasterSettingsPayload = requested;
			}
			else
			{
				DefaultSettingsPayload = requested;
			}

			return changedValues;
		}

		public void SetPoleValue(SettingEncoding encoding, int poleNumber, RawSettingValue settingValue)
		{
			// Creates the pole map the first time an encoding is used, then adds or replaces the
			// pole's entry, so each pole keeps one value per encoding.
			if (!ContainsKey(encoding))
			{
				Add(encoding, new Dictionary<int, RawSettingValue>());
			}

			if (this[encoding].ContainsKey(poleNumber))
			{
				this[encoding][poleNumber] = settingValue.Clone();
			}
			else
			{
				this[encoding].Add(poleNumber, settingValue.Clone());
			}
		}

		/// <summary>
		/// Each pole gets a ChannelPoolSize-bit map, and each call sets one more bit. Calling with
		/// channels 3 and 7 for pole 1 leaves bits 3 and 7 set. A channel index outside the array's
		/// length throws.
		/// </summary>
		public void AddAirLocalTrackingChannel(int poleNumber, int channelIndex)
		{
			if (!ContainsKey(SettingEncoding.AirLocalTrackingChannelMap))
			{
				this[SettingEncoding.AirLocalTrackingChannelMap] = new Dictionary<int, RawSettingValue>();
			}

			if (!this[SettingEncoding.AirLocalTrackingChannelMap].ContainsKey(poleNumber))
			{
				this[SettingEncoding.AirLocalTrackingChannelMap][poleNumber]
					= new RawSettingValue(new BitArray(ChannelAllocation.ChannelPoolSize, false));
			}

			var bitArray = this[SettingEncoding.AirLocalTrackingChannelMap][poleNumber].BitArrayValue;
			bitArray[channelIndex] = true;
			// The changed bit array is stored back under the pole after the bit is set.
			this[SettingEncoding.AirLocalTrackingChannelMap][poleNumber] = bitArray;
		}

		/// <summary>
		/// Local tracking is set to 2 and air-local tracking to 1. These are the values that
		/// IsTrackingLegacyLocal and IsTrackingAirLocal test for.
		/// </summary>
		public void EnableTrackingWithChannel(ControlSignalType signalType,
			int poleNumber, int channelIndex)
		{
			var localEncoding = SignalTypeToLocalTrackingEncoding(signalType);
			var globalEncoding = SignalTypeToGlobalTrackingEncoding(signalType);

			SetPoleValue(localEncoding, poleNumber, 2);
			SetPoleValue(globalEncoding, poleNumber, 1);
			AddAirLocalTrackingChannel(poleNumber, channelIndex);
		}

		public void EnableBroadcastingOnChannel(ControlSignalType signalType,
			int poleNumber, int channelIndex)
		{
			// The signal type is mapped to all three encodings before any write. An unsupported
			// type such as Switch therefore throws ArgumentException and leaves the overlay
			// unchanged.
			var localEncoding = SignalTypeToLocalBroadcastEncoding(signalType);
			var globalEncoding = SignalTypeToGlobalBroadcastEncoding(signalType);
			var channelEncoding = SignalTypeToBroadcastChannelEncoding(signalType);

			SetPoleValue(localEncoding, poleNumber, 2);
			SetPoleValue(globalEncoding, poleNumber, 1);
			// The channel index itself is the stored value. GetBroadcastChannelIndex and
			// GetAirLocalBroadcastChannelPoles read it back.
			SetPoleValue(channelEncoding, poleNumber, channelIndex);
		}

		/// <summary>
		/// Same 2/1 tracking pair as EnableTrackingWithChannel, but no channel bit is recorded.
		/// </summary>
		public void EnableSwitchTracking(int poleNumber)
		{
			var localEncoding = SignalTypeToLocalTrackingEncoding(ControlSignalType.Switch);

			SetPoleValue(localEncoding, poleNumber, 2);
			var globalEncoding = SignalTypeToGlobalTrackingEncoding(ControlSignalType.Switch);

			SetPoleValue(globalEncoding, poleNumber, 1);

		}

		public void SetIndividualPhotosensorControl(bool enabled, int poleNumber)
		{
			var setPoint = 5;
			var toggle = 1;
			// Disabling writes a combined set point whose first component is 8, plus association
			// 0. GetLegacyIndividualPhotosensorControlPoleNumbers drops poles whose decoded first
			// value is 8.
			if (enabled == false)
			{
				setPoint = SetPointCombinationTransform.GetVirtualValue(new[] { 8, 5 });

				toggle = 0;
			}

			SetPoleValue(
				SettingEncoding.FlexOneToTenVolts, poleNumber, setPoint);
			SetPoleValue(
				SettingEncoding.DaylightHarvestAssoc, poleNumber, toggle);
		}

		public List<int> GetIndividualOccupancyControlPoleNumbers()
		{
			var poleNumbers = new List<int>();

			if (ContainsKey(SettingEncoding.DaylightHarvestCtrl))
			{
				var collection = this[SettingEncoding.DaylightHarvestCtrl];
				// Returns every pole whose DaylightHarvestCtrl value is 1. The list is empty when
				// the encoding is absent.
				var enabled = collection.Where((s) => s.Value.GetValueAsInt() == 1).Select((s) => s.Key).ToList();

				if (enabled.Any())
				{
					poleNumbers.AddRange(enabled);
				}
			}
			
			return poleNumbers;
		}

		public List<int> GetIndividualPhotosensorControlPoleNumbers()
		{
			var poleNumbers = new List<int>();

			// Both encodings must be present, and at least one pole must have association 1,
			// before any pole is collected.
			if (ContainsKey(SettingEncoding.FlexOneToTenVolts) && ContainsKey(SettingEncoding.DaylightHarvestAssoc))
			{
				var value = this[SettingEncoding.DaylightHarvestAssoc];
				if (value.Values.Any(v => v.GetValueAsInt() == 1))
				{
					poleNumbers.AddRange(GetIndividualPhotosensorControlPoleNumbers(SettingEncoding.DaylightHarvestAssoc));
				}
			}

			return poleNumbers;

		}

		public List<int> GetLegacyIndividualPhotosensorControlPoleNumbers()
		{
			var poleNumbers = new List<int>();
			// FlexOneToTenVolts takes precedence. SetPoint is read only when FlexOneToTenVolts is
			// absent.
			if (ContainsKey(SettingEncoding.FlexOneToTenVolts))
			{
				poleNumbers.AddRange(GetLegacyIndividualPhotosensorControlPoleNumbers(SettingEncoding.FlexOneToTenVolts));
			}
			else if (ContainsKey(SettingEncoding.SetPoint))
			{
				poleNumbers.AddRange(GetLegacyIndividualPhotosensorControlPoleNumbers(SettingEncoding.SetPoint));
			}
			return poleNumbers;
		}

		private List<int> GetIndividualPhotosensorControlPoleNumbers(SettingEncoding localPhotocellSetting) 
		{
			if (localPhotocellSetting != SettingEncoding.DaylightHarvestAssoc)
			{
				throw new InvalidOperationException($"Unsupported set point encoding {localPhotocellSetting}");
			}

			var poleNumbers = new List<int>();
			// Walks the poles of FlexOneToTenVolts and looks up each one's association. A pole
			// with no DaylightHarvestAssoc entry throws.
			foreach (var settingValue in this[SettingEncoding.FlexOneToTenVolts])
			{
				var (poleNumber, setPointValue) = (settingValue.Key, settingValue.Value);
				if (this[SettingEncoding.DaylightHarvestAssoc][poleNumber] == 1)
				{
					poleNumbers.Add(poleNumber);
				}
			}

			return poleNumbers;
		}

		public List<int> GetLegacyIndividualPhotosensorControlPoleNumbers(SettingEncoding setPointEncoding)
		{
			if (setPointEncoding != SettingEncoding.FlexOneToTenVolts
				&& setPointEncoding != SettingEncoding.SetPoint)
			{
				throw new InvalidOperationException($"Unsupported set point encoding {setPointEncoding}");
			}

			var poleNumbers = new List<int>();
			// Each raw value is decoded with GetActualValues. A pole is kept unless its first
			// decoded value is 8. The chosen encoding must be present, or the lookup throws.
			foreach (var settingValue in this[setPointEncoding])
			{
				var (poleNumber, rawSettingValue) = (settingValue.Key, settingValue.Value);
				var actualValues = SetPointCombinationTransform.GetActualValues(rawSettingValue.GetValueAsInt(), true);
				if (actualValues[0] != 8)
				{
					poleNumbers.Add(poleNumber);
				}
			}

			return poleNumbers;
		}

		public bool IsTracking(ControlSignalType signalType, bool isLegacy = false)
		{
			// In legacy mode only the air-local flag counts. Otherwise both the local value 2 and
			// the air-local value 1 are required. Each check passes if any pole carries the value,
			// not a particular pole.
			if (isLegacy)
			{
				return IsTrackingAirLocal(signalType);
			}
			else
			{
				return IsTrackingLegacyLocal(signalType) && IsTrackingAirLocal(signalType);
			}
		}

		public bool IsTrackingLegacyLocal(ControlSignalType signalType)
		{
			var encoding = SignalTypeToLocalTrackingEncoding(signalType);

			return ContainsKey(encoding)
				&& this[encoding].Values.Any(v => v.GetValueAsInt() == 2);
		}

		public bool IsTrackingAirLocal(ControlSignalType signalType)
		{
			var encoding = SignalTypeToGlobalTrackingEncoding(signalType);

			return ContainsKey(encoding)
				&& this[encoding].Values.Any(v => v.GetValueAsInt() == 1);
		}

		public List<KeyValuePair<int, int>> GetAirLocalTrackingChannelsPoles(bool isLegacy = false)
		{
			var isTrackingAirLocal = false;
			var channelsPoles = new List<KeyValuePair<int, int>>(); // <controlChannelIndex, poleNumber> for each

			// Occupancy is checked first, and daylight only if occupancy is not tracking. Legacy
			// mode skips the requirement for the local tracking encoding.
			if ((ContainsKey(SettingEncoding.ADCGroupChannelMapAttemptTracking) || isLegacy)
				&& ContainsKey(SettingEncoding.AirLocalADCGroupChannelMapAttemptTracking))
			{
				isTrackingAirLocal = IsTracking(ControlSignalType.Occupancy, isLegacy);
			}

			if (!isTrackingAirLocal
				&& (ContainsKey(SettingEncoding.ControlSignal1Tracking) || isLegacy)
				&& ContainsKey(SettingEncoding.AirLocalControlSignal1Tracking))
			{
				isTrackingAirLocal = IsTracking(ControlSignalType.Daylight, isLegacy);
			}

			if (isTrackingAirLocal)
			{
				// Each set bit gives a (channel, pole) pair. Pole 2 with bits 0 and 5 yields (0,
				// 2) and (5, 2). AirLocalTrackingChannelMap must exist once tracking is detected.
				foreach (var poleSetting in this[SettingEncoding.AirLocalTrackingChannelMap])
				{
					var (poleNumber, rawSetting) = (poleSetting.Key, poleSetting.Value);
					for (var channelIndex = 0; channelIndex < rawSetting.BitArrayLength; ++channelIndex)
					{
						if (rawSetting.BitArrayValue[channelIndex])
						{
							channelsPoles.Add(new KeyValuePair<int, int>(channelIndex, poleNumber));
						}
					}
				}
			}

			return channelsPoles;
		}

		public bool IsBroadcasting(ControlSignalType signalType, bool isLegacy = false)
		{
			// Same legacy/non-legacy rule as IsTracking, using the broadcast encodings.
			if (isLegacy)
			{
				return IsBroadcastingAirLocal(signalType);
			}
			else
			{
				return IsBroadcastingLegacyLocal(signalType) && IsBroadcastingAirLocal(signalType);
			}
		}

		public bool IsBroadcastingLegacyLocal(ControlSignalType signalType)
		{
			var encoding = SignalTypeToLocalBroadcastEncoding(signalType);

			return ContainsKey(encoding)
				&& this[encoding].Values.Any(v => v.GetValueAsInt() == 2);
		}

		public bool IsBroadcastingAirLocal(ControlSignalType signalType)
		{
			var encoding = SignalTypeToGlobalBroadcastEncoding(signalType);

			return ContainsKey(encoding)
				&& this[encoding].Values.Any(v => v.GetValueAsInt() == 1);
		}

		public List<KeyValuePair<int, int>> GetAirLocalBroadcastChannelPoles(ControlSignalType signalType, bool isLegacy = false)
		{
			var broadcastChannelPoles = new List<KeyValuePair<int, int>>(); // <controlChannelIndex, poleNumber> for each poleNumber

			// For Switch, a true result here leads to an ArgumentException from the channel
			// mapping below. A false result returns an empty list.
			if (IsBroadcasting(signalType, isLegacy))
			{
				var channelEncoding = SignalTypeToBroadcastChannelEncoding(signalType);

				foreach (var poleNumberToChannelIndex in this[channelEncoding])
				{
					var (poleNumber, channelIndexSetting) = (poleNumberToChannelIndex.Key, poleNumberToChannelIndex.Value);

					// Poles under individual photocell or occupancy control are left out of the
					// broadcast list for the matching signal type.
					if (signalType == ControlSignalType.Daylight && IsIndividuallyControlledPhotocell(poleNumber))
						continue;

					if (signalType == ControlSignalType.Occupancy && IsIndividuallyControlledOccupancy(poleNumber))
						continue;

					var channelIndex = channelIndexSetting.GetValueAsInt();
					broadcastChannelPoles.Add(new KeyValuePair<int, int>(channelIndex, poleNumber));
				}
			}

			return broadcastChannelPoles;
		}

		public bool IsIndividuallyControlledPhotocell(int poleNumber)
		{
			// False when the encoding or the pole is absent. Only a value of 1 counts.
			return this.Keys.Contains(SettingEncoding.DaylightHarvestAssoc)
				&& this[SettingEncoding.DaylightHarvestAssoc].TryGetValue(poleNumber, out var assocValue)
				&& assocValue.GetValueAsInt() == 1;
		}

		public bool IsIndividuallyControlledOccupancy(int poleNumber)
		{
			// False when the encoding or the pole is absent. Only a value of 1 counts.
			return this.Keys.Contains(SettingEncoding.DaylightHarvestCtrl)
				&& this[SettingEncoding.DaylightHarvestCtrl].TryGetValue(poleNumber, out var ctrlValue)
				&& ctrlValue.GetValueAsInt() == 1;
		}

		/// <summary>
		/// Only Occupancy and Daylight have a broadcast channel encoding.
		/// </summary>
		public static SettingEncoding SignalTypeToBroadcastChannelEncoding(ControlSignalType signalType)
		{
			return signalType switch
			{
				ControlSignalType.Occupancy => SettingEncoding.BroadcastChannelSwitch,
				ControlSignalType.Daylight => SettingEncoding.BroadcastChannelDaylight,
				_ => throw new ArgumentException($"Unsupported ControlSignalType {signalType}"),
			};
		}

		public static SettingEncoding SignalTypeToLocalBroadcastEncoding(ControlSignalType signalType)
		{
			return signalType switch
			{
				ControlSignalType.Occupancy => SettingEncoding.ADCGroupChannelMapAttemptBroadcastAssigned,
				ControlSignalType.Daylight => SettingEncoding.ControlSignal2Broadcasting,
				ControlSignalType.Switch => SettingEncoding.ControlSignal1Broadcasting,
				_ => throw new ArgumentException($"Unsupported ControlSignalType {signalType}"),
			};
		}

		public static SettingEncoding SignalTypeToGlobalBroadcastEncoding(ControlSignalType signalType)
		{
			return signalType switch
			{
				ControlSignalType.Occupancy => SettingEncoding.AirLocalOCGroupChannelMap,
				ControlSignalType.Daylight => SettingEncoding.AirLocalControlSignal2Broadcasting,
				ControlSignalType.Switch => SettingEncoding.AirLocalControlSignal1Broadcasting,
				_ => throw new ArgumentException($"Unsupported ControlSignalType {signalType}"),
			};
		}

		/// <summary>
		/// The local tracking encoding pairs with the global one below. EnableTrackingWithChannel
		/// writes 2 to the first and 1 to the second.
		/// </summary>
		public static SettingEncoding SignalTypeToLocalTrackingEncoding(ControlSignalType signalType)
		{
			return signalType switch
			{
				ControlSignalType.Switch => SettingEncoding.ControlSignalOccupancyTracking,
				ControlSignalType.Occupancy => SettingEncoding.ADCGroupChannelMapAttemptTracking,
				ControlSignalType.Daylight => SettingEncoding.ControlSignal1Tracking,
				_ => throw new ArgumentException($"Unsupported ControlSignalType {signalType}"),
			};
		}

		public static SettingEncoding SignalTypeToGlobalTrackingEncoding(ControlSignalType signalType)
		{
			return signalType switch
			{
				ControlSignalType.Switch => SettingEncoding.AirLocalControlSignalOccupancyTracking,
				ControlSignalType.Occupancy => SettingEncoding.AirLocalADCGroupChannelMapAttemptTracking,
				ControlSignalType.Daylight => SettingEncoding.AirLocalControlSignal1Tracking,
				_ => throw new ArgumentException($"Unsupported ControlSignalType {signalType}"),
			};
		}

		public int GetBroadcastChannelIndex(ControlSignalType signalType, int poleNumber)
		{
			// Throws if the channel encoding or the pole has no entry.
			return this[SignalTypeToBroadcastChannelEncoding(signalType)][poleNumber].GetValueAsInt();
		}

		public List<int> GetDaylightingOutputBehaviorValues(int poleNumber)
		{
			var values = new List<int>();
			// A one-element list. The value is 0 when MaxLampLightLevelSetting is absent, but the
			// pole must exist if the encoding does.
			int onMode = ContainsKey(SettingEncoding.MaxLampLightLevelSetting) ? this[SettingEncoding.MaxLampLightLevelSetting][poleNumber].GetValueAsInt() : 0;
			values.Add(onMode);
			return values;
		}
		public List<int> GetOccupancyControllerBehaviorValues(int poleNumber)
		{
			var values = new List<int>();

			Dictionary<int, RawSettingValue> currentSetting;
			// Three values: relay control, then dimming, then emergency trim. Dimming comes from
			// DimmingControl if present, else EmergencyDimmingReductionRate plus 10 (3 becomes
			// 13), else 0.
			if (TryGetValue(SettingEncoding.ReducedPowerRelayControl, out currentSetting))
			{
				values.Add(currentSetting[poleNumber].GetValueAsInt());
			}
			else
			{
				values.Add(0);
			}

			if (TryGetValue(SettingEncoding.DimmingControl, out currentSetting))
			{
				values.Add(currentSetting[poleNumber].GetValueAsInt());
			}
			else if ((TryGetValue(SettingEncoding.EmergencyDimmingReductionRate, out currentSetting)))
			{
				values.Add(currentSetting[poleNumber].GetValueAsInt() + 10);
			}
			else
			{
				values.Add(0);
			}

			if (TryGetValue(SettingEncoding.EM_Emergency_High_End_Trim, out currentSetting))
			{
				// The trim is read from entry 0 whatever the pole. It is -1 when absent.
				values.Add(currentSetting[0].GetValueAsInt());
			}
			else
			{
				values.Add(-1);
			}

			return values;
		}
		public List<int> GetOccupancyOutputBehaviorValues(int poleNumber, bool isLegacy)
		{

			// The mode is Occupancy when the pole's association value is 1 and Switch otherwise.
			// Legacy mode reads the wrapper encoding instead.
			OccupancyVacancyOnBy onMode = OccupancyVacancyOnBy.Switch;
			if (isLegacy)
			{
				if (this[SettingEncoding.OccupancyPortAssocWrapper][poleNumber].GetValueAsInt() == 1)
				{
					onMode = OccupancyVacancyOnBy.Occupancy;
				}
			}
			else
			{
				if (this[SettingEncoding.OccupancyPortAssociation][poleNumber].GetValueAsInt() == 1)
				{

					onMode = OccupancyVacancyOnBy.Occupancy;
				}
			}

			// The delay time is read from entry 0, not from the pole. Both values default to 0
			// when their encoding is absent.
			var (reDimmingLevel, reDimmingTime) = (
				ContainsKey(SettingEncoding.ReducedLampLightLevelSetting) ? this[SettingEncoding.ReducedLampLightLevelSetting][poleNumber].GetValueAsInt() : 0,
				ContainsKey(SettingEncoding.ReduceLightLevelDelayTime) ? this[SettingEncoding.ReduceLightLevelDelayTime][0].GetValueAsInt() : 0);

			// If any of the four hold/vacancy encodings is missing, positions 1–3 of the six-value
			// list are all 0.
			if (!(ContainsKey(SettingEncoding.HoldTimeSetting) &&
				ContainsKey(SettingEncoding.OccupancySensorTimeout) &&
				ContainsKey(SettingEncoding.ADCvacancyhold) &&
				ContainsKey(SettingEncoding.ADCVacancyLevelReset)))
			{
				return new List<int> { (int)onMode, 0, 0, 0, reDimmingLevel, reDimmingTime };
			}
			else
			{
				var holdTime = this[SettingEncoding.HoldTimeSetting][poleNumber].GetValueAsInt();

				// A timeout value of 2 replaces the hold time with -1. A hold of 30 with timeout 2
				// becomes -1.
				if (this[SettingEncoding.OccupancySensorTimeout][poleNumber].GetValueAsInt() == 2)
				{
					holdTime = -1;
				}
				return new List<int> { (int)onMode, this[SettingEncoding.ADCvacancyhold][poleNumber].GetValueAsInt(),
				this[SettingEncoding.ADCVacancyLevelReset][poleNumber].GetValueAsInt(),
				holdTime, reDimmingLevel, reDimmingTime };
			}
		}

		/// <summary>
		/// Nine values. This method requires OccupancyPortAssociation, HoldTimeSetting,
		/// OccupancySensorTimeout, ADCvacancyhold, ADCVacancyLevelReset and
		/// ReducedPowerRelayControl for the pole, or it throws.
		/// </summary>
		public List<int> GetIndividualOccupancyBehaviorValues(int poleNumber)
		{
			OccupancyVacancyOnBy onMode = OccupancyVacancyOnBy.Switch;
			if (this[SettingEncoding.OccupancyPortAssociation][poleNumber].GetValueAsInt() == 1)
			{
				onMode = OccupancyVacancyOnBy.Occupancy;
			}

			var holdTime = this[SettingEncoding.HoldTimeSetting][poleNumber].GetValueAsInt();

			if (this[SettingEncoding.OccupancySensorTimeout][poleNumber].GetValueAsInt() == 2)
			{
				holdTime = -1;
			}

			var reDimmingLevel = 0;

			Dictionary<int, RawSettingValue> currentSetting;
			if (TryGetValue(SettingEncoding.DimmingControl, out currentSetting))
			{
				reDimmingLevel = currentSetting[poleNumber].GetValueAsInt();
			}

			// Both checks run, so EmergencyDimmingReductionRate plus 10 overrides DimmingControl
			// when both are present.
			if (TryGetValue(SettingEncoding.EmergencyDimmingReductionRate, out currentSetting))
			{
				reDimmingLevel = currentSetting[poleNumber].GetValueAsInt() + 10;
			}
			
			var emergencyLevel = -1;
			if (TryGetValue(SettingEncoding.EM_Emergency_High_End_Trim, out currentSetting))
			{
				emergencyLevel = currentSetting[0].GetValueAsInt();
			}

			// Unlike GetOccupancyOutputBehaviorValues, the delay is read per pole here rather than
			// from entry 0.
			var reDimmingTime = ContainsKey(SettingEncoding.ReducedLampLightLevelSetting) ? this[SettingEncoding.ReducedLampLightLevelSetting][poleNumber].GetValueAsInt() : 0;
			var onDelayTime = ContainsKey(SettingEncoding.ReduceLightLevelDelayTime) ? this[SettingEncoding.ReduceLightLevelDelayTime][poleNumber].GetValueAsInt() : 0;

			return new List<int> { (int)onMode, this[SettingEncoding.ADCvacancyhold][poleNumber].GetValueAsInt(),
				this[SettingEncoding.ADCVacancyLevelReset][poleNumber].GetValueAsInt(), this[SettingEncoding.ReducedPowerRelayControl][poleNumber].GetValueAsInt(),
				holdTime, reDimmingLevel, emergencyLevel, reDimmingTime, onDelayTime};
		}
	}
}
