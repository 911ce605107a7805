/*
 * Hands out channel indices 0 to 127 from one pool. GetNextAvailableChannelIndex takes the lowest
 * remaining index, and TryToAllocateChannelIndex claims a given index.
 */
using ZalviRen.nLight.SensorNet.Channels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Behaviors
{
	public class ChannelAllocation
	{
		public const int ChannelPoolSize = 128;

		private List<int> _availableChannels = Enumerable.Range(0, ChannelPoolSize).ToList();

		public int GetNextAvailableChannelIndex()
		{
			if (_availableChannels.Count == 0)
			{
				throw new InvalidOperationException($"Cannot allocate more than {ChannelPoolSize} channels in a group");
			}

			// The list starts sorted and removal keeps its order, so element 0 is the lowest free
			// index.
			var nextChannel = _availableChannels[0];
			_availableChannels.RemoveAt(0);

			return nextChannel;
		}

		public bool TryToAllocateChannelIndex(int channelIndex)
		{
			// True only when the index was still free. A second claim of the same index, or one
			// outside 0–127, gives false.
			var alreadyAllocated = _availableChannels.Exists(c => c == channelIndex);

			_availableChannels.RemoveAll(c => c == channelIndex);

			return alreadyAllocated;
		}
	}
}
