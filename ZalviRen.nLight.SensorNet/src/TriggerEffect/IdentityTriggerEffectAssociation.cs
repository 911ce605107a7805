/*
 * Wraps an identity-triggered association payload: one type byte, a two-byte trigger identity and
 * an output pole index byte, followed by the encoded effects from byte 4. FromValues writes this
 * layout, the constructor checks the type byte and the minimum length, and the getters read the
 * same offsets. It plays the same role as the device variant, but it matches on identity and pole
 * when it is found or rebuilt with new effects.
 */
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class IdentityTriggerEffectAssociation : TriggerEffectAssociation
	{
		public const int HeaderByteLength = 4;

		public IdentityTriggerEffectAssociation(byte[] payloadBytes) : base(payloadBytes)
		{
			if (payloadBytes[0] != (int)Type)
			{
				throw new ArgumentException("Payload is for wrong trigger type");
			}
			if (payloadBytes.Length < HeaderByteLength)
			{
				throw new ArgumentException("Payload too short for trigger type");
			}
		}

		public static IdentityTriggerEffectAssociation FromValues(short identity, int outputPoleIndex, EffectsPayload effects)
		{
			byte[] payloadBytes = new byte[HeaderByteLength + effects.Length];

			payloadBytes[0] = (int)TriggerType.Identity;
			// The identity is written at offset 1 with the same converter that TriggerIdentity
			// reads it with, so the value round-trips.
			EndianBitConverter.Big.GetBytes(identity).CopyTo(payloadBytes, 1);
			payloadBytes[3] = (byte)outputPoleIndex;
			effects.CopyTo(payloadBytes, HeaderByteLength);

			return new IdentityTriggerEffectAssociation(payloadBytes);
		}

		public override bool TriggerMatches(TriggerEffectAssociation other)
		{
			if (Type != other.Type)
			{
				return false;
			}

			IdentityTriggerEffectAssociation association = (IdentityTriggerEffectAssociation)other;
			// Effects are not compared; only the identity and the pole decide a match.
			return TriggerIdentity == association.TriggerIdentity
				&& OutputPoleIndex == association.OutputPoleIndex;
		}

		public override TriggerEffectAssociation ReplaceEffects(IEnumerable<Effect> effects)
		{
			return FromValues(TriggerIdentity, OutputPoleIndex, EffectsPayload.FromValues(effects));
		}

		public override TriggerType Type
		{
			get
			{
				return TriggerType.Identity;
			}
		}

		public short TriggerIdentity
		{
			get
			{
				return EndianBitConverter.Big.ToInt16(Segment.ToArray(), 1);
			}
		}

		// see TriggerControlLayouts
		public override int OutputPoleIndex
		{
			get
			{
				return Segment.ToArray()[3];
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
