/*
 * Base for trigger/effect association payloads whose first byte selects the trigger type.
 * FromBytes dispatches on that byte to the device or identity subclass, and the subclass
 * constructor checks the rest.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public abstract class TriggerEffectAssociation : ImmutableBinaryChunk, IEquatable<TriggerEffectAssociation>
	{
		public const int MaxTriggerVersion = 1;

		abstract public TriggerType Type { get; }
		// see TriggerControlLayouts
		abstract public int OutputPoleIndex { get; }
		abstract public EffectsPayload Effects { get; }

		abstract public TriggerEffectAssociation ReplaceEffects(System.Collections.Generic.IEnumerable<Effect> effects);

		abstract public bool TriggerMatches(TriggerEffectAssociation other);

		public TriggerEffectAssociation(byte[] payloadBytes) : base(payloadBytes, true) { }

		public static TriggerEffectAssociation FromBytes(byte[] payloadBytes)
		{
			switch ((TriggerType)payloadBytes[0])
			{
				case TriggerType.Device:
					return new DeviceTriggerEffectAssociation(payloadBytes);
				case TriggerType.Identity:
					return new IdentityTriggerEffectAssociation(payloadBytes);
				default:
					// Any other type byte, including a value cast to TriggerType that has no named
					// member, is rejected here.
					throw new ArgumentException("Unsupported trigger type");
			}
		}

		/// <summary>
		/// List lookups such as Contains and Remove use this method, which compares Type first and
		/// then the ToString text; a null other throws on other.Type.
		/// </summary>
		public bool Equals(TriggerEffectAssociation other)
		{
			if (Type != other.Type)
			{
				return false;
			}

			return ToString() == other.ToString();
		}
	}
}
