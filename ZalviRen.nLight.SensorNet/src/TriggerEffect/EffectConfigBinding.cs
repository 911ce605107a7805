/*
 * Binds one effect configuration kind to a byte offset, sizing the field from the configuration's
 * declared byte length converted to bits; Length converts it back to bytes.
 */
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class EffectConfigBinding : DataField
	{
		public EffectConfiguration ConfigType { get; private set; }

		public int Length
		{
			get { return BitLength / 8; }
		}

		public EffectConfigBinding(EffectConfiguration type, int startByte)
			: base(startByte, 0, EffectConfigAttribute.LengthFromType(type) * 8)
		{
			ConfigType = type;
		}
	}
}
