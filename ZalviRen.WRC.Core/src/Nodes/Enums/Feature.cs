/*
 * Four feature bits; no member is zero, so an empty set has no name.
 */
using System;

namespace ZalviRen.WRC.Core.Nodes.Enums
{
    [Flags]
    public enum Feature
    {
        Relay                       = 0x01,
        Proxy                       = 0x02,
        Friend                      = 0x04,
        LowPower                    = 0x08,
    }
}
