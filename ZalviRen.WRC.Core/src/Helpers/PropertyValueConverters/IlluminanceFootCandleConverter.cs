/*
 * IConverter for two-byte illuminance given in foot-candles: ToData clamps to 0–2000 and stores
 * the value times 10.764, rounded, and ToValue divides by 10.764.
 */
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
    public class IlluminanceFootCandleConverter : BaseConverter, IConverter
    {
        private static IlluminanceFootCandleConverter _instance;
        public static IConverter Instance { get { return _instance ?? new IlluminanceFootCandleConverter(); } }
        private IlluminanceFootCandleConverter() : base(Characteristic.Illuminance, 16) { }

        public byte[] ToData(int value) => FootCandleToBytes(value);
        public int ToValue(byte[] data) => BytesToFootCandle(data);
    }
}
