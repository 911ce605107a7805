/*
 * Packs and unpacks a channel setting integer. Bits 0–10 hold the channel number, bit 11
 * photocell, bit 12 occupancy, bit 13 switch, bit 14 broadcast and bit 15 tracking. One
 * constructor builds the packed value from parts and the other wraps a raw value. The properties
 * decode it, and ToString renders it.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Channels
{
	public class AduraChannelFormat
	{
		public AduraChannelFormat(int channelNumber, ControlSignalType cst, bool track, bool broadcast)
		{
			// Example: channel 5, Switch, tracking only gives 5 | 0x2000 | 0x8000 = 0xA005.
			SettingValue = channelNumber;

			if (cst == ControlSignalType.Switch)
			{
				SettingValue |= 1 << 13;
			}
			else if (cst == ControlSignalType.Occupancy)
			{
				SettingValue |= 1 << 12;
			}
			else if (cst == ControlSignalType.Photocell)
			{
				SettingValue |= 1 << 11;
			}

			if (track)
			{
				SettingValue |= 1 << 15;
			}

			if (broadcast)
			{
				SettingValue |= 1 << 14;
			}
		}

		public AduraChannelFormat(int settingValue)
		{
			SettingValue = settingValue;
		}

		public bool IsValid
		{
			get
			{
				// A setting is valid only with a nonzero channel, a recognized signal bit and at
				// least one of tracking or broadcasting, so a raw value of zero is invalid.
				return ChannelNumber != 0 && ControlSignalType != default(ControlSignalType) && (Tracking || Broadcasting);
			}
		}
		public int SettingValue { get; private set; }
		public int ChannelNumber { get { return SettingValue & 0x7FF; } }

		public ControlSignalType ControlSignalType
		{
			get
			{
				// When several signal bits are set, switch wins over occupancy, which wins over
				// photocell; with none set, the enum default is returned.
				if (Convert.ToBoolean(SettingValue >> 13 & 0x01))
				{
					return ControlSignalType.Switch;
				}
				else if (Convert.ToBoolean(SettingValue >> 12 & 0x01))
				{
					return ControlSignalType.Occupancy;
				}
				else if (Convert.ToBoolean(SettingValue >> 11 & 0x01))
				{
					return ControlSignalType.Photocell;
				}
				else
				{
					return 0;
				}
			}
		}
		public bool Tracking { get { return Convert.ToBoolean(SettingValue >> 15 & 0x01); } }
		public bool Broadcasting { get { return Convert.ToBoolean(SettingValue >> 14 & 0x01); } }

		public override string ToString()
		{
			if (!IsValid)
			{
				// Zero is reported as unused; any other invalid value shows its raw decimal
				// number.
				if (SettingValue == 0)
				{
					return "Unused";
				}
				return "Invalid (Raw value: " + SettingValue.ToString() + ")";
			}

			string signalType;

			switch (ControlSignalType)
			{
				case ControlSignalType.Switch:
					signalType = "Switch";
					break;
				case ControlSignalType.Occupancy:
					signalType = "Occupancy";
					break;
				case ControlSignalType.Photocell:
					signalType = "Photocell";
					break;
				default:
					return "";
			}

			string trackingOrBroadcasting;

			if (Tracking && Broadcasting)
			{
				trackingOrBroadcasting = "Tracking and Broadcasting";
			}
			else if (Tracking)
			{
				trackingOrBroadcasting = "Tracking";
			}
			else if (Broadcasting)
			{
				trackingOrBroadcasting = "Broadcasting";
			}
			else
			{
				return "";
			}
			// Renders the channel number followed by the mode and signal, such as "5 (Tracking
			// Switch)" for 0xA005.
			return ChannelNumber.ToString() + " (" + trackingOrBroadcasting + " " + signalType + ")";
		}
	}
}
