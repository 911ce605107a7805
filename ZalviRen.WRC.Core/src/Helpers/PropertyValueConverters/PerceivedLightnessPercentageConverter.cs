/*
 * IConverter between a 0–100 percentage and a two-byte value scaled over 0–65535. For example, 50
 * encodes as 32767 and decodes back to 50. ToValue requires exactly two bytes.
 */
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
    public class PerceivedLightnessPercentageConverter : BaseConverter, IConverter
    {
        private static PerceivedLightnessPercentageConverter _instance;
        public static IConverter Instance { get { return _instance ?? new PerceivedLightnessPercentageConverter(); } }

        private PerceivedLightnessPercentageConverter() : base(Characteristic.PerceivedLightness, 16) { }

        public byte[] ToData(int percentage) => PercentageToBytes(percentage);
        public int ToValue(byte[] data) => BytesToPercentage(data);
    }
}
