using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Health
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
        public HealthField(HealthType type, String description, Int32 startByte, Int32 startBit, Int32 bitLength, HealthFieldFlags flags)
            : base(startByte, startBit, bitLength)
        {
            Type = type;
            Description = description;
            Flags = flags;
        }

        public HealthType Type { get; private set; }
        public String Description { get; private set; }
        public HealthFieldFlags Flags { get; private set; }

        public override String ToString()
        {
            return Type.ToString();
        }
    }
}
