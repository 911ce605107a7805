/*
 * Builds one HealthField for every HealthType value, taking each field's identifier, description
 * and bit position from the enum member's HealthTypeAttribute. GetFields(identifier) then filters
 * that list.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// Helper for health messages
    /// </summary>
    class HealthHelper
    {
        internal static readonly List<HealthField> HealthFields = GetFields();

        private static List<HealthField> GetFields()
        {
            var list = new List<HealthField>();
            // Every HealthType member must carry a HealthTypeAttribute. A missing one gives a null
            // attr, and reading it fails during type initialization.
            foreach (var enumType in Enum.GetValues(typeof(HealthType)))
            {
                var type = (HealthType)enumType;
                var attr = HealthTypeAttribute.FromType(type);
                list.Add(new HealthField(
                    attr.Identifier, 
                    type, 
                    attr.Description,
                    attr.StartByte,
                    attr.StartBit,
                    attr.BitLength));
            }
            return list;
        }

        public static List<HealthField> GetFields(HealthIdentifier identifier)
        {
            // FindAll returns a new list each call, and the list is empty when no field has this
            // identifier.
            return HealthFields.FindAll(h => h.Identifier == identifier);
        }
    }
}
