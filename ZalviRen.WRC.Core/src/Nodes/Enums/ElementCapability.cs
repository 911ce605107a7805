/*
 * Bit flags an element can combine, with None as the empty set.
 */
using System;

namespace ZalviRen.WRC.Core.Nodes.Enums
{
    [Flags]
    public enum ElementCapability
    {
        None = 0x00,
		OutputTrackingSwitch = 0x01,
		OutputTrackingSensor = 0x02,
        GenericSensor = 0x04,
        Switch = 0x08,
	}
}
