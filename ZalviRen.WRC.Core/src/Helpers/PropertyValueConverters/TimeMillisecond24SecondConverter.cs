/*
 * IConverter between whole seconds and a three-byte millisecond count: ToData clamps to 0–1800 and
 * multiplies by 1000, and ToValue requires three bytes and divides by 1000.
 */
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
    public class TimeMillisecond24SecondConverter : BaseConverter, IConverter
    {
        private static TimeMillisecond24SecondConverter _instance;
        public static IConverter Instance { get { return _instance ?? new TimeMillisecond24SecondConverter(); } }

        private TimeMillisecond24SecondConverter() : base(Characteristic.TimeMillisecond24, 24) { }

        public byte[] ToData(int seconds) => SecondToBytes(seconds);
        public int ToValue(byte[] data) => BytesToSecond(data);
    }
}
