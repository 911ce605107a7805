/*
 * A Flags enum whose single named bit is 0x01, while 0 means no options.
 */
using System;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    [Flags]
    public enum PresetSceneTokenOptions
    {
        WallPodSaveDisabled = 0x01
    }
}
