using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// Describes a single value field within a health report
    /// </summary>
#if NETFX_CORE
    // .NET Micro Framework doesn't support serialization
    [System.Runtime.Serialization.DataContract]
#endif
    public class HealthField : DataField
    {

        private static int? _maxIdentifierKnownToSensorView;

        public HealthField(HealthIdentifier identifier, HealthType type, String description, Int32 startByte, Int32 startBit, Int32 bitLength)
            : base(startByte, startBit, bitLength)
        {
            Identifier = identifier;
            Type = type;
            Description = description;
        }

        public HealthIdentifier Identifier { get; private set; }
        public HealthType Type { get; private set; }
        public String Description { get; private set; }

        public static int MaxIdentifierKnownToSensorView
        {
            get
            {
                if (_maxIdentifierKnownToSensorView.HasValue)
                    return _maxIdentifierKnownToSensorView.Value;

                var identifiers = (HealthIdentifier[])Enum.GetValues(typeof(HealthIdentifier));
                int max = 0;
                foreach (var id in identifiers)
                    if (((int)id) > max) max = (int)id;

                _maxIdentifierKnownToSensorView = max;

                return max;
            }
        }

        public override String ToString()
        {
            return Type.ToString();
        }
    }
}
