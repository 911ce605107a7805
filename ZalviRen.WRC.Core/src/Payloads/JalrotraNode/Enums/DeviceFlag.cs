/*
 * Two flags, in bits 6 and 7, with the values 0x40 and 0x80.
 */
using System;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums
{
	[Flags]
	public enum DeviceFlag
	{
		WallMounted		= (1 << 6),
		IgnoreSensorModels = (1 << 7)
	}
}
