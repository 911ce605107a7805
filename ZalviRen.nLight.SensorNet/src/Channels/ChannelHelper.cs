/*
 * Renders a channel bitmask as compact ranges and packs a channel number and signal type into one
 * integer key and back. It also groups device poles from wide-bitmask payloads into global
 * channels by that key, and maps a signal type plus direction to nLight setting encodings and
 * back. GlobalChannel's key constructor unpacks with GetChannelNumber and GetSignalType, so
 * packing and unpacking must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.nLight.SensorNet.Devices;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Channels
{
	public static class ChannelHelper
	{
		private static readonly ReadOnlyListSlice<ControlSignalType> _signals = new ReadOnlyListSlice<ControlSignalType>(new[]
		                                                                        {
			                                                                        ControlSignalType.Switch,
			                                                                        ControlSignalType.Photocell,
			                                                                        ControlSignalType.Occupancy
		                                                                        });

		[CLSCompliant(false)]
		public static ReadOnlyListSlice<ControlSignalType> Signals
		{
			get { return _signals; }
		}

		public static string ChannelsToString(this int mask)
		{
			var sb = new StringBuilder();
			ChannelsToString(mask, sb);
			return sb.ToString();
		}

		/// <summary>
		/// Bits 0–15 stand for channels 1–16. The first channel of each run is appended, and when a
		/// run of two or more ends, a dash and its last channel follow. Example: mask 0b1011 gives
		/// "1-2, 4", and mask 0 appends nothing.
		/// </summary>
		public static void ChannelsToString(int mask, StringBuilder sb)
		{
			int nConsecutive = 0;
			bool needsComma = false;
			// The loop stops after bit 15, so a run still open at channel 16 never reaches the
			// else branch; the channelId == 16 case closes it instead.
			for (int i = 1, channelId = 1; i < 0x10000; i <<= 1, channelId++)
			{
				if ((mask & i) > 0)
				{
					if (++nConsecutive == 1)
					{
						if (needsComma)
						{
							sb.Append(", ");
						}

						sb.Append(channelId);
						needsComma = true;
					}
					else if (channelId == 16)
					{
						sb.Append("-16");
					}
				}
				else
				{
					if (nConsecutive > 0)
					{
						if (nConsecutive > 1)
						{
							sb.AppendFormat("-{0}", channelId - 1);
						}
						needsComma = true;
						nConsecutive = 0;
					}
				}
			}
		}

		/// <summary>
		/// The signal type goes above the low byte and the zero-based channel into it, so channel 3
		/// with signal value 2 gives (2 &lt;&lt; 8) | 2 = 0x202. The channel must be 1–256 to
		/// round-trip.
		/// </summary>
		public static int GetChannelKey(int channelNumber, ControlSignalType signalType)
		{
			// Note:  this code assumes only 128 channels
			int localChannelId = channelNumber - 1;
			return ((int)signalType << 8) | localChannelId;
		}

		/// <summary>
		/// Inverse of GetChannelKey: 0x202 gives 2 + 1 = 3.
		/// </summary>
		public static int GetChannelNumber(int channelKey)
		{
			// Note:  this code assumes only 128 channels
			return (channelKey & 0xFF) + 1;
		}
		
		/// <summary>
		/// Everything above the low byte is the signal type, so 0x202 gives 2.
		/// </summary>
		public static ControlSignalType GetSignalType(int channelKey)
		{
			return (ControlSignalType)(channelKey >> 8);
		}
		
		/// <summary>
		/// Yields one GlobalChannel per touched key, with each dictionary key used as a device ID
		/// and empty payloads skipped. GetTrackingChannels takes no signal, so the same channel
		/// list is added under every tracked signal. Each broadcast signal adds the pole to its
		/// single channel.
		/// </summary>
		public static ICollection<GlobalChannel> ExtractFromPayloads(IDictionary<string, WideBitmaskChannelPayload> payloads)
		{
			var channels = new DefaultDictionary<int, GlobalChannel>(key => new GlobalChannel(key));
			foreach (var kvp in payloads)
			{
				var payload = kvp.Value;
				if (payload.Length == 0) // Empty payload
				{
					continue;
				}

				var pole = new DevicePole(kvp.Key, payload.PoleNumber);
				foreach(var signal in Signals)
				{
					if (payload.IsTracking(signal))
					{
						foreach(var channel in payload.GetTrackingChannels())
						{
							var channelKey = GetChannelKey(channel, signal);
							channels[channelKey].AddTrackingPole(pole);
						}
					}
					if(payload.IsBroadcasting(signal))
					{
						var channelKey = GetChannelKey(payload.GetBroadcastChannelNumber(signal), signal);
						channels[channelKey].AddBroadcastPole(pole);
					}
				}
			}

			return channels.Values;
		}

		/// <summary>
		/// Builds a new list on each call, so callers may change it freely.
		/// </summary>
		public static List<SettingEncoding> NLightTrackingEncodings
		{
			get
			{
				var nLightTrackingEncodings = new List<SettingEncoding>();
				nLightTrackingEncodings.Add(SettingEncoding.SwitchTrackingChannels);
				nLightTrackingEncodings.Add(SettingEncoding.OccupancyTrackingChannels);
				nLightTrackingEncodings.Add(SettingEncoding.PhotocellTrackingChannels);
				nLightTrackingEncodings.Add(SettingEncoding.ColorTempSwitchTrackingChannels);
				nLightTrackingEncodings.Add(SettingEncoding.ColorNumberSwitchTrackingChannels);
				nLightTrackingEncodings.Add(SettingEncoding.SpeedSwitchTrackingChannels);
				return nLightTrackingEncodings;
			}
		}

		public static List<SettingEncoding> NLightBroadcastEncodings
		{
			get
			{
				var nLightBroadcastEncodings = new List<SettingEncoding>();
				nLightBroadcastEncodings.Add(SettingEncoding.SwitchBroadcastChannel);
				nLightBroadcastEncodings.Add(SettingEncoding.OccupancyBroadcastChannel);
				nLightBroadcastEncodings.Add(SettingEncoding.PhotocellBroadcastChannel);
				return nLightBroadcastEncodings;
			}
		}

		public static List<SettingEncoding> NLightEncodings
		{
			get
			{
				return NLightTrackingEncodings.Concat(NLightBroadcastEncodings).ToList();
			}
		}

		/// <summary>
		/// Unknown encodings return false with both outputs null. For known ones, broadcasting is
		/// true only for the three broadcast encodings. The switch family maps to Switch, the two
		/// occupancy encodings to Occupancy, and the remaining two to Photocell.
		/// </summary>
		public static bool TryGetControlSignalTypeByNLightEncoding(SettingEncoding encoding, out ControlSignalType? cst, out bool? broadcasting)
		{
			if (!NLightEncodings.Contains(encoding))
			{
				cst = null;
				broadcasting = null;
				return false;
			}

			broadcasting = NLightBroadcastEncodings.Contains(encoding);

			switch (encoding)
			{
				case SettingEncoding.SwitchBroadcastChannel:
				case SettingEncoding.SwitchTrackingChannels:
				case SettingEncoding.ColorTempSwitchTrackingChannels:
				case SettingEncoding.ColorNumberSwitchTrackingChannels:
				case SettingEncoding.SpeedSwitchTrackingChannels:
					cst = ControlSignalType.Switch;
					break;
				default:
					if (encoding == SettingEncoding.OccupancyBroadcastChannel || encoding == SettingEncoding.OccupancyTrackingChannels)
					{
						cst = ControlSignalType.Occupancy;
						break;
					}
					else
					{
						cst = ControlSignalType.Photocell;
						break;
					}
			}

			return true;
		}

		/// <summary>
		/// A non-null override is returned as is, but only for switch tracking; any other
		/// combination with an override throws. Otherwise, Occupancy with broadcasting gives
		/// OccupancyBroadcastChannel, and unknown signals throw.
		/// </summary>
		public static SettingEncoding GetNLightEncoding(ControlSignalType cst, 
														bool broadcasting,
														SettingEncoding? nonIntensitySettingEncoding = null)
		{
			if (nonIntensitySettingEncoding != null)
			{
				if (cst != ControlSignalType.Switch || broadcasting)
				{
					throw new System.ArgumentException("Non intensity poles are only valid for switch tracking");
				}
				return nonIntensitySettingEncoding.Value;
			}

			switch (cst)
			{
				case ControlSignalType.Switch:
					return broadcasting ? SettingEncoding.SwitchBroadcastChannel : SettingEncoding.SwitchTrackingChannels;
				
				case ControlSignalType.Occupancy:
					return broadcasting ? SettingEncoding.OccupancyBroadcastChannel : SettingEncoding.OccupancyTrackingChannels;

				case ControlSignalType.Photocell:
					return broadcasting ? SettingEncoding.PhotocellBroadcastChannel : SettingEncoding.PhotocellTrackingChannels;

				default:
					throw new System.ArgumentException("Invalid signal type");
			}
		}
	}
}
