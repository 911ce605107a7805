/*
 * Describes a trigger control's poles as an ordered array of pole types; PoleCount is that array's
 * length.
 */
namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	// see TriggerControlLayouts platform module
	public class TriggerControlLayout
	{
		public PoleType[] PoleTypes { get; private set; }

		public TriggerControlLayout(params PoleType[] poleTypes)
		{
			PoleTypes = poleTypes;
		}

		public int PoleCount
		{
			get
			{
				return PoleTypes.Length;
			}
		}
	}
}
