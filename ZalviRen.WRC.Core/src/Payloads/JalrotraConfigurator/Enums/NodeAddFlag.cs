/*
 * A single flag in bit 0, with None for no flags.
 */
using System;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums
{
	[Flags]
	public enum NodeAddFlag
	{
		None			= 0,
		IsSmartphone	= (1 << 0)
	}
}
