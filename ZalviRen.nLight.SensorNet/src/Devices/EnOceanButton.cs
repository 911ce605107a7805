/*
 * Identifies a button by transmitter ID and index, with an "id-index" text form that FromString
 * parses back. It also stores the channel and signal type the button broadcasts on. The signal
 * type is also exposed as a one-bit flag byte, converted both ways by the static helpers.
 */
using System;
using ZalviRen.nLight.SensorNet.Channels;

namespace ZalviRen.nLight.SensorNet.Devices
{
	public class EnOceanButtonId
	{
		public string EnOceanId { get; private set; }
		public int ButtonIndex { get; private set; }

		public EnOceanButtonId(string enOceanId, int buttonIndex)
		{
			EnOceanId = enOceanId;
			ButtonIndex = buttonIndex;
		}

		/// <summary>
		/// Hashes the same "id-index" text that ToString produces, so IDs with equal parts hash
		/// alike.
		/// </summary>
		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("{0}-{1}", EnOceanId, ButtonIndex);
		}

		/// <summary>
		/// Splits on dashes and uses the first two pieces, so "A1B2-3" gives ID "A1B2" and index 3.
		/// Input without a dash throws IndexOutOfRangeException, and a non-numeric index throws
		/// FormatException.
		/// </summary>
		public static EnOceanButtonId FromString(string buttonString)
		{
			var parts = buttonString.Split('-');
			var enOceanId = parts[0];
			var buttonIndex = int.Parse(parts[1]);
			return new EnOceanButtonId(enOceanId, buttonIndex);
		}
	}

	public class EnOceanButton
	{
		public EnOceanButtonId ButtonId { get; private set; }
		public int BroadcastChannelIndex { get; set; }
		public bool IsGlobalChannel { get; set; }
		public ControlSignalType BroadcastType { get; set; }

		public byte BroadcastTypeFlags
		{
			get { return BroadcastTypeToByte(BroadcastType); }
			set { BroadcastType = ByteToBroadcastType(value); }
		}

		public EnOceanButton(string enOceanId, int buttonIndex)
			: this(new EnOceanButtonId(enOceanId, buttonIndex))
		{
		}

		public EnOceanButton(EnOceanButtonId buttonId)
		{
			ButtonId = buttonId;
		}

		// These convert the ControlSignalType to the broadcast bitmask value
		public static byte BroadcastTypeToByte(ControlSignalType bcastType)
		{
			switch (bcastType)
			{
				case ControlSignalType.Occupancy:
					return 0x01;
				case ControlSignalType.Switch:
					return 0x02;
				case ControlSignalType.Photocell:
					return 0x04;
			}
			return 0;
		}

		/// <summary>
		/// Accepts exactly one of the three flags; 0, combinations such as 0x03, or other bits
		/// throw ArgumentOutOfRangeException.
		/// </summary>
		public static ControlSignalType ByteToBroadcastType(byte bcastFlags)
		{
			switch (bcastFlags)
			{
				case 0x01:
					return ControlSignalType.Occupancy;
				case 0x02:
					return ControlSignalType.Switch;
				case 0x04:
					return ControlSignalType.Photocell;
				default:
					throw new ArgumentOutOfRangeException(string.Format("Invalid broadcast type byte: {0:X2}", bcastFlags));
			}
		}
	}
}
