/*
 * Maps CapabilityType enum members to the description and byte length declared on them, found by
 * reflection. Each lookup is cached in a shared dictionary, locked so that concurrent callers add
 * one entry per type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.nLight.SensorNet.Capabilities
{
	sealed class CapabilityAttribute : Attribute
	{
		public string Description { get; private set; }
		public int Length { get; private set; }

		public CapabilityAttribute(string description, int length)
		{
			Description = description;
			Length = length;
		}

		private static readonly Dictionary<CapabilityType, CapabilityAttribute> Cache = new Dictionary<CapabilityType, CapabilityAttribute>();

		public static CapabilityAttribute FromType(CapabilityType type)
		{
			lock (Cache)
			{
				if (Cache.ContainsKey(type))
				{
					return Cache[type];
				}

				// Finds the enum field whose name matches the value's name; when no field matches
				// or it lacks the attribute, null is cached and returned.
				var attr =
					(CapabilityAttribute)
					typeof (CapabilityType).GetRuntimeFields()
					                       .FirstOrDefault(s => s.Name == type.ToString())
					                       ?.GetCustomAttributes(typeof (CapabilityAttribute), false)
					                       .FirstOrDefault();
				Cache.Add(type, attr);
				return attr;
			}
		}
	}
}
