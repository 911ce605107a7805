using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    /// <summary>
    /// Attribute on EffectConfigurations to specify the total length (not including command or length byte) of the configuration's binary representation.
    /// </summary>
    internal sealed class EffectConfigAttribute : Attribute
    {
        public int Length { get; private set; }

        public EffectConfigAttribute(int length)
        {
            this.Length = length;
        }

        /// <summary>
        /// Lookups are keyed by enum value and shared across threads, so every read and write takes
        /// the lock.
        /// </summary>
        static readonly Dictionary<EffectConfiguration, int> Cache = new Dictionary<EffectConfiguration, int>();
        /// <summary>
        /// Get the length of an EffectConfiguration without instantiating an instance
        /// </summary>
        public static int LengthFromType(EffectConfiguration type)
        {
            lock (Cache)
            {
                if (Cache.ContainsKey(type))
                {
                    return Cache[type];
                }

                // Reads the attribute from the enum field whose name matches the value, so every
                // value queried must carry an EffectConfigAttribute.
                var attr = (EffectConfigAttribute)type.GetType().GetRuntimeFields().FirstOrDefault(s => s.Name == type.ToString()).GetCustomAttributes(typeof(EffectConfigAttribute), false).FirstOrDefault();
                var length = attr.Length;
                Cache.Add(type, length);
                return length;
            }
        }
    }
}
