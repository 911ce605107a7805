using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Capabilities
{
	public class CapabilityField : DataField
	{
		public CapabilityType Type { get; private set; }

		/// <summary>
		/// Bit length is set from the attribute length, so a zero-length capability carries no
		/// value.
		/// </summary>
		public CapabilityField(CapabilityType type) : base(0, 0, 0)
		{
			Type = type;
			BitLength = Length * 8;
		}

		public string Description
		{
			get { return CapabilityAttribute.FromType(Type).Description; }
		}

		public int Length
		{
			get { return CapabilityAttribute.FromType(Type).Length; }
		}

		private static int? _maxIdentifierKnownToSensorView = null;

		/// <summary>Gets the maximum identifier value known to SensorView.  This may mean that sensors are reporting unrecognized capabilities that are not reported by this method's result.</summary>
		public static int MaxIdentifierKnownToSensorView
		{
			get
			{
				// Computed once and kept for the process lifetime, since the enum cannot change at
				// run time.
				if (_maxIdentifierKnownToSensorView != null) { return _maxIdentifierKnownToSensorView.Value; }

				var max = 0;
				foreach (int val in Enum.GetValues(typeof(CapabilityType)))
				{
					// ignore broadcast data.  broadcast data is <= 0xFF.  get rid of that.
					// since we have SO many enum cases, let's define 0xFF00 as the start of broadcast data just to be safe from capability type enum bloat.
					if (val > max && val < 0xFF00) { max = val; }
				}
				_maxIdentifierKnownToSensorView = max;
				return max;
			}
		}

		public override string ToString()
		{
			return Type.ToString();
		}
	}
}
