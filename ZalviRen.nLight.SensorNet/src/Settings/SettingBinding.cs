using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Places the value of one setting field in a payload: a <see cref="DataField"/> (start byte,
    /// start bit, bit length) tied to the field of <see cref="Encoding"/>.
    /// </summary>
    public class SettingBinding : DataField
    {
        private SettingField _field;

        public SettingBinding(SettingEncoding encoding, int startByte, int startBit, int bitLength)
            : base(startByte, startBit, bitLength)
        {
            Encoding = encoding;
        }

        public SettingEncoding Encoding { get; private set; }

        /// <summary>
        /// The field of <see cref="Encoding"/>, looked up on first use.
        /// </summary>
        public SettingField Field
        {
            get { return _field ?? (_field = SettingHelper.GetField(Encoding)); }
        }

        public SettingType Type
        {
            get { return Field.Type; }
        }

        /// <summary>
        /// Reads the value of this binding for the given pole from the payload bytes.
        /// </summary>
        public LazySettingValue ReadFromBytes(int poleNumber, ArraySegment<byte> bytes)
        {
            return new LazySettingValue(this, poleNumber, bytes);
        }

        public override string ToString()
        {
            return string.Format("{0} @{1}.{2}/{3}", Encoding, StartByte, StartBit, BitLength);
        }
    }
}
