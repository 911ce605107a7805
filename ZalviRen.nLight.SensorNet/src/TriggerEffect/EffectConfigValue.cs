/*
 * Holds one typed configuration value as raw bytes and supplies the label/value choices for that
 * configuration kind. A value built from an int is one byte, and GetValueInt32 reads back only
 * such one-byte values. GetOptions builds a fresh list of display labels and stored codes on each
 * call, and HasOptions tests whether that list is non-empty.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class EffectConfigValue
	{
		public EffectConfiguration Type { get; private set; }

		/// <summary>
		/// This array is shared with callers: the byte array constructor keeps the given array, and
		/// GetBytes returns it without copying.
		/// </summary>
		private byte[] InternalValue;

		public EffectConfigValue(EffectConfiguration type, int value)
		{
			Type = type;
			// The cast keeps only the low byte, so 300 becomes 44.
			InternalValue = new byte[] { (byte)value };
		}

		public EffectConfigValue(EffectConfiguration type, byte[] value)
		{
			Type = type;
			InternalValue = value;
		}

		public int GetValueInt32()
		{
			// A multi-byte value, such as one read from a longer binding, throws
			// NotSupportedException here.
			if (InternalValue.Length != 1)
			{
				throw new NotSupportedException();
			}
			return InternalValue[0];
		}


		public byte[] GetBytes()
		{
			return InternalValue;
		}

		public bool HasOptions()
		{
			return GetOptions().Count > 0;
		}

		public List<Tuple<string, int>> GetOptions()
		{
			var list = new List<Tuple<string, int>>();
			// A configuration kind without a case gets an empty list, so HasOptions is false for
			// it.
			switch (Type)
			{
				case EffectConfiguration.ToggleLogic:
					list.Add(new Tuple<string, int>("Follow other outputs", 0));
					list.Add(new Tuple<string, int>("Local only", 1));
					break;
				case EffectConfiguration.OnOffFadeRate:
				case EffectConfiguration.DimRate:
					list.Add(new Tuple<string, int>("Use device setting", 0));
					// Code 0 defers to the device setting; codes 1 to 100 give the rate as a
					// percentage per second.
					for (int i = 1; i <= 100; i++)
					{
						list.Add(new Tuple<string, int>(String.Format("{0}% per second", i), i));
					}
					break;
				// Codes 0 to 15 index a fixed duration ladder, where 0 means the default and 15
				// means never.
				case EffectConfiguration.OnOffDuration:
					list.Add(new Tuple<string, int>("Default", 0));
					list.Add(new Tuple<string, int>("5 Minutes", 1));
					list.Add(new Tuple<string, int>("10 Minutes", 2));
					list.Add(new Tuple<string, int>("15 Minutes", 3));
					list.Add(new Tuple<string, int>("20 Minutes", 4));
					list.Add(new Tuple<string, int>("25 Minutes", 5));
					list.Add(new Tuple<string, int>("30 Minutes", 6));
					list.Add(new Tuple<string, int>("45 Minutes", 7));
					list.Add(new Tuple<string, int>("1 Hour", 8));
					list.Add(new Tuple<string, int>("1.5 Hours", 9));
					list.Add(new Tuple<string, int>("2 Hours", 10));
					list.Add(new Tuple<string, int>("3 Hours", 11));
					list.Add(new Tuple<string, int>("6 Hours", 12));
					list.Add(new Tuple<string, int>("9 Hours", 13));
					list.Add(new Tuple<string, int>("12 Hours", 14));
					list.Add(new Tuple<string, int>("Never", 15));
					break;
				case EffectConfiguration.DimIncrement:
					list.Add(new Tuple<string, int>("Use device setting", 0));
					for (int value = 1; value <= 100; value++)
					{
						list.Add(new Tuple<string, int>(String.Format("{0}% increments", value), value));
					}
					break;
				case EffectConfiguration.SliderFadeTime:
					list.Add(new Tuple<string, int>("Use device setting", 0));
					list.Add(new Tuple<string, int>("Instant", 1));
					for (int value = 2; value <= 255; value++)
					{
						// Each code above 1 adds half a second: code 2 gives 0.5 seconds, code 3
						// gives 1 second, and code 255 gives 127 seconds.
						var seconds = (value - 1) / 2.0;
						list.Add(new Tuple<string, int>(String.Format("{0} seconds", seconds), value));
					}
					break;
				// Unlike OnOffDuration this list has no default entry: code 0 already means 5
				// minutes and code 14 means 24 hours.
				case EffectConfiguration.PresetDuration:
					list.Add(new Tuple<string, int>("5 Minutes", 0));
					list.Add(new Tuple<string, int>("10 Minutes", 1));
					list.Add(new Tuple<string, int>("15 Minutes", 2));
					list.Add(new Tuple<string, int>("20 Minutes", 3));
					list.Add(new Tuple<string, int>("25 Minutes", 4));
					list.Add(new Tuple<string, int>("30 Minutes", 5));
					list.Add(new Tuple<string, int>("45 Minutes", 6));
					list.Add(new Tuple<string, int>("1 Hour", 7));
					list.Add(new Tuple<string, int>("1.5 Hours", 8));
					list.Add(new Tuple<string, int>("2 Hours", 9));
					list.Add(new Tuple<string, int>("3 Hours", 10));
					list.Add(new Tuple<string, int>("6 Hours", 11));
					list.Add(new Tuple<string, int>("9 Hours", 12));
					list.Add(new Tuple<string, int>("12 Hours", 13));
					list.Add(new Tuple<string, int>("24 Hours", 14));
					list.Add(new Tuple<string, int>("Never", 15));
					break;

				// Code 0 is off, and codes 1 to 100 are the dim level in percent.
				case EffectConfiguration.PresetDimLevel:
					list.Add(new Tuple<string, int>("Off", 0));
					for (int i = 1; i <= 100; i++)
					{
						list.Add(new Tuple<string, int>(String.Format("{0}%", i), i));
					}
					break;
			}
			return list;
		}
	}
}
