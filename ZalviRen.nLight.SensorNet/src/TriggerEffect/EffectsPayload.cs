/*
 * Holds a sequence of effects encoded back to back, each as one effect type byte followed by that
 * effect's payload bytes. FromValues produces this encoding. GetValues parses it with
 * Effects.Parse, turning each key into an EffectType and each value into an Effect.
 */
using ZalviRen.nLight.SensorNet.Packets;
using static ZalviRen.nLight.SensorNet.Packets.KeyValueParser;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class EffectsPayload : ImmutableBinaryChunk
	{
		public const int MaxEffectVersion = 3;

		public EffectsPayload(byte[] payloadBytes) : base(payloadBytes, true) { }

		public List<Effect> GetValues()
		{
			List<Effect> effects = new List<Effect>();

			Effects.Parse(Segment, (key, value) =>
			{
				effects.Add(new Effect((EffectType)key, value));
			});

			return effects;
		}

		public static EffectsPayload FromValues(IEnumerable<Effect> effects)
		{
			int fullLength = 0;
			foreach (Effect effect in effects)
			{
				// Each effect takes one extra byte for its type tag, so effects of length 2 and 0
				// need 3 + 1 = 4 bytes.
				fullLength += effect.Length + 1;
			}

			byte[] payloadBytes = new byte[fullLength];
			int i = 0;
			foreach (Effect effect in effects)
			{
				payloadBytes[i] = (byte)effect.Type;
				i++;

				byte[] bytes = effect.GetBytes(0, -1);
				bytes.CopyTo(payloadBytes, i);
				i += bytes.Length;
			}

			return new EffectsPayload(payloadBytes);
		}

		public static EffectsPayload FromSettings(SettingsPayload settings)
		{
			List<Effect> effects = new List<Effect>();

			return FromValues(effects);
		}
	}
}
