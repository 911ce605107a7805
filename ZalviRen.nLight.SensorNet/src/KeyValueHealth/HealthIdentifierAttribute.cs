/*
 * Defines an attribute that attaches a length to HealthIdentifier enum members. FromType looks up
 * a member's attribute by reflection and caches the result for each enum value under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// Metadata attribute associated with a HealthIdentifier
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    sealed class HealthIdentifierAttribute : Attribute
    {
        private static readonly Dictionary<HealthIdentifier, HealthIdentifierAttribute> Cache = new Dictionary<HealthIdentifier, HealthIdentifierAttribute>();

        public HealthIdentifierAttribute(Int32 length)
        {
            Length = length;
        }
        public Int32 Length { get; private set; }

        public static HealthIdentifierAttribute FromType(HealthIdentifier type)
        {
            // Locks the shared dictionary so that concurrent first lookups do not add the same key
            // twice.
            lock (Cache)
            {
                if (Cache.ContainsKey(type))
                    return Cache[type];

                // Finds the enum field whose name equals the value's ToString. A member without
                // the attribute yields null, and that null is cached and returned.
                HealthIdentifierAttribute attribute = (HealthIdentifierAttribute)
                typeof(HealthIdentifier)
                    .GetRuntimeFields().FirstOrDefault(s => s.Name == type.ToString())
                                       .GetCustomAttributes(typeof(HealthIdentifierAttribute), false)
                                       .FirstOrDefault();
                Cache.Add(type, attribute);
                return attribute;
            }
        }

    }
}
