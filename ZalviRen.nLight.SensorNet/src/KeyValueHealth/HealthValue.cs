using System;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    /// <summary>
    /// Represents a health value contained with a health report
    ///
    /// A health value has a raw value, which is the bits represented by the given health type. It's the
    /// job of the calling software to interpret that raw value based on the given health type semantics.
    /// For example, HealthType.BootCycles may have a raw value of 12... which represents the fact that
    /// the given sensor has cycled 12 times since it's last boot.
    /// </summary>
 #if NETFX_CORE
    // .NET Micro Framework doesn't support serialization
    [System.Runtime.Serialization.DataContract]
#endif
    public class HealthValue
    {
        private readonly byte[] _bytes;

        public HealthValue(HealthField field, byte[] value)
        {
            Field = field;
            _bytes = value;
        }

        public HealthField Field { get; private set; }
        public HealthType Type { get { return Field.Type; } }
        public String Description { get { return Field.Description; }}
        public bool HasValue
        {
            get { return Field.BitLength > 0; }
        }

        public Int32 GetValueInt32()
        {
            return Field.ReadInt32(_bytes);
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }

        public override String ToString()
        {
            if (!HasValue)
                return Field.ToString();

            return String.Format("{0}: {1}", Field, GetValueInt32());
        }
    }
}
