using System;
using System.Globalization;

namespace ZalviRen.nLight.SensorNet.Health
{
    /// <summary>
    /// Represents a health value contained with a health report
    ///
    /// A health value has a raw value, which is the bits represented by the given health type. It's the
    /// job of the calling software to interpret that raw value based on the given health type semantics.
    /// </summary>
 #if NETFX_CORE
    // .NET Micro Framework doesn't support serialization
    [System.Runtime.Serialization.DataContract]
#endif
    public class HealthValue
    {
        private readonly int _value;

        public HealthValue(HealthField field, int value)
        {
            Field = field;
            _value = value;
        }

        public HealthField Field { get; private set; }
        public HealthType Type { get { return Field.Type; } }
        public String Description { get { return Field.Description; }}
        public HealthFieldFlags Flags { get { return Field.Flags; } }

        public Int32 GetValueInt32()
        {
            return _value;
        }

        public Single GetValueFloat()
        {
            switch (Type)
            {
                case HealthType.ArtificialLightContributionP1: // Early R30 had no multiplier. All multipliers are now x10
                case HealthType.ArtificialLightContributionP2: // Early R30 had no multiplier. All multipliers are now x10
                    return GetValueInt32()/10f;
                case HealthType.VoltageP1: // R30. Must use float for voltage to show '1' decimal.
                case HealthType.VoltageP2: // R30. Must use float for voltage to show '1' decimal.
                    return GetValueInt32()/10f;
                default:
                    return GetValueInt32();
            }
        }

        public String GetValueString()
        {
            var metricFormatString = "{0}";
            switch (Type)
            {
                case HealthType.ArtificialLightContributionP1: // Early R30 had no multiplier. All multipliers are now x10
                case HealthType.ArtificialLightContributionP2: // Early R30 had no multiplier. All multipliers are now x10
                    metricFormatString = "{0} fc";
                    break;
                case HealthType.VoltageP1: // R30. Must use float for voltage to show '1' decimal.
                case HealthType.VoltageP2: // R30. Must use float for voltage to show '1' decimal.
                    metricFormatString = "{0} V";
                    break;
            }

            return String.Format(CultureInfo.InvariantCulture, metricFormatString, GetValueFloat());
        }

        public override String ToString()
        {
            return String.Format("{0}: {1}", Field, GetValueString());
        }
    }
}
