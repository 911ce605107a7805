/*
 * Defines an attribute that gives each HealthType enum member its identifier, description and bit
 * position within a health report. FromType reads a member's attribute by reflection and caches
 * one result for each enum value in a locked dictionary. KeyValueHealth.HealthHelper calls
 * FromType for each HealthType to build its field list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// Metadata attribute associated with a Health type
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    sealed class HealthTypeAttribute : Attribute
    {
        private static readonly Dictionary<HealthType, HealthTypeAttribute> Cache = new Dictionary<HealthType, HealthTypeAttribute>();

        /// <summary>
        /// StartByte, StartBit and BitLength are passed unchanged to the HealthField built from
        /// this attribute.
        /// </summary>
        public HealthTypeAttribute(HealthIdentifier identifier, String description, Int32 startByte, Int32 startBit, Int32 bitLength)
        {
            Identifier = identifier;
            Description = description;
            StartByte = startByte;
            StartBit = startBit;
            BitLength = bitLength;
        }

        public HealthIdentifier Identifier { get; private set; }
        public String Description { get; private set; }
        public Int32 StartByte { get; private set; }
        public Int32 StartBit { get; private set; }
        public Int32 BitLength { get; private set; }

        public static HealthTypeAttribute FromType(HealthType type)
        {
            // Serializes access so that the contains check and the add act as one step, even when
            // threads race.
            lock (Cache)
            {
                if (Cache.ContainsKey(type))
                    return Cache[type];

                // Matches the enum field by the name that ToString returns. A value that is not a
                // named member finds no field and fails when its attributes are read.
                HealthTypeAttribute attribute = (HealthTypeAttribute)
                typeof(HealthType)
                    .GetRuntimeFields().FirstOrDefault(s => s.Name == type.ToString())
                                       .GetCustomAttributes(typeof(HealthTypeAttribute), false)
                                       .FirstOrDefault();
                // A missing attribute is stored as null, so later lookups return null without
                // repeating the reflection.
                Cache.Add(type, attribute);
                return attribute;
            }
        }

    }
}
