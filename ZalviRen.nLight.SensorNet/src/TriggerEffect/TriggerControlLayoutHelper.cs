/*
 * Provides a fixed lookup from a layout number to its pole arrangement, built once when the class
 * is first used. IsSupportedLayout tests whether a number is in the table, and GetLayout returns
 * the stored instance or throws for a number that is not.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public static class TriggerControlLayoutHelper
	{
		// NOTE: this mapping must be kept up to date with the Platform module TriggerControlLayouts header file
		internal static readonly Dictionary<int, TriggerControlLayout> Layouts = GetLayouts();

		static Dictionary<int, TriggerControlLayout> GetLayouts()
		{
			var layouts = new Dictionary<int, TriggerControlLayout>();

			// default(PoleType) fills a pole with the enum's zero value; layouts 0, 2 and 6 use it
			// for every pole.
			layouts.Add(0, new TriggerControlLayout(default(PoleType)));

			layouts.Add(1, new TriggerControlLayout(PoleType.ToggleDim));
			layouts.Add(2, new TriggerControlLayout(default(PoleType), default(PoleType)));
			layouts.Add(3, new TriggerControlLayout(PoleType.ToggleDim, PoleType.ToggleDim));
			layouts.Add(4, new TriggerControlLayout(PoleType.MultiFunction, PoleType.MultiFunction));

			// Number 5 has no entry, so IsSupportedLayout(5) is false and GetLayout(5) throws.
			layouts.Add(6, new TriggerControlLayout(default(PoleType), default(PoleType), default(PoleType), default(PoleType)));
			layouts.Add(7, new TriggerControlLayout(PoleType.OnOffDim, PoleType.OnOffDim, PoleType.OnOffDim, PoleType.OnOffDim));
			layouts.Add(8, new TriggerControlLayout(PoleType.MultiFunction, PoleType.MultiFunction, PoleType.MultiFunction, PoleType.MultiFunction));

			// Layout 9 has five poles: four multi-function poles, then one on/off/dim pole.
			layouts.Add(9, new TriggerControlLayout(PoleType.MultiFunction, PoleType.MultiFunction, PoleType.MultiFunction, PoleType.MultiFunction, PoleType.OnOffDim));
			layouts.Add(10, new TriggerControlLayout(PoleType.MultiFunction, PoleType.MultiFunction, PoleType.OnOffDim));

			return layouts;
		}

		public static bool IsSupportedLayout(int layout)
		{
			return Layouts.ContainsKey(layout);
		}

		public static TriggerControlLayout GetLayout(int layout)
		{
			if (!IsSupportedLayout(layout))
			{
				throw new ArgumentException("Unsupported layout");
			}
			// Callers receive the shared table instance, so a change to its PoleTypes array
			// affects all later lookups.
			return Layouts[layout];
		}
	}
}
