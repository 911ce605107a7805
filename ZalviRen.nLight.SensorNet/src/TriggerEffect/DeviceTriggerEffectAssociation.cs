/*
 * Wraps a device-triggered association payload laid out as one type byte, a four-byte source
 * device id, a trigger control index byte and an output pole index byte, followed by the encoded
 * effects from byte 7. FromValues writes that layout and passes it to the constructor, which
 * checks the type byte and the minimum length. The property getters read the same offsets back out
 * of Segment. TriggerMatches and ReplaceEffects let a collection find an entry by its trigger and
 * rebuild it with a new effects list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class DeviceTriggerEffectAssociation : TriggerEffectAssociation
	{
		public const int HeaderByteLength = 7;

		public DeviceTriggerEffectAssociation(byte[] payloadBytes) : base(payloadBytes)
		{
			// An empty array fails on this index, with IndexOutOfRangeException, before the length
			// check can raise ArgumentException.
			if (payloadBytes[0] != (int)Type)
			{
				throw new ArgumentException("Payload is for wrong trigger type");
			}
			if (payloadBytes.Length < HeaderByteLength)
			{
				throw new ArgumentException("Payload too short for trigger type");
			}
		}

		public static DeviceTriggerEffectAssociation FromValues(Ids.DeviceId source, int triggerControlIndex, int outputPoleIndex, EffectsPayload effects)
		{
			byte[] payloadBytes = new byte[HeaderByteLength + effects.Length];

			payloadBytes[0] = (int)TriggerType.Device;
			source.ToBytes().CopyTo(payloadBytes, 1);
			// The byte cast keeps only the low byte, so 260 is stored as 4.
			payloadBytes[5] = (byte)triggerControlIndex;
			payloadBytes[6] = (byte)outputPoleIndex;
			effects.CopyTo(payloadBytes, HeaderByteLength);

			return new DeviceTriggerEffectAssociation(payloadBytes);
		}

		public override bool TriggerMatches(TriggerEffectAssociation other)
		{
			if (Type != other.Type)
			{
				return false;
			}

			DeviceTriggerEffectAssociation association = (DeviceTriggerEffectAssociation)other;
			// Only the trigger fields are compared and the effects are ignored, so two entries
			// with different effects still match.
			return Source == association.Source
				&& TriggerControlIndex == association.TriggerControlIndex
				&& OutputPoleIndex == association.OutputPoleIndex;
		}

		public override TriggerEffectAssociation ReplaceEffects(IEnumerable<Effect> effects)
		{
			return FromValues(Source, TriggerControlIndex, OutputPoleIndex, EffectsPayload.FromValues(effects));
		}

		public override TriggerType Type
		{
			get
			{
				return TriggerType.Device;
			}
		}


		public Ids.DeviceId Source
		{
			get
			{
				return new Ids.DeviceId(Segment.Skip(1).Take(4).ToArray());
			}
		}

		public int TriggerControlIndex
		{
			get
			{
				return Segment.ToArray()[5];
			}
		}

		// see TriggerControlLayouts
		public override int OutputPoleIndex
		{
			get
			{
				return Segment.ToArray()[6];
			}
		}
		public override EffectsPayload Effects
		{
			get
			{
				return new EffectsPayload(Segment.Skip(HeaderByteLength).ToArray());
			}
		}
	}
}
