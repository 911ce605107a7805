using System;
using System.Collections.ObjectModel;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// A <see cref="SettingBinding"/> of one pole in a device's settings payload. Its namespace is
    /// the field's, so a master field is bound in the master settings payload.
    /// </summary>
    public class SettingBindingWithPole : SettingBinding
    {
        public SettingBindingWithPole(SettingEncoding encoding, int poleNumber, int startByte, int startBit, int bitLength)
            : base(encoding, startByte, startBit, bitLength)
        {
            PoleNumber = poleNumber;
        }

        public int PoleNumber { get; private set; }

        public SettingFieldWithPole FieldWithPole
        {
            get { return new SettingFieldWithPole(Field, PoleNumber); }
        }

        public DataFieldNamespace Namespace
        {
            get { return Field.Namespace; }
        }

        public bool IsMasterSetting
        {
            get { return Field.IsMasterSetting; }
        }

        public bool HasDefaultOption
        {
            get { return Field.HasDefaultOption; }
        }

        public ReadOnlyCollection<SettingOption> Options
        {
            get { return Field.Options; }
        }

        public LazySettingValue ReadFromBytes(ArraySegment<byte> bytes)
        {
            return ReadFromBytes(PoleNumber, bytes);
        }

        public override string ToString()
        {
            return string.Format("{0} (Pole {1}) @{2}.{3}/{4}", Encoding, PoleNumber, StartByte, StartBit, BitLength);
        }
    }
}
