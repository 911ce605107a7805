using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.nLight.SensorNet.Packets.Settings
{
    /// <summary>
    /// The global (tracking and broadcasting) settings of one pole, as a global settings payload
    /// holds them.
    /// </summary>
    public interface IGlobalSettingsDetails
    {
        GlobalPoleFlags Flags { get; }

        int PoleNumber { get; }

        List<SettingValue> GetValues();

        SettingValue GetValue(SettingType type);

        bool IsTracking(ControlSignalType signal);

        bool IsBroadcasting(ControlSignalType signal);

        bool IsBroadcasting(ControlSignalType signal, int chanNumber);

        bool IsTrackingAnySignal { get; }

        bool IsBroadcastingAnySignal { get; }

        int GetBroadcastChannelNumber(ControlSignalType signal);

        bool IsBroadcastingOutputFeedback { get; }

        List<int> GetTrackingChannels();

        byte[] GetTrackingChannelsBitmask();
    }
}
