/*
 * IConverter for one-byte enum values: ToData clamps to non-negative and keeps the last byte of
 * the 32-bit encoding, and ToValue requires exactly one byte.
 */
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
    public class EnumConverter : BaseConverter, IConverter
    {
        private static EnumConverter _instance;
        public static IConverter Instance { get { return _instance ?? new EnumConverter(); } }
        private EnumConverter() : base(Characteristic.Enum, 8) { }

        public byte[] ToData(int value) => EnumToBytes(value);
        public int ToValue(byte[] data) => BytesToEnum(data);
    }
}
