using System;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// What a pole may do with global signals. Tracking covers every global tracking setting and
    /// the tracking channel mask; each broadcast flag covers its broadcasting setting and channel.
    /// </summary>
    [Flags]
    public enum GlobalPoleFlags
    {
        None = 0x00,
        CanTrack = 0x01,
        CanTrackChannels = CanTrack,
        CanBroadcastOccupancy = 0x02,
        CanBroadcastPhotocell = 0x04,
        CanBroadcastSwitch = 0x08,
        CanTrackAndBroadcast = CanTrack | CanBroadcastOccupancy | CanBroadcastPhotocell | CanBroadcastSwitch,
    }
}
