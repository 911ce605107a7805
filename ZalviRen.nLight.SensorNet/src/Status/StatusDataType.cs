/*
 * Kinds of status value, coded 1 to 7; 0 has no name.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Status
{
    public enum StatusDataType : int
    {
        Bool = 1,
        Channel = 2,
        ChannelMask = 3,
        Float = 4,
        Int = 5,
        TimeSpan = 6,
        UInt = 7
    };
}
