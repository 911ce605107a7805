/*
 * Groups the device poles that track or broadcast on one channel number for one signal type, and
 * judges from those lists whether the channel is connected. ChannelHelper creates instances from
 * packed channel keys and fills both lists through the Add methods.
 */
namespace ZalviRen.nLight.SensorNet.Channels
{
	using System.Collections.Generic;

	using Devices;

	public class GlobalChannel
	{
		private int _channelNumber;

		public ControlSignalType SignalType { get; set; }

		public List<DevicePole> Tracking { get; set; }
		public List<DevicePole> Broadcast { get; set; }

		public bool HasValidChannelNumber { get; private set; }

		/// <summary>
		/// Unpacks a key made by ChannelHelper.GetChannelKey, so 0x202 becomes channel 3 with
		/// signal value 2.
		/// </summary>
		public GlobalChannel(int channelKey)
			: this(ChannelHelper.GetChannelNumber(channelKey), ChannelHelper.GetSignalType(channelKey))
		{
		}

		public GlobalChannel(int channelNumber, ControlSignalType signalType)
			: this()
		{
			ChannelNumber = channelNumber;
			SignalType = signalType;
		}

		/// <summary>
		/// Both lists start empty so the Add methods and connection checks work at once; the
		/// channel number stays 0 and HasValidChannelNumber stays false.
		/// </summary>
		public GlobalChannel()
		{
			Tracking = new List<DevicePole>();
			Broadcast = new List<DevicePole>();
		}

		public int ChannelNumber
		{
			get
			{
				return _channelNumber;
			}
			set
			{
				_channelNumber = value;
				// Validity is recomputed on every set and accepts only 1–128.
				HasValidChannelNumber = _channelNumber > 0 && _channelNumber <= 128;
			}
		}

		public void AddTrackingPole(DevicePole pole)
		{
			Tracking.Add(pole);
		}

		public void AddBroadcastPole(DevicePole pole)
		{
			Broadcast.Add(pole);
		}

		public bool IsOccupancyChannel { get { return SignalType == ControlSignalType.Occupancy; } }
		public bool IsPhotocellChannel { get { return SignalType == ControlSignalType.Photocell; } }
		public bool IsSwitchChannel { get { return SignalType == ControlSignalType.Switch; } }

		public bool IsFullyConnected
		{
			get
			{
				return (Tracking.Count > 0 && Broadcast.Count > 0);
			}
		}

		public bool IsSufficientlyConnected(List<GlobalChannel> siblings)
		{
			if (IsFullyConnected)
			{
				return true; // A fully connected channel is always sufficiently connected
			}

			// Without both sides, a switch channel suffices with trackers alone and an occupancy
			// channel with broadcasters alone, but only while no sibling is fully connected.
			// Photocell channels always need both sides.
			return (IsSwitchChannel && Tracking.Count > 0 && !siblings.Exists(s => s.IsFullyConnected)) ||
				   (IsOccupancyChannel && Broadcast.Count > 0 && !siblings.Exists(s => s.IsFullyConnected));
		}

		public override string ToString()
		{
			return string.Format("Global {0} channel {1}", SignalType, ChannelNumber);
		}
	}
}
