/*
 * Represents one effect as its type plus a raw byte payload, and maps each effect type to the
 * configuration fields stored in that payload. GetBindings holds the table of which configuration
 * sits at which byte offset. GetLength, GetConfig and FromValues all derive from it, so the
 * payload size, reading and writing stay consistent. FromValues checks a list of typed config
 * values against the bindings and writes each one into a new buffer, and GetConfig reads the same
 * fields back out of an existing payload.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class Effect : ImmutableBinaryChunk
	{
		public EffectType Type { get; private set; }
		public Effect(EffectType type, byte[] payloadBytes)
			: base(payloadBytes, true)
		{
			Type = type;
		}

		/// <summary>
		/// The payload ends at the binding with the highest start byte, so the length is that start
		/// plus the binding's byte count. For ExertOn the last binding is OnOffDuration at byte 1,
		/// giving 1 plus that field's length; a type with no bindings yields 0.
		/// </summary>
		public static int GetLength(EffectType effectType)
		{
			var list = GetBindings(effectType);
			if (list.Count == 0)
			{
				return 0;
			}

			EffectConfigBinding last = null;
			foreach (var binding in list)
			{
				// Strict greater-than keeps the first binding found when two share a start byte.
				if (last == null || binding.StartByte > last.StartByte)
				{
					last = binding;
				}
			}
			// BitLength is the field's byte length times 8, so dividing by 8 recovers the byte
			// count.
			return last.StartByte + last.BitLength / 8;
		}

		/// <summary>
		/// Computes a length for every EffectType value, including values with no bindings, which
		/// map to 0.
		/// </summary>
		public static Dictionary<EffectType, int> GetLengths()
		{
			Dictionary<EffectType, int> lengths = new Dictionary<EffectType, int>();
			Array values = Enum.GetValues(typeof(EffectType));
			foreach (var value in values)
			{
				lengths[(EffectType)value] = GetLength((EffectType)value);
			}
			return lengths;
		}

		/// <summary>
		/// Start bytes are offsets into the effect payload. A type with no case here gets an empty
		/// list, which makes its payload length 0 and its config empty.
		/// </summary>
		public static List<EffectConfigBinding> GetBindings(EffectType effectType)
		{
			List<EffectConfigBinding> bindings = new List<EffectConfigBinding>();
			switch (effectType)
			{
				case EffectType.ToggleOutput:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.ToggleLogic, 0));
					break;
				case EffectType.ExertOn:
				case EffectType.ExertOff:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.OnOffFadeRate, 0));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.OnOffDuration, 1));
					break;
				case EffectType.ExertDimUp:
				case EffectType.ExertDimDown:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.DimIncrement, 0));
					break;
				case EffectType.StartDimmingUp:
				case EffectType.StartDimmingDown:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.DimRate, 0));
					break;
				// The combined effect packs five fields at consecutive offsets 0 to 4.
				case EffectType.CombinedWallPodEffect:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.ToggleLogic, 0));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.OnOffFadeRate, 1));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.OnOffDuration, 2));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.DimIncrement, 3));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.DimRate, 4));
					break;
				case EffectType.FadeToAbsoluteDimLevelWithRate:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.DimRate, 0));
					break;
				case EffectType.FadeToAbsoluteDimLevelWithTimeToTravel:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.SliderFadeTime, 0));
					break;
				case EffectType.Expiration:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.PresetDuration, 0));
					break;
				case EffectType.ApplyProfileSettingOrExitProfile:
				case EffectType.ApplySceneSettingOrExitScene:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.SettingsStringIndex, 0));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.SettingValue, 1));
					break;
				case EffectType.ApplyPreset:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.PresetDimLevel, 0));
					break;
				case EffectType.ForwardTriggerToEdgeDevice:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.ProfileId, 0));
					bindings.Add(new EffectConfigBinding(EffectConfiguration.OnOffDuration, 1));
					break;
				case EffectType.ApplyAllProfileSettingsOrExitProfile:
				case EffectType.ApplyAllSceneSettingsOrExitScene:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.SettingsString, 0));
					break;
				case EffectType.SceneButtonPressedV2:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.PresetSceneIndex, 0));
					break;
				case EffectType.PresetSceneDeviceControlled:
					bindings.Add(new EffectConfigBinding(EffectConfiguration.ParameterMapRecallValue, 0));
					break;
			}

			return bindings;
		}

		/// <summary>
		/// Returns one value per binding, in binding order, each holding the bytes that binding
		/// reads from this effect's segment.
		/// </summary>
		public List<EffectConfigValue> GetConfig()
		{
			List<EffectConfigValue> values = new List<EffectConfigValue>();
			foreach (EffectConfigBinding binding in GetBindings(Type))
			{
				values.Add(new EffectConfigValue(binding.ConfigType, binding.ReadByteArray(Segment)));
			}
			return values;
		}

		/// <summary>
		/// Builds an effect with every bound field set to zero; the int constructor makes each
		/// value a single byte.
		/// </summary>
		public static Effect FromValues(EffectType type)
		{
			var bindings = GetBindings(type);
			var values = new List<EffectConfigValue>();
			foreach (var binding in bindings)
			{
				values.Add(new EffectConfigValue(binding.ConfigType, 0));
			}
			return FromValues(type, values);
		}

		public static Effect FromValues(EffectType type, List<EffectConfigValue> values)
		{
			byte[] payloadBytes = new byte[GetLength(type)];

			var bindings = GetBindings(type);
			// Together with the type check below, this requires exactly one value for each bound
			// configuration, in any order; a missing, foreign or repeated type throws
			// ArgumentException.
			if (values.Count != bindings.Count)
			{
				throw new ArgumentException("Incorrect number of config values supplied for EffectType");
			}

			if (!values.TrueForAll(v =>
				bindings.Exists(b => b.ConfigType == v.Type)
				&& !values.Exists(vv => vv != v && v.Type == vv.Type)))
			{
				throw new ArgumentException("Config values don't match expected types for EffectType");
			}

			// Each value is written at its own binding's offset into the buffer sized by
			// GetLength.
			foreach (var value in values)
			{
				var binding = bindings.Find(b => b.ConfigType == value.Type);
				binding.WriteToBytes(value.GetBytes(), payloadBytes);
			}

			return new Effect(type, payloadBytes);
		}
	}
}
